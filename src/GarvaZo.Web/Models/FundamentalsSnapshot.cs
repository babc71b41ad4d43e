using System;

namespace GarvaZo.Web.Models;

/// <summary>
/// A bag of company-fundamentals fields. Every field is nullable so partial
/// snapshots (e.g. fields only available for some issuers) round-trip cleanly.
/// </summary>
public sealed record FundamentalsSnapshot
{
    /// <summary>Trailing twelve-month price to earnings ratio.</summary>
    public decimal? TrailingPe { get; init; }

    /// <summary>Forward twelve-month price to earnings ratio.</summary>
    public decimal? ForwardPe { get; init; }

    /// <summary>Price-to-book ratio.</summary>
    public decimal? PriceToBook { get; init; }

    /// <summary>Price-to-sales ratio (revenue multiple).</summary>
    public decimal? PriceToSales { get; init; }

    /// <summary>Enterprise value divided by EBITDA.</summary>
    public decimal? EvToEbitda { get; init; }

    /// <summary>Gross profit as a fraction of revenue, expressed as 0.0 - 1.0.</summary>
    public decimal? GrossMargin { get; init; }

    /// <summary>Operating income as a fraction of revenue, expressed as 0.0 - 1.0.</summary>
    public decimal? OperatingMargin { get; init; }

    /// <summary>Net income as a fraction of revenue, expressed as 0.0 - 1.0.</summary>
    public decimal? NetMargin { get; init; }

    /// <summary>Return on equity.</summary>
    public decimal? ReturnOnEquity { get; init; }

    /// <summary>Return on assets.</summary>
    public decimal? ReturnOnAssets { get; init; }

    /// <summary>Year-over-year revenue growth as a fraction (0.10 = +10%).</summary>
    public decimal? RevenueGrowth { get; init; }

    /// <summary>Year-over-year EPS growth as a fraction.</summary>
    public decimal? EarningsGrowth { get; init; }

    /// <summary>Debt divided by shareholders' equity (leverage indicator).</summary>
    public decimal? DebtToEquity { get; init; }

    /// <summary>Current assets divided by current liabilities.</summary>
    public decimal? CurrentRatio { get; init; }

    /// <summary>Quick assets divided by current liabilities.</summary>
    public decimal? QuickRatio { get; init; }

    /// <summary>Annualised dividend per share divided by price, as a fraction.</summary>
    public decimal? DividendYield { get; init; }

    /// <summary>Percentage of earnings paid out as dividends (0.0 - 1.0).</summary>
    public decimal? PayoutRatio { get; init; }

    /// <summary>Market capitalisation in the symbol's listing currency.</summary>
    public decimal? MarketCap { get; init; }

    /// <summary>Enterprise value in the symbol's listing currency.</summary>
    public decimal? EnterpriseValue { get; init; }

    /// <summary>UTC timestamp the snapshot refers to.</summary>
    public DateTime? AsOfUtc { get; init; }
}
