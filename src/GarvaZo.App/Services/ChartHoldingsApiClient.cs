using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed implementation of the shared <see cref="IChartHoldingsClient"/>: the holdings across
/// the user's portfolios, from <c>/api/holdings</c>. Empty if not signed in or offline.
/// </summary>
public sealed class ChartHoldingsApiClient(HttpClient http) : IChartHoldingsClient
{
    private readonly HttpClient _http = http;

    /// <inheritdoc />
    public async Task<IReadOnlyList<HoldingDto>> GetHoldingsAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/holdings", ct);
            // A non-success status (401 when signed out) and a JSON null body both yield empty.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<HoldingDto[]>(ct) ?? [] : [];
        }
        catch { return []; }
    }
}
