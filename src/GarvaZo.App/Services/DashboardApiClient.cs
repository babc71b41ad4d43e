using System.Net.Http.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Services;

/// <summary>API-backed access to the dashboard across all of the user's portfolios.</summary>
public sealed class DashboardApiClient(HttpClient http)
{
    private readonly HttpClient _http = http;

    /// <summary>The dashboard summary, or null if not signed in or offline.</summary>
    public async Task<DashboardDto?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/dashboard", ct);
            // Any non-success status, error or cancellation gives null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<DashboardDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>The look-through fundamentals blend, or null on failure.</summary>
    public async Task<PortfolioFundamentalsDto?> GetFundamentalsAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/dashboard/fundamentals", ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<PortfolioFundamentalsDto>(ct) : null;
        }
        catch { return null; }
    }
}
