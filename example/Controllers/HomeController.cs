/*
 * Each action hands ViewData and its query or route values to one Theme method and returns the
 * string it gets back as the response body. Before any action runs, OnActionExecuting copies some
 * query values into the session and sets the page title, so each Theme call can read them in the
 * same request.
 */
using domain.theme;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Example.Controllers
{
    /// <summary>
    /// Una acción por cada trabajo de Theme; tema, layout, vista y valores de sesión vienen de la URL
    /// </summary>
    public class HomeController : Controller
    {
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // A key that is not in the query string leaves its earlier session value in place, so
            // a value given once stays for later requests in the same session.
            foreach (var key in new[] { "USER_NAME", "SESSION_ID", "SESSION_FORCE_THEME" })
            {
                if (Request.QueryString[key] != null)
                    Session[key] = Request.QueryString[key];
            }
            // With no title in the query, the title is "Inicio".
            ViewBag.Title = Request.QueryString["title"] ?? "Inicio";
        }

        public ActionResult Page(string text, string theme = "", string layout = "empty")
        {
            // The script and style lists are keyed "page" and go into the same ViewData that is
            // passed to Theme. They are set before the call so it can read them there, while
            // site.js and site.css are passed as arguments.
            ViewData["DepFilesJs"] = new Dictionary<string, dynamic> { ["page"] = new List<string> { "~/Scripts/dep.js" } };
            ViewData["DepFilesCss"] = new Dictionary<string, dynamic> { ["page"] = new List<string> { "~/Content/dep.css" } };
            return Content(Theme.GetViewLayoutTemplate(ViewData, text, theme, layout, new List<string> { "~/Scripts/site.js" }, new List<string> { "~/Content/site.css" }));
        }

        public ActionResult Html(string text)
        {
            return Content(Theme.GetHtmlFromView(ViewData, text));
        }

        public ActionResult Layout(string theme = "", string layout = "empty")
        {
            return Content(Theme.GetLayoutTemplate(ViewData, theme, layout));
        }

        public ActionResult Remote(string view, string theme = "", string layout = "empty")
        {
            return Content(Theme.GetLayoutTemplateWithView(ViewData, theme, layout, view));
        }
    }
}
