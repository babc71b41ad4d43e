using System.Net.Http.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Services;

/// <summary>API-backed access to the dashboard's AI panel: the briefing and the review.</summary>
public sealed class DashboardAiApiClient(HttpClient http)
{
    private readonly HttpClient _http = http;

    /// <summary>The stored texts and today's usage (never generates), or null on failure.</summary>
    public async Task<DashboardAiDto?> GetStateAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/dashboard/ai", ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<DashboardAiDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>Generate today's briefing; null on failure.</summary>
    public Task<AiGenerationDto?> GenerateBriefingAsync(CancellationToken ct = default)
        => GenerateAsync("/api/dashboard/ai/briefing", ct);

    /// <summary>Generate a review of the holdings; null on failure.</summary>
    public Task<AiGenerationDto?> GenerateReviewAsync(CancellationToken ct = default)
        => GenerateAsync("/api/dashboard/ai/review", ct);

    private async Task<AiGenerationDto?> GenerateAsync(string route, CancellationToken ct)
    {
        try
        {
            // Sent with no request body; the server composes from the user's own holdings.
            var resp = await _http.PostAsync(route, null, ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<AiGenerationDto>(ct) : null;
        }
        catch { return null; }
    }
}
