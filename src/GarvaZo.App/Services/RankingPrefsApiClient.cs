using System.Net.Http.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Services;

/// <summary>API-backed persistence for the user's synced universe + signal preferences (desktop/MAUI).</summary>
public sealed class RankingPrefsApiClient(HttpClient http)
{
    private readonly HttpClient _http = http;

    /// <summary>The signed-in user's saved prefs, or null if unsigned/none/offline.</summary>
    public async Task<RankingPrefsDto?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/me/ranking-prefs", ct);
            // Any non-success status, error or cancellation gives null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<RankingPrefsDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>Persist the user's prefs (no-op if unsigned or offline).</summary>
    public async Task SaveAsync(RankingPrefsDto prefs, CancellationToken ct = default)
    {
        // The response status is not checked, so a rejected save is as silent as an offline one.
        try { await _http.PutAsJsonAsync("/api/me/ranking-prefs", prefs, ct); }
        catch { }
    }
}
