/*
 * Renders the Fundamentals and Methodology routes through the full router and checks what they
 * show. The fundamentals tests look symbols up by typing and clicking and read key/value rows
 * through Cell. HeldFundamentals holds one symbol's answer back, so a slow earlier lookup can be
 * finished after a later one has rendered.
 */
using Bunit;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaZo.Tests;

public class ResearchPagesTests : AppTest
{
    /// <summary>
    /// Finds the row whose header cell has exactly the given label and returns its first data
    /// cell's text; Single fails if the label is missing or repeated.
    /// </summary>
    private static string Cell(IRenderedComponent<GarvaZo.App.Components.Routes> cut, string row) =>
        cut.FindAll("tr").Single(r => r.QuerySelector("th")?.TextContent == row).QuerySelector("td")!.TextContent;

    [Fact]
    public async Task Fundamentals_lookup_shows_a_symbols_metrics_and_statements_or_not_available()
    {
        var cut = RenderAt("fundamentals");
        // The input is padded and lower case; the heading checked below shows it trimmed and
        // upper-cased.
        await cut.Find("input[aria-label='Symbol to look up']").InputAsync(new ChangeEventArgs { Value = " aapl " });
        await cut.FindAll("button").Single(b => b.TextContent == "Look up").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal(["Apple Inc.", "· AAPL", "· Technology"],
            cut.Find(".pi-card h3").ChildNodes.Select(n => n.TextContent.Trim()).Where(t => t.Length > 0)));
        Assert.Equal("32.5×", Cell(cut, "Trailing P/E"));
        Assert.Equal("0.5%", Cell(cut, "Dividend yield"));
        await cut.FindAll("[role=tab]").Single(b => b.TextContent == "Income Statement").ClickAsync(new());
        Assert.Equal("391.0B", Cell(cut, "Total revenue")); // the latest annual period first

        await cut.Find("input[aria-label='Symbol to look up']").InputAsync(new ChangeEventArgs { Value = "zzzz" });
        await cut.FindAll("button").Single(b => b.TextContent == "Look up").ClickAsync(new());
        // An unknown symbol shows the not-available message, with the symbol upper-cased.
        cut.WaitForAssertion(() => Assert.Equal("Fundamentals are not available for ZZZZ right now.", cut.Find(".pi-card p.pi-subtle").TextContent));
    }

    /// <summary>The app's fundamentals client, with AAPL's answer held back until the test gives it.</summary>
    private sealed class HeldFundamentals(IFundamentalsClient app, Task<SecurityFundamentals?> aapl) : IFundamentalsClient
    {
        /// <summary>
        /// Matching ignores case, so the lower-case lookup the test types also receives the held
        /// task.
        /// </summary>
        public Task<SecurityFundamentals?> GetFundamentalsAsync(string symbol, CancellationToken ct = default) =>
            symbol.Equals("AAPL", StringComparison.OrdinalIgnoreCase) ? aapl : app.GetFundamentalsAsync(symbol, ct);
    }

    [Fact]
    public async Task Fundamentals_of_an_earlier_lookup_that_arrive_late_do_not_replace_the_current_symbols()
    {
        var aapl = new TaskCompletionSource<SecurityFundamentals?>();
        // The app's own client is resolved before this registration and wrapped, so every other
        // symbol still reaches it.
        Ctx.Services.AddSingleton<IFundamentalsClient>(new HeldFundamentals(Get<IFundamentalsClient>(), aapl.Task));
        var cut = RenderAt("fundamentals");
        foreach (var symbol in new[] { "aapl", "msft" })
        {
            await cut.Find("input[aria-label='Symbol to look up']").InputAsync(new ChangeEventArgs { Value = symbol });
            await cut.FindAll("button").Single(b => b.TextContent == "Look up").ClickAsync(new());
        }
        // Both lookups have been sent; the later one has rendered while the earlier one is still
        // pending.
        cut.WaitForAssertion(() => Assert.Contains("· MSFT", cut.Find(".pi-card h3").TextContent));

        aapl.SetResult(await Get<IFundamentalsClient>().GetFundamentalsAsync("AAPL"));
        // An empty dispatch lets the renderer handle the completed lookup before the heading is
        // checked again.
        await cut.InvokeAsync(() => { });
        Assert.Contains("· MSFT", cut.Find(".pi-card h3").TextContent);
    }

    [Fact]
    public void Methodology_page_publishes_the_ranking_model()
    {
        var cut = RenderAt("methodology");
        Assert.Equal("Ranking methodology", cut.Find("main h1").TextContent);
        // Each row must read the factor's name and its weight as a whole percent; a weight of 0.25
        // shows as 25%.
        Assert.Equal(RankingModel.Factors.Select(f => $"{f.Name} {f.Weight * 100:0}%"),
            cut.FindAll("main tbody tr").Select(r => r.Children[0].TextContent + " " + r.Children[1].TextContent));
        // The Methodology nav link carries the active class on this route.
        Assert.Contains("active", cut.FindAll(".pi-app-nav a").Single(a => a.TextContent == "Methodology").ClassName);
    }
}
