using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed implementation of the shared <see cref="ISymbolSearchClient"/>: calls the server's
/// <c>/api/symbols/search</c> endpoint. Fails soft to an empty result if the query is shorter than
/// two characters or the request fails.
/// </summary>
public sealed class SymbolSearchApiClient(HttpClient http) : ISymbolSearchClient
{
    private readonly HttpClient _http = http;

    /// <inheritdoc />
    public async Task<IReadOnlyList<SymbolMatch>> SearchAsync(string query, CancellationToken ct = default)
    {
        query = (query ?? string.Empty).Trim();
        // Checked after trimming, so " a " sends nothing to the server and returns empty.
        if (query.Length < 2) return Array.Empty<SymbolMatch>();
        try
        {
            var url = $"/api/symbols/search?q={Uri.EscapeDataString(query)}";
            return await _http.GetFromJsonAsync<SymbolMatch[]>(url, ct) ?? Array.Empty<SymbolMatch>();
        }
        catch
        {
            // Any failure, cancellation included, gives the same empty result as no matches.
            return Array.Empty<SymbolMatch>();
        }
    }
}
