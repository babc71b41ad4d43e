using System.Globalization;
using Bunit;
using GarvaZo.App.Components.Pages;
using GarvaZo.App.Services;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
using Microsoft.AspNetCore.Components;

namespace GarvaZo.Tests;

public class ChartsPageTests : AppTest
{
    /// <summary>The stand-in's daily bars: weekdays, the last on or before today, range back from it.</summary>
    private static int Weekdays(Func<DateTime, DateTime> back)
    {
        var last = DateTime.UtcNow.Date;
        while (last.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) last = last.AddDays(-1);
        var from = back(last);
        return Enumerable.Range(1, (last - from).Days).Count(i => from.AddDays(i).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday));
    }

    private static Task Click(IRenderedComponent<Charts> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new());

    [Fact]
    public async Task Chart_loads_a_symbol_switches_range_reads_an_indicator_saves_a_set_watches_and_synthesizes()
    {
        await SignInAsync();
        var listName = Unique("Chart ideas");
        Assert.NotNull(await Get<WatchlistsApiClient>().CreateAsync(new CreateWatchlistRequest { Name = listName }));
        var cut = Ctx.Render<Charts>();

        await cut.Find(".pi-typeahead-box input").InputAsync(new ChangeEventArgs { Value = "micro" });
        await cut.Find(".pi-typeahead-item").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal("MSFT· Microsoft Corporation", cut.Find("h3.mb-0").TextContent));
        Assert.StartsWith($"{Weekdays(d => d.AddYears(-1))} bars · 1Y ·", cut.Find(".pi-card > div > span.pi-subtle").TextContent);

        await Click(cut, "1M");
        Assert.StartsWith($"{Weekdays(d => d.AddMonths(-1))} bars · 1M ·", cut.Find(".pi-card > div > span.pi-subtle").TextContent);

        await Click(cut, "+ Add indicator(s)");
        await cut.Find("#pi-pick-tb-opt-Sma").ClickAsync(new());
        var bars = (await Get<IPriceHistoryService>().GetHistoryAsync("MSFT", ChartRange.OneMonth)).Bars;
        var sma = bars.TakeLast(20).Average(b => (double)b.Close).ToString("0.##", CultureInfo.InvariantCulture);
        var reading = cut.Find(".pi-indi-lesson-reading").TextContent;
        Assert.Contains($"line at {sma}", reading);

        await Click(cut, "Synthesize these indicators with GarvaZo™ AI");
        Assert.Equal($"Microsoft Corporation (MSFT) over 1M: 1 indicator reading", cut.Find(".pi-indi-ai .pi-ai").TextContent.Split(" — ")[0]);
        Assert.Contains($"SMA 20 ({reading})", cut.Find(".pi-indi-ai .pi-ai").TextContent);
        Assert.Matches(@"^\d of 5 AI actions left today\.$", cut.Find(".pi-indi-ai span.pi-subtle").TextContent);

        // Save the charted studies as a set, clear the chart, apply the set again.
        var setName = Unique("Trend");
        await Click(cut, "Manage sets");
        await cut.FindAll(".pi-modal button").First(b => b.TextContent is "Create your first set" or "+ Add set").ClickAsync(new());
        await cut.Find(".pi-modal input.pi-indi-sets-input").ChangeAsync(new ChangeEventArgs { Value = setName });
        await Click(cut, "Create set");
        Assert.Equal($"Saved \"{setName}\".", cut.Find(".pi-modal-body p[role=status]").TextContent);
        await cut.Find(".pi-modal [aria-label=Close]").ClickAsync(new());
        await cut.Find("[aria-label='Remove SMA 20']").ClickAsync(new());
        Assert.Empty(cut.FindAll(".pi-indi-chip"));
        var option = cut.FindAll("select.pi-indi-sets-select option").Single(o => o.TextContent == setName);
        await cut.Find("select.pi-indi-sets-select").ChangeAsync(new ChangeEventArgs { Value = option.GetAttribute("value") });
        Assert.Equal(["SMA 20"], cut.FindAll(".pi-indi-chip-label").Select(c => c.TextContent));
        Assert.Equal($"Applied {setName}.", cut.Find(".pi-indi-sets-status").TextContent);

        await cut.Find(".pi-add-watchlist-btn").ClickAsync(new());
        if (cut.FindAll(".pi-wl-pick-item").FirstOrDefault(b => b.TextContent.Contains(listName)) is { } pick)
            await pick.ClickAsync(new()); // the account has other lists too
        Assert.Equal($"Added MSFT to {listName}.", cut.Find("h3 ~ span[role=status]").TextContent);
        Assert.Empty(cut.FindAll(".pi-add-watchlist-btn"));
    }
}
