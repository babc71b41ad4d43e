using System.ComponentModel.DataAnnotations;

namespace GarvaZo.Web.Models;

/// <summary>Broad asset category.</summary>
public enum AssetType
{
    Stock,
    Etf,
    MutualFund,
    Bond,
    Cash,
    Crypto,
    Other
}

/// <summary>
/// A tradable instrument with its latest quote and headline fundamentals.
/// </summary>
public class Security
{
    [Key, MaxLength(TransactionInputValidator.MaxSymbolLength)]
    public string Symbol { get; set; } = string.Empty;

    [MaxLength(160)]
    public string Name { get; set; } = string.Empty;

    public AssetType AssetType { get; set; }

    [MaxLength(80)]
    public string? Sector { get; set; }

    /// <summary>
    /// A zero PreviousClose gives a DayChangePct of 0 rather than a division error.
    /// </summary>
    public decimal LastPrice { get; set; }
    public decimal PreviousClose { get; set; }

    /// <summary>
    /// Nullable fundamentals: a missing value gets the neutral score in ranking, not zero.
    /// </summary>
    public decimal? PeRatio { get; set; }
    public decimal? MarketCap { get; set; }
    public decimal? DividendYield { get; set; }

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Change since the previous close.</summary>
    public decimal DayChange => LastPrice - PreviousClose;

    /// <summary>Percentage change since the previous close, as a fraction (0.0123 = +1.23%).</summary>
    public decimal DayChangePct => PreviousClose == 0 ? 0 : (LastPrice - PreviousClose) / PreviousClose;
}
