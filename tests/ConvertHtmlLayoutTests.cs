/*
 * Calls Theme.ConvertHtmlLayout directly with a view template and a layout template, then checks
 * three things. The merged HTML must be right, Razor parse and compile errors must come back as
 * text instead of exceptions, and parallel calls must each get their own layout.
 */
using domain.theme;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class ConvertHtmlLayoutTests
{
    /// <summary>
    /// Naming these types loads their assemblies into the domain, so they are among the loaded
    /// assemblies when templates compile. ToString only makes the expression a statement.
    /// </summary>
    static ConvertHtmlLayoutTests()
    {
        // cargar los ensamblados de un sitio MVC, como en una aplicación
        new[] { typeof(System.Web.Mvc.Controller), typeof(System.Web.WebPages.WebPageBase), typeof(System.Web.Optimization.Optimization) }.ToString();
    }

    [Fact]
    public void MergesViewIntoLayoutWithEncodedViewBagAndSection()
    {
        var html = Theme.ConvertHtmlLayout(
            "<p>@ViewBag.Name</p>@section Foot {<i>@ViewBag.Missing pie</i>}",
            "<html><body class=\"c @ViewBag.Name\">@RenderBody()<footer>@RenderSection(\"Foot\", false)</footer></body></html>",
            new Dictionary<string, dynamic> { ["Name"] = "A & B" });

        // "A & B" is encoded both in text and inside the class attribute. The missing ViewBag
        // member renders as nothing, and the view's section lands in the layout's footer.
        Assert.Equal("<html><body class=\"c A &amp; B\"><p>A &amp; B</p><footer><i> pie</i></footer></body></html>", html);
    }

    [Fact]
    public void RazorErrorComesBackAsText()
    {
        Assert.Contains("Encountered end tag \"p\"", Theme.ConvertHtmlLayout("<p>@{ var x = 1;</p>", "@RenderBody()"));
        // The pattern lets the compiler's quoting around Nope vary.
        Assert.Matches("Nope.? does not exist", Theme.ConvertHtmlLayout("<p>@Nope()</p>", "@RenderBody()"));
    }

    [Fact]
    public async Task ConcurrentCallsEachMergeTheirOwnLayout()
    {
        // Four tasks run at once, each with its own layout marker, so any mix-up would show as a
        // wrong <b> number.
        var html = await Task.WhenAll(Enumerable.Range(0, 4).Select(i => Task.Run(() => Theme.ConvertHtmlLayout($"<p>{i}</p>", $"<b>{i}</b>@RenderBody()"))));

        Assert.Equal(Enumerable.Range(0, 4).Select(i => $"<b>{i}</b><p>{i}</p>"), html);
    }
}
