namespace GarvaZo.Web.Models;

/// <summary>Grouping of fundamental metrics.</summary>
public enum FundamentalCategory
{
    Valuation,
    Profitability,
    Growth,
    Health,
    Income,
    Scale
}

/// <summary>The closed catalog of fundamental metrics.</summary>
public enum FundamentalMetric
{
    /// <summary>
    /// Closed set: screen Metric strings must match these names.
    /// </summary>
    TrailingPe,
    ForwardPe,
    PriceToBook,
    PriceToSales,
    EvToEbitda,
    GrossMargin,
    OperatingMargin,
    NetMargin,
    ReturnOnEquity,
    ReturnOnAssets,
    RevenueGrowth,
    EarningsGrowth,
    DebtToEquity,
    CurrentRatio,
    QuickRatio,
    DividendYield,
    PayoutRatio,
    MarketCap,
    EnterpriseValue
}

/// <summary>How a fundamental metric's value is expressed.</summary>
public enum FundamentalUnit
{
    /// <summary>
    /// The Fraction unit follows DayChangePct, where 0.05 means 5%.
    /// </summary>
    Multiple,
    Fraction,
    Currency
}

/// <summary>Reporting period of financial statements.</summary>
public enum StatementFrequency
{
    Annual,
    Quarterly
}

/// <summary>One security's fundamentals: the snapshot, its statements and where they came from.</summary>
public class SecurityFundamentals
{
    public string Symbol { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Sector { get; set; }
    public FundamentalsSnapshot Snapshot { get; set; } = new();
    public FinancialStatements Statements { get; set; } = new();
    public string SourceAttribution { get; set; } = string.Empty;
}
