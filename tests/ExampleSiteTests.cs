/*
 * An xUnit class fixture starts the example site once per test class through a bash script, polls
 * it until it answers, and stops it when the class is done. The tests then fetch Home actions over
 * HTTP and check the returned HTML, including links to a theme service on port 9002.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Arranca el sitio de ejemplo con example/run y lo detiene, con todo lo que arrancó, al terminar
/// </summary>
public sealed class ExampleSite : IDisposable
{
    private readonly Process run;

    public ExampleSite()
    {
        // Four folders up from the test output folder is taken as the repository root that holds
        // example/run.
        var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..");
        run = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "example/run")) { UseShellExecute = false });
        // Each WebException while the script still runs waits one second and tries again, for up
        // to 301 attempts (i = 0 to 300). When i reaches 300, when the script exits, or on any
        // other exception, the filter fails and the second catch stops everything and rethrows.
        for (var i = 0; ; i++)
        {
            try
            {
                Get("Html");
                return;
            }
            catch (WebException) when (i < 300 && !run.HasExited)
            {
                Thread.Sleep(1000);
            }
            catch
            {
                Dispose();
                throw;
            }
        }
    }

    public string Get(string query)
    {
        // A new WebClient is made per call. A non-success status throws WebException, which is
        // what the polling loop retries on.
        return new WebClient { Encoding = Encoding.UTF8 }.DownloadString("http://127.0.0.1:8080/app/Home/" + query);
    }

    public void Dispose()
    {
        // Sends SIGTERM to the script's process through kill, then also waits for the script
        // itself to exit.
        Process.Start("kill", $"-TERM {run.Id}").WaitForExit();
        run.WaitForExit();
    }
}

public class ExampleSiteTests : IClassFixture<ExampleSite>
{
    private readonly ExampleSite site;

    public ExampleSiteTests(ExampleSite site)
    {
        this.site = site;
    }

    [Fact]
    public void GetViewLayoutTemplatePutsViewInThemeLayoutWithItsFiles()
    {
        // USER_NAME=%40Ana arrives as "@Ana", and the assertions require it to appear as literal
        // text in both the layout and the view.
        var html = site.Get("Page?theme=dark&text=Hola&USER_NAME=%40Ana&SESSION_ID=abc");

        Assert.Contains("<title>Inicio</title><link rel=\"icon\" href=\"http://127.0.0.1:9002/themes/dark/icon.png\">", html);
        Assert.Contains("<body class=\"dark\"><header>Hola @Ana</header><main><p>Hola</p><p>Usuario: @Ana</p></main>", html);
        Assert.Contains("<link href=\"http://127.0.0.1:9002/css/dark\"", html);
        Assert.Contains("<script src=\"http://127.0.0.1:9002/js/dark/app?token=YWJj\"", html);
        // Each local file URL carries a v= query of exactly 14 digits, and the site files passed
        // as arguments come before the page's dep files.
        Assert.Matches("href=\"http://127.0.0.1:8080/app/Content/site.css\\?v=\\d{14}\".*href=\"http://127.0.0.1:8080/app/Content/dep.css\\?v=\\d{14}\"", html);
        Assert.Matches("src=\"http://127.0.0.1:8080/app/Scripts/site.js\\?v=\\d{14}\".*src=\"http://127.0.0.1:8080/app/Scripts/dep.js\\?v=\\d{14}\"", html);
        // Here the "@" comes through the text argument instead of the session, and it must also
        // stay literal.
        Assert.Contains("<main><p>Hola @Ana</p>", site.Get("Page?text=Hola%20%40Ana&USER_NAME=Ana"));
    }

    [Fact]
    public void GetHtmlFromViewReplacesSessionValues()
    {
        // Trim allows for whitespace around the view's HTML, so only its content is compared.
        Assert.Equal("<main><p>Hola</p><p>Usuario: Ana</p></main>", site.Get("Html?text=Hola&USER_NAME=Ana").Trim());
    }

    [Fact]
    public void GetLayoutTemplateTakesSessionThemeAndShowsServiceErrors()
    {
        // The session's forced theme, dark, wins over theme=default in the query.
        var html = site.Get("Layout?theme=default&SESSION_FORCE_THEME=dark&USER_NAME=Ana");

        Assert.Contains("<body class=\"dark\"><header>Hola Ana</header><script src=\"http://127.0.0.1:9002/js/dark/app\" type=\"text/javascript\"></script></body>", html);
        // An unknown theme does not throw: the service's 404 comes back as text in the page.
        Assert.Contains("(404) Not Found", site.Get("Layout?theme=nope"));
    }

    [Fact]
    public void GetLayoutTemplateWithViewAddsServiceViewAndItsFiles()
    {
        var html = site.Get("Remote?view=panel&USER_NAME=Ana");

        // No theme is given, so the layout is the default theme, and the view's image URL points
        // under the service's views/panel folder.
        Assert.Contains("<body class=\"default\"><header>Hola Ana</header><section><h2>Inicio</h2><img src=\"http://127.0.0.1:9002/views/panel/panel.png\"><p>Panel de Ana</p></section>", html);
        Assert.Contains("<link href=\"http://127.0.0.1:9002/css\"", html);
        Assert.Contains("<link href=\"http://127.0.0.1:9002/views/panel/panel.css\"", html);
        Assert.Contains("<script type=\"text/javascript\" src=\"http://127.0.0.1:9002/views/panel/panel.js\"></script></body>", html);
        // The title from the query must reach the view encoded, with "<" written as &lt;.
        Assert.Contains("<h2>Ventas &lt; Compras</h2>", site.Get("Remote?view=panel&title=Ventas%20%3C%20Compras&USER_NAME=Ana"));
    }
}
