namespace GarvaZo.Web.Models;

/// <summary>The factors the ranking model scores.</summary>
public enum RankingFactor
{
    Value,
    Income,
    Momentum,
    Quality,
    Stability,
    Profitability,
    FinancialHealth,
    Growth
}

/// <summary>
/// A named, weighted ranking factor plus the field it reads and how it scores.
/// </summary>
public sealed record FactorDefinition(
    RankingFactor Factor, string Name, double Weight, string Measures, string ScoresHigher, string InputField);

/// <summary>
/// The published scoring model: eight investor-understandable factors, each expressed as a
/// 0–100 sub-score, combined as a fixed weighted composite. The weights here are the single
/// source of truth, so the ranking code and the user-facing methodology cannot drift apart.
/// </summary>
public static class RankingModel
{
    /// <summary>Bump when the factor set, weights, or scoring changes, so historical rankings are comparable.</summary>
    public const string Version = "2.0";

    /// <summary>Neutral score applied to any factor that could not be computed for a security.</summary>
    public const double NeutralScore = 50;

    /// <summary>
    /// Throws if a factor has no entry in Factors, so every enum member must appear there exactly
    /// once.
    /// </summary>
    public static double WeightOf(RankingFactor f) => Factors.First(x => x.Factor == f).Weight;

    /// <summary>Maps a 0–100 composite onto an intuitive letter grade.</summary>
    public static string LetterGrade(double composite) => composite switch
    {
        >= 85 => "A+",
        >= 75 => "A",
        >= 67 => "B+",
        >= 58 => "B",
        >= 48 => "C+",
        >= 38 => "C",
        _ => "D",
    };

    /// <summary>
    /// The weights sum to 1.00 (0.18+0.12+0.12+0.08+0.10+0.15+0.13+0.12), so eight 0–100 sub-scores
    /// give a 0–100 composite. Change Version whenever a weight changes.
    /// </summary>
    public static readonly IReadOnlyList<FactorDefinition> Factors = new List<FactorDefinition>
    {
        new(RankingFactor.Value,           "Value",           0.18, "Valuation relative to earnings (cheaper is scored higher).", "Lower P/E ratio",              "Trailing P/E"),
        new(RankingFactor.Income,          "Income",          0.12, "Cash yield returned to holders.",                            "Higher dividend yield",           "Dividend yield"),
        new(RankingFactor.Momentum,        "Momentum",        0.12, "Recent price trend over the latest session.",                "Higher recent return",            "Last vs. previous close"),
        new(RankingFactor.Quality,         "Quality / Scale", 0.08, "Size and establishment as a durability proxy.",              "Larger market capitalization",    "Market capitalization"),
        new(RankingFactor.Stability,       "Stability",       0.10, "Short-term price steadiness (lower volatility scored higher).", "Smaller absolute price swing", "Absolute session move"),
        new(RankingFactor.Profitability,   "Profitability",   0.15, "Return generated on shareholder capital.",                  "Higher return on equity",         "Return on equity"),
        new(RankingFactor.FinancialHealth, "Financial Health", 0.13, "Balance-sheet leverage (less debt scored higher).",            "Lower debt-to-equity",            "Debt-to-equity"),
        new(RankingFactor.Growth,          "Growth",          0.12, "Recent revenue growth.",                                     "Higher revenue growth",           "Revenue growth"),
    };
}
