/*
 * Checks that the Rankings page orders securities as RankingReweighter does for the chosen
 * universe and weights, that a signed-in visitor's universe and weights return on the next render,
 * and that the CSV export has the same order. The two Symbols helpers read the symbol order from
 * the table's second column and from a RankingResult, so both sides compare alike.
 */
using Bunit;
using GarvaZo.App.Components.Pages;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;

namespace GarvaZo.Tests;

public class RankingsPageTests : AppTest
{
    private static string[] Symbols(IRenderedComponent<Rankings> cut) =>
        [.. cut.FindAll("tbody tr td:nth-child(2) strong").Select(s => s.TextContent)];

    private static string[] Symbols(RankingResult result) => [.. result.Securities.Select(s => s.Security.Symbol)];

    [Fact]
    public async Task Rankings_switch_universe_reweight_keep_prefs_and_export_csv()
    {
        await SignInAsync();
        var ranking = Get<IRankingService>();
        var defaults = string.Join(",", RankingWeights.Defaults());
        // The expected order is the raw "all" result reweighted with the default weights joined
        // into a comma list.
        var all = RankingReweighter.Reweight(await ranking.GetRankingsAsync("all"), defaults);
        var cut = Ctx.Render<Rankings>();
        cut.WaitForAssertion(() => Assert.Equal(Symbols(all), Symbols(cut)));
        Assert.Contains($"{all.UnpricedCount} of {all.Securities.Count + all.UnpricedCount} covered securities", cut.Find("[role=status]").TextContent);

        await cut.Find("select").ChangeAsync(new ChangeEventArgs { Value = "stock" });
        var stock = await ranking.GetRankingsAsync("stock");
        Assert.Equal(Symbols(RankingReweighter.Reweight(stock, defaults)), Symbols(cut));
        Assert.StartsWith("U.S. equities", cut.Find("h3.mb-0").TextContent);

        // Growth alone: every other slider dragged to zero; the page re-ranks locally, grades included.
        var sliders = cut.FindAll("input.pi-weight-slider");
        for (var i = 0; i < sliders.Count - 1; i++)
            await cut.FindAll("input.pi-weight-slider")[i].InputAsync(new ChangeEventArgs { Value = "0" });
        // A change event on the first slider follows the input events, as at the end of a drag.
        // With every other weight zero, growth carries all the weight whatever its own value, so
        // the expected mix gives it 100.
        await cut.FindAll("input.pi-weight-slider")[0].ChangeAsync(new ChangeEventArgs { Value = "0" });
        var growth = RankingReweighter.Reweight(stock, "0,0,0,0,0,0,0,100");
        Assert.Equal(Symbols(growth), Symbols(cut));
        Assert.Equal(growth.Securities.Select(s => s.Grade), cut.FindAll("tbody .pi-grade").Select(g => g.TextContent));

        // The universe and the weights come back on the next visit.
        var again = Ctx.Render<Rankings>();
        again.WaitForAssertion(() => Assert.Equal(Symbols(growth), Symbols(again)));
        Assert.Equal("stock", again.Find("select").GetAttribute("value"));

        // One second of slack absorbs timestamp granularity; choosing the file by write time
        // leaves older exports out.
        var started = DateTime.UtcNow.AddSeconds(-1);
        await again.FindAll("button").Single(b => b.TextContent.Contains("Download CSV")).ClickAsync(new());
        var file = new DirectoryInfo(FileSystem.CacheDirectory).GetFiles("garvazo-rankings-stock-*.csv")
            .Single(f => f.LastWriteTimeUtc >= started);
        // The header line is skipped and the symbol is the second comma-separated field.
        var rows = File.ReadAllLines(file.FullName).Skip(1).Select(l => l.Split(',')[1]);
        Assert.Equal(Symbols(growth), rows);
    }
}
