using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Requests a plain-language explanation of a chart.
/// </summary>
public interface IChartCommentaryClient
{
    /// <summary>
    /// When false, callers should not expect AI-generated commentary.
    /// </summary>
    bool IsAiConfigured { get; }

    Task<ChartExplainResult> ExplainAsync(ChartExplainRequest request, CancellationToken ct = default);
}
