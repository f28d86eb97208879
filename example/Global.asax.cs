/*
 * Registers a single route, {controller}/{action}, that defaults to Home/Page, so action
 * parameters such as text and theme bind from the query string.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Example
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Home", action = "Page" });
        }
    }
}
