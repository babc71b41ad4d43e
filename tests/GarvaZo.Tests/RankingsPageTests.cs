using Bunit;
using GarvaZo.App.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;

namespace GarvaZo.Tests;

public class RankingsPageTests : AppTest
{
    private static string[] Symbols(IRenderedComponent<Rankings> cut) =>
        [.. cut.FindAll("tbody tr td:nth-child(2) strong").Select(s => s.TextContent)];

    [Fact]
    public async Task Rankings_switch_universe_reweight_keep_prefs_and_export_csv()
    {
        await SignInAsync();
        var cut = Ctx.Render<Rankings>();
        cut.WaitForAssertion(() => Assert.Equal(["SCHD", "XOM", "MSFT", "SPY", "AAPL", "JNJ", "QQQ"], Symbols(cut)));
        Assert.Contains("1 of 8 covered securities", cut.Find("[role=status]").TextContent); // XMPL has no price

        await cut.Find("select").ChangeAsync(new ChangeEventArgs { Value = "stock" });
        Assert.Equal(["XOM", "MSFT", "AAPL", "JNJ"], Symbols(cut));
        Assert.StartsWith("U.S. equities", cut.Find("h3.mb-0").TextContent);

        // Growth alone: every other slider dragged to zero re-ranks by revenue growth.
        var sliders = cut.FindAll("input.pi-weight-slider");
        for (var i = 0; i < sliders.Count - 1; i++)
            await cut.FindAll("input.pi-weight-slider")[i].InputAsync(new ChangeEventArgs { Value = "0" });
        await cut.FindAll("input.pi-weight-slider")[0].ChangeAsync(new ChangeEventArgs { Value = "0" });
        Assert.Equal(["MSFT", "AAPL", "JNJ", "XOM"], Symbols(cut));
        Assert.Equal("100.0", cut.Find("tbody tr td.pi-num strong").TextContent);

        // The universe and the weights come back on the next visit.
        var again = Ctx.Render<Rankings>();
        again.WaitForAssertion(() => Assert.Equal(["MSFT", "AAPL", "JNJ", "XOM"], Symbols(again)));
        Assert.Equal("stock", again.Find("select").GetAttribute("value"));

        var started = DateTime.UtcNow.AddSeconds(-1);
        await again.FindAll("button").Single(b => b.TextContent.Contains("Download CSV")).ClickAsync(new());
        var file = new DirectoryInfo(FileSystem.CacheDirectory).GetFiles("garvazo-rankings-stock-*.csv")
            .Single(f => f.LastWriteTimeUtc >= started);
        var rows = File.ReadAllLines(file.FullName).Skip(1).Select(l => l.Split(',')[1]);
        Assert.Equal(["MSFT", "AAPL", "JNJ", "XOM"], rows);
    }
}
