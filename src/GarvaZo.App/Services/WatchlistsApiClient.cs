using System.Net.Http.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed access to the user's watch lists via /api/watchlists. All calls fail soft
/// (empty list / null / false) if not signed in or the request fails.
/// </summary>
public sealed class WatchlistsApiClient(HttpClient http)
{
    /// <summary>
    /// Relative routes; the HttpClient needs a BaseAddress.
    /// </summary>
    private readonly HttpClient _http = http;

    /// <summary>All your lists with their securities (empty if not signed in or offline).</summary>
    public async Task<List<WatchlistDto>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/watchlists", ct);
            // A non-success status and a JSON null body both yield an empty list, never null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<List<WatchlistDto>>(ct) ?? [] : [];
        }
        catch { return []; }
    }

    /// <summary>Create a watch list. Returns it, or null on failure.</summary>
    public async Task<WatchlistDto?> CreateAsync(CreateWatchlistRequest request, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/watchlists", request, ct);
            // A success with a JSON null body also returns null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<WatchlistDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>Delete a watch list. True on success.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Cancellation is swallowed like any other failure and returns false.
        try { return (await _http.DeleteAsync($"/api/watchlists/{id}", ct)).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>Watch a symbol in a list. True on success.</summary>
    public async Task<bool> AddItemAsync(Guid listId, AddWatchlistItemRequest request, CancellationToken ct = default)
    {
        try
        {
            // Items are added under their list's route but removed by item id on a route of their
            // own.
            var resp = await _http.PostAsJsonAsync($"/api/watchlists/{listId}/items", request, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Stop watching (delete a watch-list item). True on success.</summary>
    public async Task<bool> RemoveItemAsync(Guid itemId, CancellationToken ct = default)
    {
        // The item id alone identifies the item; no list id is needed.
        try { return (await _http.DeleteAsync($"/api/watchlists/items/{itemId}", ct)).IsSuccessStatusCode; }
        catch { return false; }
    }
}
