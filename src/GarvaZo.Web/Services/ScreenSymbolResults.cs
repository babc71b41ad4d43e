using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// One symbol to evaluate, together with its (already fetched) price history
/// and fundamentals snapshot.
/// </summary>
/// <param name="Symbol">Stooq symbol, e.g. <c>AAPL.US</c>.</param>
/// <param name="Name">Display name of the symbol.</param>
/// <param name="History">Price history of the symbol.</param>
/// <param name="Fundamentals">Fundamentals snapshot of the symbol.</param>
public sealed record ScreenSymbolInput(
    string Symbol,
    string Name,
    PriceHistory History,
    FundamentalsSnapshot Fundamentals);

/// <summary>Evaluation outcome of one criterion for one symbol.</summary>
/// <param name="Index">Position of the criterion.</param>
/// <param name="Outcome">Outcome of the criterion.</param>
/// <param name="LeftValue">Primary input value.</param>
/// <param name="RightValue">Comparison value.</param>
/// <param name="EventDateUtc">Date of the observed event, if any.</param>
public sealed record CriterionResult(
    int Index,
    CriterionOutcome Outcome,
    double? LeftValue,
    double? RightValue,
    DateTime? EventDateUtc);

/// <summary>Screening outcome for one symbol.</summary>
/// <param name="Symbol">Stooq symbol the result belongs to.</param>
/// <param name="Outcome">Overall status.</param>
/// <param name="Criteria">Per-criterion breakdown.</param>
public sealed record SymbolScreenResult(
    string Symbol,
    ScreenOutcome Outcome,
    IReadOnlyList<CriterionResult> Criteria);
