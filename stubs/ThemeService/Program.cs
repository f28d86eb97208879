// Reemplazo del servicio de temas (appSetting serviceTheme) para el sitio de ejemplo y las pruebas:
// responde desde los archivos de una carpeta las dos llamadas que hace Theme.GetResourceFromService.
//   GET /{tema}/{layout}  -> {Html, UrlTheme, UrlCss, UrlJs, Code, Details}   (themes/{tema}/{layout}.html; tema vacío = default)
//   GET /{vista}          -> {Html, UrlView, Js, Css, Code, Details}           (views/{vista}/index.html y sus .js y .css)
// Uso: ThemeService.exe http://127.0.0.1:9002/ <carpeta>
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ThemeService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var url = context.Request.Url.GetLeftPart(UriPartial.Authority);
                var parts = context.Request.Url.AbsolutePath.Substring(1).Split('/').Select(Uri.UnescapeDataString).ToArray();
                JObject answer;
                string file;

                if (parts.Length == 2)
                {
                    var theme = parts[0].Length > 0 ? parts[0] : "default";
                    file = Path.Combine(args[1], "themes", theme, parts[1] + ".html");
                    answer = JObject.FromObject(new { UrlTheme = $"{url}/themes/{theme}", UrlCss = $"{url}/css", UrlJs = $"{url}/js", Code = 200, Details = "" });
                }
                else
                {
                    var folder = Path.Combine(args[1], "views", parts[0]);
                    file = Path.Combine(folder, "index.html");
                    Func<string, string[]> files = pattern => Directory.Exists(folder)
                        ? Directory.GetFiles(folder, pattern).Select(f => $"@{url}/views/{parts[0]}/{Path.GetFileName(f)}").ToArray()
                        : new string[0];
                    answer = JObject.FromObject(new { UrlView = $"{url}/views/{parts[0]}", Js = files("*.js"), Css = files("*.css"), Code = 200, Details = "" });
                }

                if (File.Exists(file))
                    answer["Html"] = File.ReadAllText(file);
                else
                {
                    context.Response.StatusCode = 404;
                    answer = JObject.FromObject(new { Code = 404, Details = $"Not found: {context.Request.Url.AbsolutePath}" });
                }

                var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
