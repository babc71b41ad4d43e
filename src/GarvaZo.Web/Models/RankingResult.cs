namespace GarvaZo.Web.Models;

/// <summary>The 0–100 score for one factor plus a human-readable explanation of how it was reached.</summary>
public sealed class FactorScore
{
    public RankingFactor Factor { get; init; }
    public double Score { get; init; }

    /// <summary>Plain-English detail, e.g. "Trailing P/E 14.0 — cheaper than typical, favorable".</summary>
    public string Detail { get; init; } = "";

    /// <summary>Weight applied to this factor inside the composite.</summary>
    public double Weight { get; init; }

    /// <summary>True when the underlying field was missing and <see cref="RankingModel.NeutralScore"/> was used.</summary>
    public bool IsNeutral { get; init; }
}

/// <summary>One row in the ranked list: the security, its position, its weighted factor scores, and an explanation.</summary>
public sealed class RankedSecurity
{
    /// <summary>
    /// Settable, unlike the other members, so rank can be assigned after sorting.
    /// </summary>
    public int Rank { get; set; }
    public Security Security { get; init; } = null!;
    public double Composite { get; init; }
    /// <summary>
    /// Holds one entry per factor, each carrying its own weight, so the composite can be explained
    /// row by row.
    /// </summary>
    public List<FactorScore> Factors { get; init; } = new List<FactorScore>();
    /// <summary>Intuitive letter grade for the composite.</summary>
    public string Grade => RankingModel.LetterGrade(Composite);
    /// <summary>
    /// A missing factor reads as neutral (<see cref="RankingModel.NeutralScore"/>).
    /// </summary>
    public double FactorScoreFor(RankingFactor f) => Factors.FirstOrDefault(x => x.Factor == f)?.Score ?? RankingModel.NeutralScore;
}

/// <summary>Result of a ranking run, including the model version that produced it.</summary>
public sealed class RankingResult
{
    public List<RankedSecurity> Securities { get; init; } = new List<RankedSecurity>();
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    public string UniverseLabel { get; init; } = "All securities";
    /// <summary>Model version that produced this run.</summary>
    public string ModelVersion { get; init; } = RankingModel.Version;
    public int Count => Securities.Count;
    /// <summary>
    /// Securities left out for lack of a price; they are not counted in Count.
    /// </summary>
    public int UnpricedCount { get; init; }
}
