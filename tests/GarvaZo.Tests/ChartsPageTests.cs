/*
 * Renders the Charts page with bUnit and drives it as a user would, checking each screen result
 * against the services the page reads. The long test takes one symbol through range switching, an
 * SMA reading, an AI synthesis, saving and reapplying an indicator set, editing that set and
 * adding the symbol to a watchlist. Each step relies on the state the previous one left, so the
 * steps cannot be reordered freely. The second test races a pending typeahead search against
 * Enter.
 */
using System.Globalization;
using Bunit;
using GarvaZo.App.Components.Pages;
using GarvaZo.App.Services;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace GarvaZo.Tests;

public class ChartsPageTests : AppTest
{
    [Fact]
    public async Task Chart_loads_a_symbol_switches_range_reads_an_indicator_saves_a_set_watches_and_synthesizes()
    {
        await SignInAsync();
        var listName = Unique("Chart ideas");
        // The list is created through the API before rendering, so it already exists when the
        // watchlist step near the end runs.
        Assert.NotNull(await Get<WatchlistsApiClient>().CreateAsync(new CreateWatchlistRequest { Name = listName }));
        var cut = Ctx.Render<Charts>();

        await cut.Find(".pi-typeahead-box input").InputAsync(new ChangeEventArgs { Value = "micro" });
        await cut.Find(".pi-typeahead-item").ClickAsync(new());
        // A partial, lower-case query is enough to load the symbol once its suggestion is clicked;
        // WaitForAssertion retries because the load finishes after the click returns.
        cut.WaitForAssertion(() => Assert.Equal("MSFT· Microsoft Corporation", cut.Find("h3.mb-0").TextContent));
        var history = Get<IPriceHistoryService>();
        // The page opens on the one-year range, so the subtitle's bar count must equal what the
        // history service returns for 1Y.
        Assert.StartsWith($"{(await history.GetHistoryAsync("MSFT", ChartRange.OneYear)).Bars.Count} bars · 1Y ·", cut.Find(".pi-card > div > span.pi-subtle").TextContent);

        // Switching to 1M; the bars fetched here are reused below to compute the expected SMA.
        await Click(cut.FindAll("button"), "1M");
        var bars = (await history.GetHistoryAsync("MSFT", ChartRange.OneMonth)).Bars;
        Assert.StartsWith($"{bars.Count} bars · 1M ·", cut.Find(".pi-card > div > span.pi-subtle").TextContent);

        await Click(cut.FindAll("button"), "+ Add indicator(s)");
        await cut.Find("#pi-pick-tb-opt-Sma").ClickAsync(new());
        // The default SMA period is 20, so the expected reading is the mean of the last 20
        // one-month closes, formatted with at most two decimals in invariant culture to match the
        // page's text; a mean of 412.3456 reads as 412.35.
        var sma = bars.TakeLast(20).Average(b => (double)b.Close).ToString("0.##", CultureInfo.InvariantCulture);
        Assert.Contains($"line at {sma}", cut.Find(".pi-indi-lesson-reading").TextContent);

        await Click(cut.FindAll("button"), "Synthesize these indicators with GarvaZo™ AI");
        Assert.NotEmpty(cut.Find(".pi-indi-ai .pi-ai").TextContent);
        var usage = (await Get<DashboardAiApiClient>().GetStateAsync())!.Usage;
        // Usage is read after the synthesis, so the remaining count already reflects the action
        // just spent.
        Assert.Equal($"{usage.Remaining} of {usage.Limit} AI actions left today.", cut.Find(".pi-indi-ai span.pi-subtle").TextContent);

        // Save the charted studies as a set, clear the chart, apply the set again.
        var setName = Unique("Trend");
        await Click(cut.FindAll("button"), "Manage sets");
        // The modal's button reads differently depending on whether the account already has sets,
        // so either label is accepted.
        await cut.FindAll(".pi-modal button").First(b => b.TextContent is "Create your first set" or "+ Add set").ClickAsync(new());
        await cut.Find(".pi-modal input.pi-indi-sets-input").ChangeAsync(new ChangeEventArgs { Value = setName });
        await Click(cut.FindAll("button"), "Create set");
        Assert.Equal($"Saved \"{setName}\".", cut.Find(".pi-modal-body p[role=status]").TextContent);
        await cut.Find(".pi-modal [aria-label=Close]").ClickAsync(new());
        // Removing the only chip empties the chart, so the chips checked next can only come from
        // applying the set.
        await cut.Find("[aria-label='Remove SMA 20']").ClickAsync(new());
        Assert.Empty(cut.FindAll(".pi-indi-chip"));
        var option = cut.FindAll("select.pi-indi-sets-select option").Single(o => o.TextContent == setName);
        // Choosing the set's option by its value attribute applies it; no separate apply button is
        // pressed.
        await cut.Find("select.pi-indi-sets-select").ChangeAsync(new ChangeEventArgs { Value = option.GetAttribute("value") });
        Assert.Equal(["SMA 20"], cut.FindAll(".pi-indi-chip-label").Select(c => c.TextContent));
        Assert.Equal($"Applied {setName}.", cut.Find(".pi-indi-sets-status").TextContent);

        // Editing the applied set charts its new studies.
        await Click(cut.FindAll("button"), "Manage sets");
        await cut.Find($"[aria-label='Edit {setName}']").ClickAsync(new());
        // Ticks the EMA row's checkbox in the edit form; rows are matched by their shown name, not
        // by position.
        await cut.FindAll(".pi-indi-check-row").Single(r => r.QuerySelector(".pi-indi-menu-name")!.TextContent == "EMA").QuerySelector("input")!.ChangeAsync(new ChangeEventArgs { Value = true });
        await Click(cut.FindAll("button"), "Save changes");
        Assert.Equal("Saved your changes.", cut.Find(".pi-modal-body p[role=status]").TextContent);
        // The edited set is the one applied, so saving it updates the chart chips without
        // reapplying, and the new EMA takes period 20.
        Assert.Equal(["SMA 20", "EMA 20"], cut.FindAll(".pi-indi-chip-label").Select(c => c.TextContent));

        await cut.Find(".pi-add-watchlist-btn").ClickAsync(new());
        // If a picker appears, the list made at the start is chosen from it; if not, the assertion
        // below requires the single click to have added the symbol to that list.
        if (cut.FindAll(".pi-wl-pick-item").FirstOrDefault(b => b.TextContent.Contains(listName)) is { } pick)
            await pick.ClickAsync(new()); // the account has other lists too
        Assert.Equal($"Added MSFT to {listName}.", cut.Find("h3 ~ span[role=status]").TextContent);
        Assert.Empty(cut.FindAll(".pi-add-watchlist-btn"));
    }

    [Fact]
    public async Task Enter_loads_the_typed_symbol_and_the_pending_search_opens_no_suggestions()
    {
        var cut = Ctx.Render<Charts>();
        // The input task is started but not awaited, so Enter is handled while the search for the
        // typed text is still pending.
        var typing = cut.Find(".pi-typeahead-box input").InputAsync(new ChangeEventArgs { Value = "msft" });
        await cut.Find(".pi-typeahead-box input").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });
        await typing;
        cut.WaitForAssertion(() => Assert.Equal("MSFT· Microsoft Corporation", cut.Find("h3.mb-0").TextContent));
        // Once the Enter load has finished, the late search result must not open the suggestion
        // menu.
        Assert.Empty(cut.FindAll(".pi-typeahead-menu"));
    }
}
