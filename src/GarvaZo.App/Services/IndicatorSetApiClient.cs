/*
 * Wraps the server's per-user indicator-set endpoints behind the shared client interface and turns
 * every HTTP outcome into a soft result. Reads and creates give an empty list or null, and writes
 * give false, whenever the server answers with a non-success status or the call throws. Callers
 * therefore cannot tell an offline server from an empty account. Create and update send the same
 * request shape, while set-default and delete address a set by id alone.
 */
using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed implementation of the shared <see cref="IIndicatorSetClient"/>. Sets persist per
/// user on the server. All network calls fail soft.
/// </summary>
public sealed class IndicatorSetApiClient(HttpClient http) : IIndicatorSetClient
{
    private readonly HttpClient _http = http;

    /// <inheritdoc />
    public Task<bool> CanManageAsync(CancellationToken ct = default) => Task.FromResult(true);

    /// <inheritdoc />
    public async Task<IReadOnlyList<IndicatorSetDto>> GetSetsAsync(CancellationToken ct = default)
    {
        // A JSON null body also becomes an empty array, so callers never receive null.
        try { return await _http.GetFromJsonAsync<IndicatorSetDto[]>("/api/me/indicator-sets", ct)
                   ?? Array.Empty<IndicatorSetDto>(); }
        catch { return Array.Empty<IndicatorSetDto>(); }
    }

    /// <inheritdoc />
    public async Task<IndicatorSetDto?> CreateAsync(string name, string? description,
        IReadOnlyList<IndicatorSetItemDto> items, CancellationToken ct = default)
    {
        try
        {
            // A null items argument is sent as an empty list rather than null.
            var resp = await _http.PostAsJsonAsync("/api/me/indicator-sets",
                new SaveIndicatorSetRequest { Name = name, Description = description, Items = items?.ToList() ?? [] }, ct);
            // A success status whose body deserializes to null still yields null, the same as a
            // failure.
            return resp.IsSuccessStatusCode
                ? await resp.Content.ReadFromJsonAsync<IndicatorSetDto>(ct)
                : null;
        }
        catch { return null; }
    }

    /// <inheritdoc />
    public async Task<bool> UpdateAsync(Guid id, string name, string? description,
        IReadOnlyList<IndicatorSetItemDto> items, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PutAsJsonAsync($"/api/me/indicator-sets/{id}",
                new SaveIndicatorSetRequest { Name = name, Description = description, Items = items?.ToList() ?? [] }, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <inheritdoc />
    public async Task<bool> SetDefaultAsync(Guid id, CancellationToken ct = default)
    {
        // Marks the default with a body-less PUT and reads only the status code.
        try { return (await _http.PutAsync($"/api/me/indicator-sets/{id}/default", null, ct)).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        try { return (await _http.DeleteAsync($"/api/me/indicator-sets/{id}", ct)).IsSuccessStatusCode; }
        catch { return false; }
    }
}
