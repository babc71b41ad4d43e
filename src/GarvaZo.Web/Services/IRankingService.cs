using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Ranks securities by the published scoring model.
/// </summary>
public interface IRankingService
{
    /// <summary>
    /// The keys are the values accepted by GetRankingsAsync; Label is for display.
    /// </summary>
    IReadOnlyList<(string Key, string Label)> Universes { get; }

    /// <summary>
    /// Computes the ranking on demand for the given universe.
    /// </summary>
    Task<RankingResult> GetRankingsAsync(string? universeKey = null, CancellationToken ct = default);
}
