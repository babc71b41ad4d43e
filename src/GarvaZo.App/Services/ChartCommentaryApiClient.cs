using System.Net.Http.Json;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.App.Services;

/// <summary>
/// API-backed implementation of the shared <see cref="IChartCommentaryClient"/>: the server's
/// <c>/api/charts/explain</c> writes the synthesis. Fails soft with a short, non-generated note.
/// </summary>
public sealed class ChartCommentaryApiClient(HttpClient http) : IChartCommentaryClient
{
    private readonly HttpClient _http = http;

    /// <summary>
    /// The AI is configured on the server, not here, so the button is offered; each result
    /// reports whether the server had it (<see cref="ChartExplainResult.AiConfigured"/>).
    /// </summary>
    public bool IsAiConfigured => true;

    /// <inheritdoc />
    public async Task<ChartExplainResult> ExplainAsync(ChartExplainRequest request, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/charts/explain", request, ct);
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadFromJsonAsync<ChartExplainResult>(ct) ?? Unavailable();
            // The route needs a signed-in user.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new ChartExplainResult { Text = "Sign in to synthesize indicators with GarvaZo AI." };
        }
        catch { }
        return Unavailable();
    }

    private static ChartExplainResult Unavailable() =>
        new() { Text = "GarvaZo AI is temporarily unavailable. Please try again in a moment." };
}
