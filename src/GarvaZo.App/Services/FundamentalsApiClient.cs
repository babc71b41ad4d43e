using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed implementation of the shared <see cref="IFundamentalsClient"/>: calls the server's
/// <c>/api/fundamentals/{symbol}</c>. Fails soft with null for an unknown symbol or a failed request.
/// </summary>
public sealed class FundamentalsApiClient(HttpClient http) : IFundamentalsClient
{
    private readonly HttpClient _http = http;

    /// <inheritdoc />
    public async Task<SecurityFundamentals?> GetFundamentalsAsync(string symbol, CancellationToken ct = default)
    {
        try
        {
            // 404 (unknown symbol) and any other non-success status give null, like a failure.
            var resp = await _http.GetAsync($"/api/fundamentals/{Uri.EscapeDataString(symbol)}", ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<SecurityFundamentals>(ct) : null;
        }
        catch { return null; }
    }
}
