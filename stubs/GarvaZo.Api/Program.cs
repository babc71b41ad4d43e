// Stands in for the GarvaZo website's API, which the app calls and which is not in this repository
// (shared/API.md is the contract). Serves exactly the routes of API.md, on 127.0.0.1 by default:
//   dotnet run --project stubs/GarvaZo.Api -- --urls http://127.0.0.1:5057
// State lives in memory (Store.cs), market data comes from market-data.json (MarketData.cs), the
// portfolio analytics and the AI stand-in are in Analytics.cs.
using GarvaZo.Api;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

// --urls (or ASPNETCORE_URLS) picks where it listens; http://127.0.0.1:5057 by default.
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5057");

var settings = builder.Configuration.GetSection("StandIn").Get<StandInSettings>() ?? new StandInSettings();
var store = new Store(settings);
var market = new MarketData(Path.Combine(AppContext.BaseDirectory, "market-data.json"));

var app = builder.Build();

// API.md: these answer 401 without a valid bearer token. (/api/holdings answers [] instead.)
string[] signedIn = ["/api/me", "/api/portfolios", "/api/transactions", "/api/journal", "/api/watchlists", "/api/dashboard", "/api/charts", "/rankings"];
app.Use(async (ctx, next) =>
{
    var user = store.UserFor(ctx);
    if (user is not null) ctx.Items[typeof(UserState)] = user;
    else if (signedIn.Any(p => ctx.Request.Path.StartsWithSegments(p)))
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        ctx.Response.Headers.WWWAuthenticate = "Bearer";
        return;
    }
    await next(ctx);
});

static UserState Me(HttpContext ctx) => (UserState)ctx.Items[typeof(UserState)]!;
static IResult Problem(string message, int status = StatusCodes.Status400BadRequest) => Results.Json(new { error = message }, statusCode: status);
static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

// ------------------------------------------------------------------ sign-in

app.MapPost("/login", (LoginRequest body) =>
    store.Login(body.Email, body.Password) is { } token ? Results.Ok(token) : Results.Unauthorized());

// ------------------------------------------------------------------ public market data

app.MapGet("/api/rankings", (string? universe) =>
{
    var u = string.IsNullOrWhiteSpace(universe) ? "all" : universe.Trim().ToLowerInvariant();
    return MarketData.Universes.ContainsKey(u) ? Results.Ok(market.Rank(u)) : Problem("universe must be all, stock or etf.");
});

app.MapGet("/api/history", (string? symbol, string? range) =>
{
    if (string.IsNullOrWhiteSpace(symbol)) return Problem("symbol is required.");
    return market.Find(symbol) is { } l ? Results.Ok(market.History(l, ChartRangeInfo.Parse(range))) : Results.NotFound();
});

app.MapGet("/api/symbols/search", (string? q) => market.Search(q));

app.MapGet("/api/fundamentals/{symbol}", (string symbol) =>
    market.Find(symbol) is { } l ? Results.Ok(market.Fundamentals(l)) : Results.NotFound());

// ------------------------------------------------------------------ ranking exports (website routes)

(string Key, RankingResult Result)? Reweighted(string? universe, string? w)
{
    var u = string.IsNullOrWhiteSpace(universe) ? "all" : universe.Trim().ToLowerInvariant();
    return MarketData.Universes.ContainsKey(u) ? (u, RankingReweighter.Reweight(market.Rank(u), w ?? "")) : null;
}

app.MapGet("/rankings/export.csv", (string? universe, string? w) =>
    Reweighted(universe, w) is { } r
        ? Results.File(System.Text.Encoding.UTF8.GetBytes(MarketData.Csv(r.Result)), "text/csv; charset=utf-8",
            $"garvazo-rankings-{r.Key}-{r.Result.GeneratedUtc:yyyyMMdd}.csv")
        : Problem("universe must be all, stock or etf."));

app.MapGet("/rankings/report", (string? universe, string? w) =>
    Reweighted(universe, w) is { } r
        ? Results.File(System.Text.Encoding.UTF8.GetBytes(MarketData.Report(r.Result)), "text/html; charset=utf-8",
            $"garvazo-rankings-report-{r.Key}-{r.Result.GeneratedUtc:yyyyMMdd}.html")
        : Problem("universe must be all, stock or etf."));

// ------------------------------------------------------------------ prefs and indicator sets

app.MapGet("/api/me/ranking-prefs", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return new RankingPrefsDto { Weights = me.Prefs.Weights, Universe = me.Prefs.Universe };
});

app.MapPut("/api/me/ranking-prefs", (HttpContext ctx, RankingPrefsDto body) =>
{
    var universe = Clean(body.Universe)?.ToLowerInvariant();
    if (universe is not null && !MarketData.Universes.ContainsKey(universe)) return Problem("universe must be all, stock or etf.");
    var me = Me(ctx);
    lock (me.Gate) me.Prefs = new RankingPrefsDto { Weights = Clean(body.Weights), Universe = universe };
    return Results.Ok(me.Prefs);
});

static string? SetProblem(SaveIndicatorSetRequest body) =>
    string.IsNullOrWhiteSpace(body.Name) ? "A name is required."
    : (body.Items?.Count ?? 0) > IndicatorSetSerialization.MaxIndicators ? $"A set can hold up to {IndicatorSetSerialization.MaxIndicators} indicators."
    : null;

static IndicatorSetDto CopySet(IndicatorSetDto s) => new()
{
    Id = s.Id, Name = s.Name, Description = s.Description, IsDefault = s.IsDefault, UpdatedUtc = s.UpdatedUtc,
    Items = s.Items.Where(i => i is not null).Select(i => new IndicatorSetItemDto { Kind = i.Kind, Params = (double[]?)i.Params?.Clone() }).ToList(),
};

app.MapGet("/api/me/indicator-sets", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.IndicatorSets.Select(CopySet).ToList();
});

app.MapPost("/api/me/indicator-sets", (HttpContext ctx, SaveIndicatorSetRequest body) =>
{
    if (SetProblem(body) is { } problem) return Problem(problem);
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (me.IndicatorSets.Count >= IndicatorSetSerialization.MaxSetsPerUser)
            return Problem($"You've reached the limit of {IndicatorSetSerialization.MaxSetsPerUser} saved sets.", StatusCodes.Status409Conflict);
        var set = CopySet(new IndicatorSetDto
        {
            Id = Guid.NewGuid(), Name = body.Name.Trim(), Description = Clean(body.Description), UpdatedUtc = DateTime.UtcNow, Items = body.Items ?? [],
        });
        me.IndicatorSets.Add(set);
        return Results.Created($"/api/me/indicator-sets/{set.Id}", CopySet(set));
    }
});

app.MapPut("/api/me/indicator-sets/{id:guid}", (HttpContext ctx, Guid id, SaveIndicatorSetRequest body) =>
{
    if (SetProblem(body) is { } problem) return Problem(problem);
    var me = Me(ctx);
    lock (me.Gate)
    {
        var i = me.IndicatorSets.FindIndex(s => s.Id == id);
        if (i < 0) return Results.NotFound();
        me.IndicatorSets[i] = CopySet(new IndicatorSetDto
        {
            Id = id, Name = body.Name.Trim(), Description = Clean(body.Description), IsDefault = me.IndicatorSets[i].IsDefault,
            UpdatedUtc = DateTime.UtcNow, Items = body.Items ?? [],
        });
        return Results.Ok(CopySet(me.IndicatorSets[i]));
    }
});

app.MapPut("/api/me/indicator-sets/{id:guid}/default", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (!me.IndicatorSets.Any(s => s.Id == id)) return Results.NotFound();
        foreach (var s in me.IndicatorSets) s.IsDefault = s.Id == id; // one default at a time
        return Results.NoContent();
    }
});

app.MapDelete("/api/me/indicator-sets/{id:guid}", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.IndicatorSets.RemoveAll(s => s.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
});

// ------------------------------------------------------------------ portfolios and transactions

app.MapGet("/api/portfolios", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.Portfolios.OrderBy(p => p.CreatedUtc).Select(p => p.ToListItem()).ToList();
});

app.MapPost("/api/portfolios", (HttpContext ctx, CreatePortfolioRequest body) =>
{
    if (Clean(body.Name) is not { } name) return Problem("A name is required.");
    var me = Me(ctx);
    var p = new Portfolio { Name = name, Description = Clean(body.Description) };
    lock (me.Gate) me.Portfolios.Add(p);
    return Results.Created($"/api/portfolios/{p.Id}", p.ToListItem());
});

app.MapGet("/api/portfolios/{id:guid}", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (me.FindPortfolio(id) is not { } p) return Results.NotFound();
        return Results.Ok(new PortfolioDetailDto
        {
            Id = p.Id, Name = p.Name, Description = p.Description, CreatedUtc = p.CreatedUtc,
            Transactions = p.Transactions.OrderByDescending(t => t.TradeDateUtc).ToList(),
        });
    }
});

app.MapDelete("/api/portfolios/{id:guid}", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.Portfolios.RemoveAll(p => p.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
});

app.MapGet("/api/portfolios/{id:guid}/summary", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate)
        return me.FindPortfolio(id) is { } p
            ? Results.Ok(Analytics.Summarize(p.Transactions.ToList(), market))
            : Results.NotFound();
});

app.MapPost("/api/portfolios/{id:guid}/transactions", (HttpContext ctx, Guid id, AddTransactionRequest body) =>
{
    if (TransactionInputValidator.Validate(body) is { } problem) return Problem(problem);
    var me = Me(ctx);
    var now = DateTime.UtcNow;
    var symbol = Clean(body.Symbol)?.ToUpperInvariant();
    var withJournal = body.Journal is not null && body.Type is TransactionType.Buy or TransactionType.Sell;
    var txn = new TransactionDto
    {
        Id = Guid.NewGuid(), TradeDateUtc = body.TradeDateUtc == default ? now : body.TradeDateUtc, Type = body.Type,
        HasJournal = withJournal, Symbol = symbol, Quantity = body.Quantity, Price = body.Price, Fees = body.Fees,
        CashFlow = Analytics.CashFlow(body),
    };
    lock (me.Gate)
    {
        if (me.FindPortfolio(id) is not { } p) return Results.NotFound();
        p.Transactions.Add(txn);
        if (withJournal)
        {
            var j = body.Journal!;
            me.Journal.Add(new JournalDto
            {
                Id = Guid.NewGuid(), Symbol = symbol, Action = body.Type.ToString(),
                Reason = Clean(j.Reason), ExpectedOutcome = Clean(j.ExpectedOutcome), RisksConsidered = Clean(j.RisksConsidered),
                Falsifier = Clean(j.Falsifier), Confidence = j.Confidence, Horizon = j.Horizon, CreatedUtc = now,
                ReviewOnUtc = ThesisReview.ComputeReviewOn(j.Horizon, now),
            });
        }
    }
    return Results.Created($"/api/transactions/{txn.Id}", txn);
});

app.MapDelete("/api/transactions/{id:guid}", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.Portfolios.Sum(p => p.Transactions.RemoveAll(t => t.Id == id)) > 0 ? Results.NoContent() : Results.NotFound();
});

app.MapPost("/api/portfolios/{id:guid}/review", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (me.FindPortfolio(id) is not { } p) return Results.NotFound();
        if (!store.TrySpend(me)) return Results.Ok(new AiGenerationDto { Generated = false, Usage = store.Usage(me) });
        var txns = p.Transactions.ToList();
        var text = Analytics.Review($"Portfolio “{p.Name}”", Analytics.Summarize(txns, market), Analytics.Blend(txns, market));
        return Results.Ok(new AiGenerationDto { Generated = true, Text = text, Usage = store.Usage(me) });
    }
});

// ------------------------------------------------------------------ dashboard and holdings

app.MapGet("/api/dashboard", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return Analytics.Summarize(me.AllTransactions.ToList(), market);
});

app.MapGet("/api/dashboard/fundamentals", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return Analytics.Blend(me.AllTransactions.ToList(), market);
});

app.MapGet("/api/holdings", (HttpContext ctx) =>
{
    if (store.UserFor(ctx) is not { } me) return new List<HoldingDto>();
    lock (me.Gate) return Analytics.Summarize(me.AllTransactions.ToList(), market).Holdings;
});

app.MapGet("/api/dashboard/ai", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate)
        return new DashboardAiDto
        {
            IsConfigured = true, BriefingText = me.BriefingText, BriefingUtc = me.BriefingUtc,
            ReviewText = me.ReviewText, ReviewUtc = me.ReviewUtc, Usage = store.Usage(me),
        };
});

app.MapPost("/api/dashboard/ai/briefing", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (!store.TrySpend(me)) return new AiGenerationDto { Generated = false, Usage = store.Usage(me) };
        me.BriefingText = Analytics.Briefing(Analytics.Summarize(me.AllTransactions.ToList(), market), me.Portfolios.Count, me.Journal);
        me.BriefingUtc = DateTime.UtcNow;
        return new AiGenerationDto { Generated = true, Text = me.BriefingText, Usage = store.Usage(me) };
    }
});

app.MapPost("/api/dashboard/ai/review", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (!store.TrySpend(me)) return new AiGenerationDto { Generated = false, Usage = store.Usage(me) };
        var txns = me.AllTransactions.ToList();
        me.ReviewText = Analytics.Review("Your combined portfolio", Analytics.Summarize(txns, market), Analytics.Blend(txns, market));
        me.ReviewUtc = DateTime.UtcNow;
        return new AiGenerationDto { Generated = true, Text = me.ReviewText, Usage = store.Usage(me) };
    }
});

app.MapPost("/api/charts/explain", (HttpContext ctx, ChartExplainRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.Symbol)) return Problem("symbol is required.");
    if (body.Indicators is not { Count: > 0 }) return Problem("No indicator readings to explain.");
    var me = Me(ctx);
    lock (me.Gate)
    {
        var generated = store.TrySpend(me);
        var usage = store.Usage(me);
        var hours = Math.Max(1, (int)Math.Ceiling(usage.ResetInSeconds / 3600.0));
        return Results.Ok(new ChartExplainResult
        {
            Generated = generated, AiConfigured = true, Limit = usage.Limit, Remaining = usage.Remaining,
            Text = generated ? Analytics.Explain(body)
                : $"You've used all {usage.Limit} of today's AI actions. They reset in about {hours} hour{(hours == 1 ? "" : "s")}.",
        });
    }
});

// ------------------------------------------------------------------ journal

app.MapGet("/api/journal", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.Journal.OrderByDescending(j => j.CreatedUtc).ToList();
});

app.MapPost("/api/journal/{id:guid}/reflect", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (me.Journal.FirstOrDefault(j => j.Id == id) is not { } entry) return Results.NotFound();
        // JournalDto has no "generated" flag, so past the quota this route answers 429.
        if (!store.TrySpend(me)) return Problem("Today's AI actions are used up.", StatusCodes.Status429TooManyRequests);
        entry.AiReflection = Analytics.Reflect(entry, market.QuoteOf(entry.Symbol));
        entry.AiReflectionUtc = DateTime.UtcNow;
        return Results.Ok(entry);
    }
});

// ------------------------------------------------------------------ watchlists

List<WatchlistDto> Priced(IEnumerable<WatchlistDto> lists) => lists.Select(w => new WatchlistDto
{
    Id = w.Id, Name = w.Name,
    Items = w.Items.Select(i => market.QuoteOf(i.Symbol) is { } q
        ? new WatchlistItemDto { Id = i.Id, Symbol = i.Symbol, Notes = i.Notes, LastPrice = q.Security.LastPrice, DayChangePct = Math.Round(q.Security.DayChangePct, 6) }
        : new WatchlistItemDto { Id = i.Id, Symbol = i.Symbol, Notes = i.Notes }).ToList(),
}).ToList();

app.MapGet("/api/watchlists", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me.Gate) return Priced(me.Watchlists);
});

app.MapPost("/api/watchlists", (HttpContext ctx, CreateWatchlistRequest body) =>
{
    if (Clean(body.Name) is not { } name) return Problem("A name is required.");
    var me = Me(ctx);
    var list = new WatchlistDto { Id = Guid.NewGuid(), Name = name };
    lock (me.Gate) me.Watchlists.Add(list);
    return Results.Created($"/api/watchlists/{list.Id}", Priced([list])[0]);
});

app.MapDelete("/api/watchlists/{id:guid}", (HttpContext ctx, Guid id) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.Watchlists.RemoveAll(w => w.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
});

app.MapPost("/api/watchlists/{id:guid}/items", (HttpContext ctx, Guid id, AddWatchlistItemRequest body) =>
{
    if (Clean(body.Symbol)?.ToUpperInvariant() is not { } symbol) return Problem("Symbol is required.");
    if (market.Find(symbol) is null) return Problem($"{symbol} is not a covered symbol.");
    var me = Me(ctx);
    lock (me.Gate)
    {
        if (me.Watchlists.FirstOrDefault(w => w.Id == id) is not { } list) return Results.NotFound();
        if (list.Items.Any(i => i.Symbol == symbol)) return Problem($"{symbol} is already on this list.", StatusCodes.Status409Conflict);
        var item = new WatchlistItemDto { Id = Guid.NewGuid(), Symbol = symbol, Notes = Clean(body.Notes) };
        list.Items.Add(item);
        return Results.Created($"/api/watchlists/items/{item.Id}", Priced([list])[0].Items[^1]);
    }
});

app.MapDelete("/api/watchlists/items/{itemId:guid}", (HttpContext ctx, Guid itemId) =>
{
    var me = Me(ctx);
    lock (me.Gate) return me.Watchlists.Sum(w => w.Items.RemoveAll(i => i.Id == itemId)) > 0 ? Results.NoContent() : Results.NotFound();
});

app.Run();

/// <summary>The /login body.</summary>
internal sealed record LoginRequest(string? Email, string? Password);

/// <summary>Public so the tests can name this program's assembly and start it in-process.</summary>
public partial class Program;
