/*
 * Drives the Portfolios list and PortfolioDetail pages through bUnit: validation messages,
 * creating and deleting a portfolio, and recording a buy with a journal entry. The buy is then
 * checked in the holdings and transaction tables, in the stored journal, through the AI review,
 * and in the empty state left after deleting it. Cells flattens a table row to its trimmed cell
 * texts so whole rows compare at once.
 */
using IElement = AngleSharp.Dom.IElement;
using Bunit;
using GarvaZo.App.Components.Pages;
using GarvaZo.App.Services;
using GarvaZo.Web.Models;

namespace GarvaZo.Tests;

public class PortfolioPagesTests : AppTest
{
    private static string[] Cells(IElement row) => [.. row.QuerySelectorAll("td").Select(c => c.TextContent.Trim())];

    [Fact]
    public async Task Portfolios_create_needs_a_name_then_creates_and_deletes()
    {
        await SignInAsync();
        var cut = Ctx.Render<Portfolios>();
        // Waits until the form has rendered before its button is used.
        cut.WaitForAssertion(() => cut.Find(".col-md-4 input"));
        await Click(cut.FindAll("button"), "Create portfolio");
        Assert.Equal("Name is required.", cut.Find("p.pi-loss").TextContent);

        var name = Unique("Retirement");
        await Set(cut.FindAll(".col-md-4 input")[0], name);
        await Set(cut.FindAll(".col-md-4 input")[1], "For the long run");
        await Click(cut.FindAll("button"), "Create portfolio");
        // The card is looked up again on each use because a re-render can replace the elements; it
        // returns null once the portfolio is gone.
        IElement? Card() => cut.FindAll(".col-md-8 .pi-card").SingleOrDefault(c => c.QuerySelector("h3 a")?.TextContent == name);
        Assert.Equal("For the long run", Card()!.QuerySelector("div.pi-subtle")!.TextContent);
        Assert.Empty(cut.FindAll("p.pi-loss"));

        // Deleting takes two clicks on the same card: Delete, then Confirm.
        await Card()!.QuerySelectorAll("button").Single(b => b.TextContent == "Delete").ClickAsync(new());
        await Card()!.QuerySelectorAll("button").Single(b => b.TextContent == "Confirm").ClickAsync(new());
        Assert.Null(Card());
    }

    [Fact]
    public async Task Portfolio_detail_records_a_buy_with_its_journal_reviews_it_and_deletes_it()
    {
        await SignInAsync();
        var name = Unique("Growth");
        // The portfolio is created through the API, so the test starts directly on its detail
        // page.
        var portfolio = await Get<PortfoliosApiClient>().CreateAsync(new CreatePortfolioRequest { Name = name });
        var cut = Ctx.Render<PortfolioDetail>(p => p.Add(c => c.Id, portfolio!.Id));
        cut.WaitForAssertion(() => Assert.Equal(name, cut.Find("h1").TextContent));

        await Click(cut.FindAll("button"), "Record transaction");
        Assert.Equal("Symbol is required.", cut.Find("p.pi-loss").TextContent);

        await Set(cut.Find("input[placeholder=AAPL]"), "aapl");
        // The number inputs hold quantity, price and fees in that order; the list is queried again
        // before each later Set because a change can re-render the form.
        var numbers = cut.FindAll("input[type=number]");
        await Set(numbers[0], "10");
        await Set(cut.FindAll("input[type=number]")[1], "200");
        await Set(cut.FindAll("input[type=number]")[2], "1");
        await Set(cut.Find("#journalToggle"), true);
        await Set(cut.FindAll("textarea")[0], "Services keep growing");
        await Set(cut.FindAll("select")[1], nameof(ThesisHorizon.OneToThreeYr));
        await Set(cut.Find("input[type=range]"), "4");
        await Set(cut.Find("input[type=date]"), "2026-03-02");
        // Recorded and shown by a user west of UTC: the table keeps the chosen day.
        var tz = Environment.GetEnvironmentVariable("TZ");
        // ClearCachedData makes TimeZoneInfo.Local pick up the changed TZ, and the finally block
        // restores the previous value even if the click throws.
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        TimeZoneInfo.ClearCachedData();
        try { await Click(cut.FindAll("button"), "Record transaction"); }
        finally { Environment.SetEnvironmentVariable("TZ", tz); TimeZoneInfo.ClearCachedData(); }

        Assert.Empty(cut.FindAll("p.pi-loss"));
        var tables = cut.FindAll("table.pi-table");
        // Average cost includes the fee: (10 × 200 + 1) / 10 = $200.10. At the shown price of
        // $205.17 the value is $2,051.70 and the gain is $2,051.70 − $2,001.00 = $50.70, or 2.5%
        // of cost; the only holding is 100% of the portfolio.
        Assert.Equal(["AAPLApple Inc.", "10", "$200.10", "$205.17", "$2,051.70", "+$50.70+2.5%", "100.0%"], Cells(tables[0].QuerySelector("tbody tr")!));
        // The date uses the current culture's month pattern, the notebook mark flags the attached
        // journal, and the cash column is −(10 × 200 + 1).
        Assert.Equal([new DateTime(2026, 3, 2).ToString("MMM d, yyyy"), "Buy 📓", "AAPL", "10", "$200.00", "$1.00", "-$2,001.00"], Cells(tables[1].QuerySelector("tbody tr")!)[0..7]);
        var entry = (await Get<JournalApiClient>().ListAsync()).Single(j => j.Reason == "Services keep growing");
        // The stored entry has the upper-cased symbol, the slider's confidence 4 and the chosen
        // horizon.
        Assert.Equal(("AAPL", "Buy", 4, ThesisHorizon.OneToThreeYr), (entry.Symbol, entry.Action, entry.Confidence, entry.Horizon));

        await Click(cut.FindAll("button"), "Review my portfolio");
        Assert.NotEmpty(cut.Find(".pi-ai").TextContent);
        var usage = (await Get<DashboardAiApiClient>().GetStateAsync())!.Usage;
        // Here the usage line counts actions used, whereas the Charts page shows the number left.
        Assert.Contains(cut.FindAll("span.pi-subtle"), s => s.TextContent == $"{usage.Used} of {usage.Limit} AI actions used today");
        Assert.Contains(cut.FindAll("button"), b => b.TextContent == "Regenerate");

        await cut.Find("[aria-label='Delete transaction']").ClickAsync(new());
        await Click(cut.FindAll("button"), "Confirm");
        Assert.Equal(["No holdings yet. Record a Buy transaction to get started.", "No transactions recorded yet."],
            cut.FindAll(".col-md-8 .pi-card p.pi-subtle").Select(p => p.TextContent).TakeLast(2));
        Assert.Equal("$0.00", cut.Find(".pi-metric .value").TextContent);
    }
}
