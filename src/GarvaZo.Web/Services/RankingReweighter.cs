using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Recomputes an already-ranked result under edited factor weights WITHOUT re-running the
/// pipeline: a security stamped with raw per-factor scores can be re-weighted, sorted
/// and re-ranked on the page the instant a picker changes. Weights are normalised to sum 1,
/// so a factor weighted 0 is a genuine zero (it contributes nothing); only when every weight
/// is 0 does each factor fall back to an equal share. Every other property (Security, raw
/// Score, IsNeutral, Detail) is carried through unchanged, because re-weighting only changes the mix.
/// </summary>
public static class RankingReweighter
{
    /// <summary>Reweight <paramref name="baseResult"/> under <paramref name="weightCsv"/> (the URL form).</summary>
    public static RankingResult Reweight(RankingResult baseResult, string weightCsv) =>
        Reweight(baseResult, RankingWeights.Parse(weightCsv));

    /// <summary>
    /// Reweight <paramref name="baseResult"/> under explicit factor weights, returning a new
    /// ranked <see cref="RankingResult"/>. Pure: no randomness, with ties broken by symbol
    /// (ordinal), so the same weights always reproduce the same order.
    /// </summary>
    public static RankingResult Reweight(RankingResult baseResult, IReadOnlyDictionary<RankingFactor, double> weights)
    {
        ArgumentNullException.ThrowIfNull(baseResult);
        ArgumentNullException.ThrowIfNull(weights);

        // Only positive weights count toward the total, so a missing, zero or negative weight is a
        // genuine zero. Example: Value 30, Income 30, all others 0 gives a total of 60, and each
        // of the two gets 0.5.
        double total = Enum.GetValues<RankingFactor>().Sum(f => weights.TryGetValue(f, out double w) && w > 0 ? w : 0);

        var scored = new List<RankedSecurity>(baseResult.Securities.Count);
        foreach (var s in baseResult.Securities)
        {
            // New FactorScore objects are built for every factor, so the base result's factors are
            // never mutated and it can be reweighted again later.
            var factors = s.Factors.Select(f => new FactorScore
            {
                Factor = f.Factor,
                Score = f.Score,
                Weight = total > 0
                    ? (weights.TryGetValue(f.Factor, out double w) && w > 0 ? w : 0) / total
                    : 1d / s.Factors.Count,
                IsNeutral = f.IsNeutral,
                Detail = f.Detail,
            }).ToList();

            double composite = factors.Sum(f => f.Weight * f.Score);
            scored.Add(new RankedSecurity { Security = s.Security, Composite = composite, Factors = factors });
        }

        // The ordinal symbol tie-break makes equal composites sort the same way on every run and
        // in every culture.
        var ranked = scored.OrderByDescending(r => r.Composite).ThenBy(r => r.Security.Symbol, StringComparer.Ordinal).ToList();
        for (int i = 0; i < ranked.Count; i++)
        {
            // Ranks are 1-based and dense by position, so tied composites still get distinct
            // ranks.
            ranked[i].Rank = i + 1;
        }

        return new RankingResult
        {
            GeneratedUtc = baseResult.GeneratedUtc,
            UniverseLabel = baseResult.UniverseLabel,
            ModelVersion = baseResult.ModelVersion,
            UnpricedCount = baseResult.UnpricedCount,
            Securities = ranked,
        };
    }
}
