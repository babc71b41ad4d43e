using System.Net.Http.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Services;

/// <summary>API-backed access to the user's reasoning journal.</summary>
public sealed class JournalApiClient(HttpClient http)
{
    private readonly HttpClient _http = http;

    /// <summary>All journal entries. Empty if not signed in or offline.</summary>
    public async Task<List<JournalDto>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/journal", ct);
            // A success whose body is JSON null still yields an empty list, so callers never get
            // null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<List<JournalDto>>(ct) ?? [] : [];
        }
        catch { return []; }
    }

    /// <summary>Ask the server to reflect on an entry; returns the result, or null on failure.</summary>
    public async Task<JournalDto?> ReflectAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            // Posts with no body. A failure or cancellation returns null rather than throwing.
            var resp = await _http.PostAsync($"/api/journal/{id}/reflect", null, ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<JournalDto>(ct) : null;
        }
        catch { return null; }
    }
}
