using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>API-backed implementation of <see cref="IRankingService"/>: calls the server's
/// <c>/api/rankings</c>. Falls back to an empty result if the server returns none.</summary>
public sealed class RankingsApiClient(HttpClient http) : IRankingService
{
    private readonly HttpClient _http = http;

    /// <summary>Universe filters: key is what the server filters on (all|stock|etf); label is what we show.</summary>
    public IReadOnlyList<(string Key, string Label)> Universes { get; } = new List<(string, string)>
    {
        ("all",   "All covered securities"),
        ("stock", "U.S. equities"),
        ("etf",   "ETFs & funds"),
    };

    /// <inheritdoc />
    public async Task<RankingResult> GetRankingsAsync(string? universeKey = null, CancellationToken ct = default)
    {
        // Null or blank selects "all"; other keys are trimmed and lower-cased, e.g. " ETF "
        // becomes "etf".
        var u = string.IsNullOrWhiteSpace(universeKey) ? "all" : universeKey.Trim().ToLowerInvariant();
        // No try/catch here: a failed request or bad JSON throws to the caller; only a JSON null
        // body falls back.
        return await _http.GetFromJsonAsync<RankingResult>($"/api/rankings?universe={Uri.EscapeDataString(u)}", ct)
               ?? new RankingResult();
    }
}
