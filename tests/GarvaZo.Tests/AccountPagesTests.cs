using Bunit;
using GarvaZo.App.Components.Pages;
using GarvaZo.App.Services;
using GarvaZo.Web.Models;
using IElement = AngleSharp.Dom.IElement;

namespace GarvaZo.Tests;

/// <summary>Dashboard, Journal and Watchlists: the signed-in account's own pages.</summary>
public class AccountPagesTests : AppTest
{
    /// <summary>
    /// Adds the transactions in the order given and asserts each add, so a rejected transaction
    /// fails the test here rather than later as wrong totals.
    /// </summary>
    private async Task<Guid> PortfolioWith(params AddTransactionRequest[] txns)
    {
        var api = Get<PortfoliosApiClient>();
        var id = (await api.CreateAsync(new CreatePortfolioRequest { Name = Unique("Core") }))!.Id;
        foreach (var t in txns) Assert.True(await api.AddTransactionAsync(id, t));
        return id;
    }

    [Fact]
    public async Task Dashboard_totals_the_transactions_and_writes_the_briefing()
    {
        await SignInAsync();
        var api = Get<PortfoliosApiClient>();
        // Other tests share this account and leave portfolios behind, so without this cleanup
        // their holdings would change the expected totals.
        foreach (var p in await api.ListAsync()) await api.DeleteAsync(p.Id); // it covers all the account's portfolios
        await PortfolioWith(new() { Type = TransactionType.Deposit, Price = 10_000 },
            new() { Type = TransactionType.Buy, Symbol = "MSFT", Quantity = 10, Price = 400 });

        var cut = Ctx.Render<Dashboard>();
        // Worked figures: the $10,000 deposit less the 10 × $400 = $4,000 buy leaves $6,000.00
        // cash. The 10 shares are valued at $4,974.10 (a quote of $497.41), so the total is
        // $10,974.10, which is $974.10 above the deposit.
        cut.WaitForAssertion(() => Assert.Equal(["$10,974.10", "+$974.10", "$6,000.00", "$33.33"],
            cut.FindAll(".pi-metric .value").Take(4).Select(v => v.TextContent)));
        Assert.Equal("$4,974.10 invested", cut.FindAll(".pi-metric .sub")[2].TextContent);
        // Cell 0 is skipped. The gain is $974.10 on a $4,000 cost, 24.35%, shown as 24.4%, and the
        // weight is 100.0% because MSFT is the only holding.
        Assert.Equal(["10", "$497.41", "$4,974.10", "+$974.10+24.4%", "100.0%"],
            cut.Find(".pi-table tbody tr").QuerySelectorAll("td").Skip(1).Select(c => c.TextContent.Trim()));

        await Click(cut.Find(".pi-card").QuerySelectorAll("button"), "Generate");
        var ai = await Get<DashboardAiApiClient>().GetStateAsync();
        Assert.Equal(ai!.BriefingText, cut.Find(".pi-ai").TextContent);
        Assert.Equal($"{ai.Usage.Used} of {ai.Usage.Limit} AI actions used today", cut.Find(".pi-card span.pi-subtle").TextContent);
    }

    [Fact]
    public async Task Journal_shows_the_entry_of_a_buy_and_reflects_on_it()
    {
        await SignInAsync();
        var reason = Unique("Steady healthcare cash flows");
        await PortfolioWith(new AddTransactionRequest
        {
            Type = TransactionType.Buy, Symbol = "JNJ", Quantity = 5, Price = 150,
            Journal = new() { Reason = reason, Falsifier = "Litigation costs double", Confidence = 2, Horizon = ThesisHorizon.Under1Yr },
        });

        var cut = Ctx.Render<Journal>();
        // Looks the card up again on every call, matching on the unique reason. Single throws when
        // entries from other tests or duplicates match, or when none does.
        IElement Card() => cut.FindAll(".pi-card").Single(c => c.TextContent.Contains(reason));
        // Retries until the journal, which loads after the first render, shows exactly one
        // matching card.
        cut.WaitForAssertion(() => Card());
        // Splitting on spaces and newlines and rejoining collapses markup whitespace, so "Buy\n
        // JNJ" compares as "Buy JNJ".
        Assert.Equal("Buy JNJ Confidence 2/5", string.Join(" ", Card().QuerySelector("h3")!.TextContent.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries)));
        Assert.Equal(["Why: " + reason, "Would prove wrong: Litigation costs double"], Card().QuerySelectorAll("p.mb-1").Take(2).Select(p => p.TextContent));
        // The Under1Yr horizon's first check-in is expected 90 days after the local date. The
        // missing space before "·" is the exact rendered text.
        Assert.Equal($"Horizon: Under 1 year· first check-in {DateTime.Now.AddDays(90):MMM d, yyyy}", Card().QuerySelectorAll("p.mb-1")[2].TextContent);

        await Click(Card().QuerySelectorAll("button"), "Reflect on this thesis");
        var stored = (await Get<JournalApiClient>().ListAsync()).Single(j => j.Reason == reason);
        // The .pi-ai block holds other text before a newline and then the reflection, so only its
        // tail is compared with the stored AI text.
        Assert.EndsWith("\n" + stored.AiReflection, Card().QuerySelector(".pi-ai")!.TextContent);
    }

    [Fact]
    public async Task Watchlists_create_add_remove_and_delete()
    {
        await SignInAsync();
        var cut = Ctx.Render<Watchlists>();
        cut.WaitForAssertion(() => cut.Find("input[aria-label='New watchlist name']"));
        var name = Unique("Dividend ideas");
        await Set(cut.Find("input[aria-label='New watchlist name']"), name);
        await Click(cut.Find(".col-md-4").QuerySelectorAll("button"), "Create watchlist");
        IElement? Card() => cut.FindAll(".col-md-8 .pi-card").SingleOrDefault(c => c.QuerySelector("h3")?.TextContent == name);
        // Card returns null rather than throwing once the list is deleted, which the final
        // assertion relies on.
        Assert.Equal("No symbols on this list yet.", Card()!.QuerySelector("p.pi-subtle")!.TextContent);

        await Set(Card()!.QuerySelector("input[placeholder=MSFT]")!, "schd");
        await Set(Card()!.QuerySelectorAll("input")[1], "core income");
        await Click(Card()!.QuerySelectorAll("button"), "Add");
        var cells = Card()!.QuerySelectorAll("tbody tr td").Select(c => c.TextContent.Trim()).ToList();
        // The symbol is typed as "schd" and shown as "SCHD", so the page upper-cases it. Cell 2 is
        // not checked, and cell 3 holds the note.
        Assert.Equal(["SCHD", "$26.51"], cells[..2]);
        Assert.Equal("core income", cells[3]);

        await Card()!.QuerySelector("[aria-label='Remove symbol']")!.ClickAsync(new());
        // Removing a symbol and deleting a list each take a second click on Confirm before
        // anything changes.
        await Click(Card()!.QuerySelectorAll("button"), "Confirm");
        Assert.Equal("No symbols on this list yet.", Card()!.QuerySelector("p.pi-subtle")!.TextContent);

        await Click(Card()!.QuerySelectorAll("button"), "Delete list");
        await Click(Card()!.QuerySelectorAll("button"), "Confirm");
        Assert.Null(Card());
    }
}
