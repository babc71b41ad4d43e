// Stands in for the website's back-end services: its sign-in service (accounts from appsettings.json,
// random opaque bearer tokens kept in memory), its per-user database (portfolios, journal,
// watchlists, indicator sets, prefs, stored AI texts — all in memory), its billing service (answers
// unpaid: PlanState.Free) and its daily AI usage meter (limit from PlanEntitlement.Limit).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GarvaZo.Web;
using GarvaZo.Web.Models;

namespace GarvaZo.Api;

public sealed class StandInSettings
{
    public List<AccountSetting> Accounts { get; set; } = [];
    public int TokenLifetimeSeconds { get; set; } = 3600;
    public AiSettings Ai { get; set; } = new();
}

public sealed class AccountSetting
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Confirmed { get; set; }
}

public sealed class AiSettings
{
    public int FreeDailyLimit { get; set; } = 5;
    public int InvestorDailyLimit { get; set; } = 50;
    public int InvestorGraceDays { get; set; } = 3;
}

/// <summary>The /login answer.</summary>
public sealed record TokenResponse(string TokenType, string AccessToken, int ExpiresIn, string RefreshToken);

public sealed class Portfolio
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public List<TransactionDto> Transactions { get; } = [];

    public PortfolioListItemDto ToListItem() => new() { Id = Id, Name = Name, Description = Description, CreatedUtc = CreatedUtc };
}

/// <summary>One account's data. Handlers hold <see cref="Gate"/> while they read or change it.</summary>
public sealed class UserState(string email)
{
    public string Email { get; } = email;
    public Lock Gate { get; } = new();
    public List<Portfolio> Portfolios { get; } = [];
    public List<JournalDto> Journal { get; } = [];
    public List<WatchlistDto> Watchlists { get; } = [];
    public List<IndicatorSetDto> IndicatorSets { get; } = [];
    public RankingPrefsDto Prefs { get; set; } = new();
    public string? BriefingText { get; set; }
    public DateTime? BriefingUtc { get; set; }
    public string? ReviewText { get; set; }
    public DateTime? ReviewUtc { get; set; }
    public DateTime AiDay { get; set; }
    public int AiUsed { get; set; }

    public IEnumerable<TransactionDto> AllTransactions => Portfolios.SelectMany(p => p.Transactions);

    public Portfolio? FindPortfolio(Guid id) => Portfolios.FirstOrDefault(p => p.Id == id);
}

public sealed class Store(StandInSettings settings)
{
    private readonly ConcurrentDictionary<string, (string Email, DateTime ExpiresUtc)> _tokens = new();
    private readonly ConcurrentDictionary<string, UserState> _users = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A token pair for a confirmed account whose password matches; null otherwise.</summary>
    public TokenResponse? Login(string? email, string? password)
    {
        var account = settings.Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account is null || !account.Confirmed || account.Password != password) return null;
        var token = NewToken();
        _tokens[token] = (account.Email, DateTime.UtcNow.AddSeconds(settings.TokenLifetimeSeconds));
        // No refresh route is served (API.md lists none), so the refresh token is only handed out.
        return new TokenResponse("Bearer", token, settings.TokenLifetimeSeconds, NewToken());
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The caller's account from a valid, unexpired bearer token; null when signed out.</summary>
    public UserState? UserFor(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header["Bearer ".Length..].Trim();
        if (!_tokens.TryGetValue(token, out var t)) return null;
        if (t.ExpiresUtc <= DateTime.UtcNow) { _tokens.TryRemove(token, out _); return null; }
        return _users.GetOrAdd(t.Email, e => new UserState(e));
    }

    /// <summary>The billing stand-in: no payments are taken here, so every account is unpaid.</summary>
    public static PlanState PlanOf(UserState user) => PlanState.Free;

    /// <summary>Today's AI usage (caller holds user.Gate). The day rolls over at UTC midnight.</summary>
    public AiUsageDto Usage(UserState user)
    {
        var now = DateTime.UtcNow;
        if (user.AiDay != now.Date) { user.AiDay = now.Date; user.AiUsed = 0; }
        var plan = PlanOf(user);
        var limit = PlanEntitlement.Limit(plan.Tier, plan.Acquisition, plan.Status, plan.CurrentPeriodEndUtc, now,
            settings.Ai.FreeDailyLimit, settings.Ai.InvestorDailyLimit, TimeSpan.FromDays(settings.Ai.InvestorGraceDays));
        return new AiUsageDto
        {
            Used = user.AiUsed, Limit = limit, Remaining = Math.Max(0, limit - user.AiUsed),
            ResetInSeconds = (int)Math.Ceiling((now.Date.AddDays(1) - now).TotalSeconds),
        };
    }

    /// <summary>Counts one AI generation if quota remains (caller holds user.Gate).</summary>
    public bool TrySpend(UserState user)
    {
        if (Usage(user).Remaining <= 0) return false;
        user.AiUsed++;
        return true;
    }
}
