/*
 * Renders ASP.NET MVC views and wraps them in layouts fetched as JSON from a remote theme service,
 * then merges view and layout through RazorEngine. The public entry points copy the caller's
 * dynamic data into a view bag and call GetLayoutFromService, which picks the theme, fills
 * placeholders and injects CSS and JS tags. They then render the current route's view, use an
 * empty body, or fetch a remote view with GetViewFromService, and hand both strings to
 * ConvertHtmlLayout. Apart from ConvertHtmlLayout, they read HttpContext.Current, its route data
 * and its session, so they must run inside a request with session state enabled.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using RazorEngine.Text;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using @global.helper;

namespace domain.theme
{
    /// <summary>
    /// Holds no static fields; every call takes its state from the current HTTP request, and
    /// several calls rewrite that request's route values.
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// A controller with no actions, used only so a ControllerContext can be built when the
        /// route names no controller.
        /// </summary>
        private class EmptyController : Controller
        {
        }
        /// <summary>
        /// Obtener un controlador
        /// </summary>
        /// <returns></returns>
        private static ControllerBase GetControllerBase()
        {
            var rc = HttpContext.Current.Request.RequestContext;
            ControllerBase controller;
            var controllerEmpty = "EmptyController";

            // si existe el controlador en la ruta dinámica
            if (rc.RouteData.Values["controller"] != null && (string)rc.RouteData.Values["controller"] != controllerEmpty)
            {
                // crear el controlador
                var controllerName = (string)rc.RouteData.Values["controller"];
                // The controller factory builds the route's real controller type; the "as" cast
                // gives null if the factory returns something that is not a ControllerBase.
                controller = ControllerBuilder.Current.GetControllerFactory().CreateController(rc, controllerName) as ControllerBase;
            }
            else
            {
                // Writing the placeholder name into the route values makes later calls in the same
                // request take this branch too, and view engines then search under this controller
                // name.
                controller = new EmptyController();
                // en caso de que no exista un controlador, agregarlo a la ruta dinámica
                rc.RouteData.Values["controller"] = controllerEmpty;
            }

            return controller;
        }

        /// <summary>
        /// Obtener el contexto del controlador
        /// </summary>
        /// <returns></returns>
        private static ControllerContext GetControllerContext()
        {
            var rc = HttpContext.Current.Request.RequestContext;
            var controller = GetControllerBase();
            // Each call builds a new controller through GetControllerBase, so one rendering pass
            // can create several controller instances.
            return new ControllerContext(rc.HttpContext, rc.RouteData, controller);
        }

        /// <summary>
        /// Obtener la vista validando si retorna una vista parcial o renderiza una vista
        /// </summary>
        /// <param name="requestContext"></param>
        /// <param name="controllerContext"></param>
        /// <returns></returns>
        private static IView GetView(RequestContext requestContext, ControllerContext controllerContext)
        {
            // A route data token named "Action" overrides the action route value for the rest of
            // the request, so view lookup uses the token's name.
            if ((string)requestContext.RouteData.DataTokens["Action"] != null)
            {
                // para los controladores ActionResult se agrega la 'action' a la vista a procesar
                requestContext.RouteData.Values["action"] = (string)requestContext.RouteData.DataTokens["Action"];
            }

            // validar si existe una parcial o se renderiza una vista
            var action = requestContext.RouteData.GetRequiredString("action");
            // A partial view is preferred; a lookup that finds nothing returns a result whose View
            // is null, which sends control to the full-view search.
            var viewResult = ViewEngines.Engines.FindPartialView(controllerContext, action);
            if (viewResult != null && viewResult.View != null)
            {
                return viewResult.View;
            }
            else
            {
                // The full-view search passes a null master name, so the engine's default master
                // applies; if neither search finds a view, the method throws.
                viewResult = ViewEngines.Engines.FindView(controllerContext, action, null);
                if (viewResult == null || viewResult.View == null)
                    throw new Exception("No PartialView assigned in route");

                return viewResult.View;
            }
        }

        /// <summary>
        /// Obtener el contexto de la vista
        /// </summary>
        /// <returns></returns>
        private static ViewContext GetViewContext(dynamic viewData = null, object model = null)
        {
            // Without a current HTTP context no route or controller exists, so the method stops
            // here.
            if (HttpContext.Current == null)
                throw new NotImplementedException();

            var requestContext = HttpContext.Current.Request.RequestContext;
            var controllerContext = GetControllerContext();

            var view = GetView(requestContext, controllerContext);
            var viewDictionary = new ViewDataDictionary();
            var tempDictionary = new TempDataDictionary();

            // establecer el modelo
            viewDictionary.Model = model;

            // establecer el viewBag
            if (viewData != null)
            {
                // Each item is read dynamically and must expose Key and Value, such as the
                // KeyValuePair entries of the dictionary built by GetViewBag; a repeated key makes
                // Add throw.
                foreach (dynamic item in viewData)
                {
                    viewDictionary.Add(item.Key, item.Value);
                }
            }

            using (StringWriter sw = new StringWriter())
            {
                try
                {
                    using (HtmlTextWriter output = new HtmlTextWriter(sw))
                    {
                        // This writer is only the context's default output; GetViewToString
                        // renders into a writer of its own.
                        return new ViewContext(controllerContext, view, viewDictionary, tempDictionary, output);
                    }
                }
                catch
                {
                    return new ViewContext(controllerContext, view, viewDictionary, tempDictionary, sw);
                }
            }
        }

        /// <summary>
        /// Obtener la vista como un string
        /// </summary>
        /// <param name="viewData"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private static string GetViewToString(dynamic viewData = null, object model = null)
        {
            using (StringWriter sw = new StringWriter())
            using (HtmlTextWriter output = new HtmlTextWriter(sw))
            {
                ViewContext viewContext = GetViewContext(viewData, model);
                // Render writes into the local HtmlTextWriter, which wraps sw, so the rendered
                // markup collects in sw's buffer.
                viewContext.View.Render(viewContext, output);
                return sw.GetStringBuilder().ToString();
            }
        }

        private static dynamic GetResourceFromService(string path, string domainReferer)
        {
            // The protocol setting is process-wide on ServicePointManager and is applied before
            // every download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            dynamic data;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The Referer tells the theme service which site is asking: the request's
                    // scheme and host followed by the application path.
                    wc.Headers.Add("Referer", domainReferer);

                    var json = wc.DownloadString(path);
                    // DeserializeObject with no target type returns a JSON token tree, so callers
                    // reach fields such as Html or Code through dynamic member access.
                    data = JsonConvert.DeserializeObject(json);
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried on; the callers catch this and turn the message into
                // the Html of an error result.
                throw new Exception(ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Copies the dynamic view data into a plain dictionary so it can be passed to
        /// RazorEngine's DynamicViewBag; null input gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, dynamic> GetViewBag(dynamic viewData = null)
        {
            Dictionary<string, dynamic> viewDictionary = new Dictionary<string, dynamic>();
            var path = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            var virtualPath = HttpContext.Current.Request.ApplicationPath;

            // establecer el viewBag
            if (viewData != null)
            {
                foreach (dynamic item in viewData)
                {
                    // A repeated key makes Add throw here.
                    viewDictionary.Add(item.Key, item.Value);
                }
            }
            return viewDictionary;
        }

        /// <summary>
        /// Appends one stylesheet link per CSS entry and one script tag per JS entry to the given
        /// HTML and returns the serialized document; null lists add nothing.
        /// </summary>
        private static string SetResourcesExternal(string html, List<string> filesJs = null, List<string> filesCss = null)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);

            var path = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            var virtualPath = HttpContext.Current.Request.ApplicationPath;

            if (filesCss != null)
            {
                foreach (string item in filesCss)
                {
                    HtmlNode link = doc.CreateElement("link");
                    var source = item.Replace("@", "");
                    var urlsrc = "";
                    // An entry containing "@" is used as given after every "@" is removed, for
                    // example "@lib/a.css" becomes "lib/a.css"; any other entry is treated as an
                    // application path and mapped to a file on disk.
                    if (item.Contains("@"))
                        urlsrc = source;
                    else
                    {
                        var sourcecompleted = Utils.GetUrlPath(HttpContext.Current.Server.MapPath(source));
                        FileInfo fi = new FileInfo(HttpContext.Current.Server.MapPath(source));
                        // The v query value is the file's last write time in ddMMyyyyHHmmss form,
                        // so the URL changes whenever the file is rewritten.
                        urlsrc = $@"{path}{virtualPath}/{sourcecompleted}?v={fi.LastWriteTime.ToString("ddMMyyyyHHmmss")}";
                    }

                    link.Attributes.Add("href", urlsrc);
                    link.Attributes.Add("type", "text/css");
                    link.Attributes.Add("rel", "stylesheet");

                    // Stylesheets go inside head when the document has one; otherwise they are
                    // appended at the end of the document root.
                    if (doc.DocumentNode.Descendants("head").Any())
                        doc.DocumentNode.SelectSingleNode("//head").AppendChild(link);
                    else
                        doc.DocumentNode.AppendChild(link);
                }
            }

            if (filesJs != null)
            {
                foreach (string item in filesJs)
                {
                    HtmlNode script = doc.CreateElement("script");
                    script.Attributes.Add("type", "text/javascript");

                    var urlsrc = "";
                    var source = item.Replace("@", "");
                    if (item.Contains("@"))
                        urlsrc = source;
                    else
                    {
                        var sourcecompleted = Utils.GetUrlPath(HttpContext.Current.Server.MapPath(source));
                        FileInfo fi = new FileInfo(HttpContext.Current.Server.MapPath(source));
                        urlsrc = $@"{path}{virtualPath}/{sourcecompleted}?v={fi.LastWriteTime.ToString("ddMMyyyyHHmmss")}";
                    }

                    script.Attributes.Add("src", urlsrc);

                    // Scripts go inside body when one exists, else at the end of the document
                    // root, so they follow whatever markup is already in the body.
                    if (doc.DocumentNode.Descendants("body").Any())
                        doc.DocumentNode.SelectSingleNode("//body").AppendChild(script);
                    else
                        doc.DocumentNode.AppendChild(script);
                }
            }

            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Fetches the layout for a theme, fills it with session values, links the theme's CSS and
        /// JS, and adds per-action dependency files from the view bag; any failure becomes a result
        /// with Code 400 instead of an exception.
        /// </summary>
        private static ResultLayout GetLayoutFromService(string theme = "", string layout = "empty", Dictionary<string, dynamic> viewBag = null, List<string> filesJs = null, List<string> filesCss = null)
        {
            ResultLayout result;

            try
            {
                var controller = GetControllerContext();
                // The lowercased action name is the key looked up in the DepFilesJs and
                // DepFilesCss dictionaries; if the route has no action value this throws and the
                // catch below handles it.
                var strMethod = controller.RouteData.Values["action"].ToString().ToLower();
                var path = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
                var virtualPath = HttpContext.Current.Request.ApplicationPath;
                // A missing "serviceTheme" app setting makes ToString throw on null, which also
                // ends in the error result.
                var serviceTheme = ConfigurationManager.AppSettings["serviceTheme"].ToString();

                // Validar si el tema es nulo
                if (theme == null)
                    theme = string.Empty;

                // Si el key en web.config "forceTheme" es forzado, se usará ese tema para forzar la Theme
                if (ConfigurationManager.AppSettings.AllKeys.Contains("forceTheme"))
                    theme = ConfigurationManager.AppSettings["forceTheme"].ToString();

                // Forzar el uso de Tema a través de la sesión del usuario (Por ejemplo cuando el usuario está en una sola pagina y seleciona otra Temaización en forma instantanea)
                foreach (string item in controller.HttpContext.Session)
                {
                    // The theme is resolved with rising priority: the argument, then the
                    // "forceTheme" app setting, then this session key, whose value wins over both.
                    if (item == "SESSION_FORCE_THEME")
                    {
                        theme = controller.HttpContext.Session[item].ToString();
                        break;
                    }
                }

                // The service URL is built as serviceTheme/theme/layout; for example theme "dark"
                // and layout "empty" give ".../dark/empty", and an empty theme leaves an empty
                // path segment.
                var dynData = GetResourceFromService($@"{serviceTheme}/{theme}/{layout}", $"{path}{virtualPath}");
                // The JSON is expected to carry Html, UrlCss, UrlJs, UrlTheme, Code and Details; a
                // missing Html leaves html null and the Replace below throws.
                string html = dynData.Html;
                string urlCss = dynData.UrlCss;
                string urlJs = dynData.UrlJs;
                var parameters = "";

                html = html.Replace("{{UrlTheme}}", $@"{dynData.UrlTheme}");

                foreach (string item in controller.HttpContext.Session)
                {
                    // Each session key's "@Session[\"key\"]" placeholder gets the value with "@"
                    // doubled, because this HTML is later compiled as a Razor layout. The
                    // SESSION_ID value is Base64 encoded into a token parameter, for example "abc"
                    // gives "?token=YWJj".
                    html = html.Replace("@Session[\"" + item + "\"]", ToRazorLiteral(controller.HttpContext.Session[item]));
                    if (item == "SESSION_ID")
                        parameters = $@"?token={Convert.ToBase64String(Encoding.UTF8.GetBytes(controller.HttpContext.Session[item].ToString()))}";
                }

                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(html);

                // The slash is added only for a non-empty theme, so the CSS href is urlCss +
                // "/dark" for theme "dark" and plain urlCss for no theme.
                if (theme.Length > 0)
                    theme = $@"/{theme}";

                HtmlNode linkCss = doc.CreateElement("link");
                linkCss.Attributes.Add("href", $@"{urlCss}{theme}");
                linkCss.Attributes.Add("type", "text/css");
                linkCss.Attributes.Add("rel", "stylesheet");

                // Unlike SetResourcesExternal, the theme's link and script are added only when
                // head and body exist; otherwise they are dropped.
                if (doc.DocumentNode.Descendants("head").Any())
                    doc.DocumentNode.SelectSingleNode("//head").AppendChild(linkCss);

                HtmlNode scriptJs = doc.CreateElement("script");
                // The script URL chains the JS base, the theme segment, the application path and
                // the optional token, so the service gets the theme and caller in one path.
                scriptJs.Attributes.Add("src", $@"{urlJs}{theme}{virtualPath}{parameters}");
                scriptJs.Attributes.Add("type", "text/javascript");

                if (doc.DocumentNode.Descendants("body").Any())
                    doc.DocumentNode.SelectSingleNode("//body").AppendChild(scriptJs);

                // DepFilesJs and DepFilesCss must be Dictionary<string, dynamic> values keyed by
                // lowercase action name and holding List<string>; any other shape fails the cast
                // and leads to the error result.
                if (viewBag != null)
                {
                    if (viewBag.ContainsKey("DepFilesJs"))
                    {
                        // A list supplied by the caller is extended in place by AddRange, so the
                        // caller sees the added dependency files afterwards.
                        if (filesJs == null)
                            filesJs = new List<string>();

                        var viewJs = (Dictionary<string, dynamic>)viewBag["DepFilesJs"];
                        if (viewJs.ContainsKey(strMethod))
                        {
                            filesJs.AddRange((List<string>)viewJs[strMethod]);
                        }
                    }

                    if (viewBag.ContainsKey("DepFilesCss"))
                    {
                        if (filesCss == null)
                            filesCss = new List<string>();

                        var viewCss = (Dictionary<string, dynamic>)viewBag["DepFilesCss"];
                        if (viewCss.ContainsKey(strMethod))
                        {
                            filesCss.AddRange((List<string>)viewCss[strMethod]);
                        }
                    }
                }

                // Serializing and then HTML-decoding turns entity-encoded text back into literal
                // characters before the dependency files are appended.
                html = HttpUtility.HtmlDecode(doc.DocumentNode.OuterHtml);
                html = SetResourcesExternal(html, filesJs, filesCss);

                result = new ResultLayout
                {
                    Html = html,
                    Code = dynData.Code,
                    DetailError = dynData.Details,
                    UrlTheme = dynData.UrlTheme,
                    UrlCss = dynData.UrlCss,
                    UrlJs = dynData.UrlJs
                };
            }
            catch (Exception ex)
            {
                // On failure the exception message becomes the layout HTML, so ConvertHtmlLayout
                // later renders that text as the page's layout.
                result = new ResultLayout()
                {
                    Html = ex.Message,
                    Code = 400,
                    DetailError = ex.StackTrace
                };
            }

            return result;
        }

        /// <summary>
        /// Fetches a ready-made view from the theme service at serviceTheme/view, fills session
        /// placeholders, and collects its script and stylesheet lists; failures return Code 400
        /// with the message as HTML.
        /// </summary>
        private static ResultView GetViewFromService(string view = "")
        {
            ResultView result;

            try
            {
                var controller = GetControllerContext();
                var path = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
                var virtualPath = HttpContext.Current.Request.ApplicationPath;
                var serviceTheme = ConfigurationManager.AppSettings["serviceTheme"].ToString();

                var dynData = GetResourceFromService($@"{serviceTheme}/{view}", $"{path}{virtualPath}");
                string html = dynData.Html;
                html = html.Replace("{{UrlView}}", $@"{dynData.UrlView}");

                foreach (string item in controller.HttpContext.Session)
                {
                    html = html.Replace("@Session[\"" + item + "\"]", ToRazorLiteral(controller.HttpContext.Session[item]));
                }

                List<string> js = new List<string>();
                // Js and Css are JSON arrays; each element's Value gives the plain string URL.
                foreach (var item in dynData.Js)
                {
                    js.Add(item.Value);
                }

                List<string> css = new List<string>();
                foreach (var item in dynData.Css)
                {
                    css.Add(item.Value);
                }

                result = new ResultView
                {
                    Html = html,
                    DetailError = dynData.Details,
                    Js = js,
                    Css = css,
                    Code = dynData.Code
                };
            }
            catch (Exception ex)
            {
                // Js and Css stay null here, which SetResourcesExternal treats as nothing to add.
                result = new ResultView()
                {
                    Html = ex.Message,
                    DetailError = ex.StackTrace,
                    Code = 400
                };
            }
            return result;
        }

        /// <summary>
        /// Procesador de vista
        /// </summary>
        /// <param name="viewData"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public static string GetHtmlFromView(dynamic viewData = null, object model = null)
        {
            try
            {
                // Renders the current route's view with the caller's data, then replaces session
                // placeholders with raw values, since this HTML is not compiled again.
                string html = GetViewToString(viewData, model);
                var controller = GetControllerContext();

                // reemplazar las variables de sesión en la vista
                foreach (string item in controller.HttpContext.Session)
                {
                    html = html.Replace("@Session[\"" + item + "\"]", $"{controller.HttpContext.Session[item]}");
                }
                return html;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so its stack trace is not
                // lost.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Obtener el template del layout según la Temaización seleccionada
        /// </summary>
        /// <returns></returns>
        public static string GetViewLayoutTemplate(dynamic viewData = null, object model = null, string theme = "", string layout = "empty", List<string> filesJs = null, List<string> filesCss = null)
        {
            var viewBag = GetViewBag(viewData);
            // The layout is fetched before the view renders, and a failed fetch does not stop the
            // method; its error text becomes the layout.
            ResultLayout resultLayout = GetLayoutFromService(theme, layout, viewBag, filesJs, filesCss);

            string html;
            try
            {
                // The dictionary is passed as view data; its KeyValuePair entries supply the Key
                // and Value members that GetViewContext reads.
                html = GetViewToString(viewBag, model);
                var controller = GetControllerContext();

                // reemplazar las variables de sesión en la vista
                foreach (string item in controller.HttpContext.Session)
                {
                    html = html.Replace("@Session[\"" + item + "\"]", $"{controller.HttpContext.Session[item]}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            // la vista ya está renderizada: su texto no se compila como Razor
            return ConvertHtmlLayout(ToRazorLiteral(html), resultLayout.Html, viewBag);
        }

        /// <summary>
        /// Convierte un valor en texto literal para una plantilla Razor
        /// </summary>
        private static string ToRazorLiteral(object value)
        {
            // Null becomes an empty string through interpolation; "a@b" becomes "a@@b", which
            // Razor writes out as "a@b".
            return $"{value}".Replace("@", "@@");
        }

        /// <summary>
        /// Obtener el template del layout
        /// </summary>
        /// <returns></returns>
        public static string GetLayoutTemplate(dynamic viewData = null, string theme = "", string layout = "empty", List<string> filesJs = null, List<string> filesCss = null)
        {
            Dictionary<string, dynamic> viewBag = GetViewBag(viewData);
            ResultLayout resultLayout = GetLayoutFromService(theme, layout, viewBag, filesJs, filesCss);

            // An empty view body means the output is the layout alone, with nothing rendered where
            // the layout places the body.
            return ConvertHtmlLayout(string.Empty, resultLayout.Html, viewBag);
        }

        public static string GetLayoutTemplateWithView(dynamic viewData = null, string theme = "", string layout = "empty", string view = "", List<string> filesJs = null, List<string> filesCss = null)
        {
            Dictionary<string, dynamic> viewBag = GetViewBag(viewData);
            ResultLayout resultLayout = GetLayoutFromService(theme, layout, viewBag, filesJs, filesCss);
            // The remote view HTML is not escaped, so any Razor syntax it contains is compiled
            // together with the layout.
            ResultView resultView = GetViewFromService(view);

            // The view's own scripts and stylesheets are appended only after the merge, so they
            // end up in the final page rather than inside the templates.
            return SetResourcesExternal(ConvertHtmlLayout(resultView.Html, resultLayout.Html, viewBag), resultView.Js, resultView.Css);
        }

        /// <summary>
        /// Compiles htmlLayout as a Razor layout and htmlView as the page that uses it, then runs
        /// the page with the view bag; errors are returned as the output text rather than thrown.
        /// </summary>
        public static string ConvertHtmlLayout(string htmlView, string htmlLayout, Dictionary<string, dynamic> viewBag = null, bool setNameSpaces = true, Type typeModel = null, object setModel = null)
        {
            try
            {
                var config = new TemplateServiceConfiguration();
                // A dynamic member missing from the view bag evaluates to null instead of throwing
                // while the template runs.
                config.AllowMissingPropertiesOnDynamic = true;
                config.Language = Language.CSharp;
                config.EncodedStringFactory = new RawStringFactory();
                config.EncodedStringFactory = new HtmlEncodedStringFactory();
                config.ReferenceResolver = new MyIReferenceResolver();

                config.DisableTempFileLocking = true;
                // The cleanup callback ignores each path handed to it.
                config.CachingProvider = new DefaultCachingProvider(t => { });

                if (setNameSpaces)
                {
                    // HtmlTemplateBase and these namespaces let templates use MVC-style helpers
                    // without their own using lines.
                    config.BaseTemplateType = typeof(HtmlTemplateBase<>);
                    config.Namespaces.Add("System.Web");
                    config.Namespaces.Add("System.Web.Mvc");
                    config.Namespaces.Add("System.Web.Mvc.Ajax");
                    config.Namespaces.Add("System.Web.Mvc.Html");
                    config.Namespaces.Add("System.Web.WebPages");
                    config.Namespaces.Add("System.Web.Optimization");
                    config.Namespaces.Add("System.Web.Routing");
                }

                config.Debug = false;

                // A new engine service is created and disposed on every call, so the "_layout" and
                // "index" names exist only inside this block.
                using (var razor = RazorEngineService.Create(config))
                {
                    // Prepending the Layout assignment makes the view render inside "_layout"; for
                    // example "<p>x</p>" becomes "@{Layout = \"_layout\";}<p>x</p>".
                    var index = "@{Layout = \"_layout\";}" + htmlView;

                    razor.AddTemplate("_layout", htmlLayout);
                    razor.AddTemplate("index", index);

                    razor.Compile("index", null);
                    // The view bag becomes ViewBag in both templates, and setModel is the model.
                    return razor.Run("index", null, setModel, new DynamicViewBag(viewBag));
                }
            }
            catch (Exception ex)
            {
                // A compile or run error comes back as the page content, so callers always receive
                // a string.
                return ex.Message;
            }
        }

        /// <summary>
        /// Supplies RazorEngine with the assemblies to compile against: those the default
        /// current-assembly resolver finds, plus the assembly holding this class.
        /// </summary>
        public class MyIReferenceResolver : IReferenceResolver
        {
            public string FindLoaded(IEnumerable<string> refs, string find)
            {
                // Returns the first reference whose path ends with a directory separator and the
                // given file name; First throws when none matches.
                return refs.First(r => r.EndsWith($@"{Path.DirectorySeparatorChar}{find}"));
            }
            public IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies)
            {
                // The default resolver's references are reduced to file paths and rebuilt as file
                // references.
                string[] files = new UseCurrentAssembliesReferenceResolver().GetReferences(context, includeAssemblies).Select(r => r.GetFile()).ToArray();

                foreach (string file in files)
                    yield return CompilerReference.From(file);

                // This class's own assembly is always added, so templates can use types from it.
                yield return CompilerReference.From(typeof(MyIReferenceResolver).Assembly);
            }
        }
    }
}
