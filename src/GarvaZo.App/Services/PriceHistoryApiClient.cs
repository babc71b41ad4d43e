using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed implementation of the shared <see cref="IPriceHistoryService"/>: it calls the
/// server's <c>/api/history</c> endpoint. Fails soft with an empty series if calls fail.
/// </summary>
public sealed class PriceHistoryApiClient(HttpClient http) : IPriceHistoryService
{
    private readonly HttpClient _http = http;

    /// <inheritdoc />
    public async Task<PriceHistory> GetHistoryAsync(string symbol, ChartRange range,
        BarInterval interval = BarInterval.Daily, CancellationToken ct = default)
    {
        // Null becomes empty and the key is normalised before it is used or returned, e.g. " msft
        // " becomes "MSFT".
        var key = (symbol ?? string.Empty).Trim().ToUpperInvariant();
        var empty = new PriceHistory { Symbol = key, Range = range, Interval = interval };
        // A blank symbol returns the empty series without a request.
        if (key.Length == 0) return empty;
        try
        {
            // The key is escaped because it goes into the query string.
            var url = $"/api/history?symbol={Uri.EscapeDataString(key)}&range={ChartRangeInfo.ToYahooRange(range)}";
            return await _http.GetFromJsonAsync<PriceHistory>(url, ct) ?? empty;
        }
        catch { return empty; }
    }
}
