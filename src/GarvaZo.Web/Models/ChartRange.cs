namespace GarvaZo.Web.Models;

/// <summary>The lookback window. <see cref="ChartRangeInfo.ToYahooRange"/> maps each value to
/// Yahoo Finance's own range token for the <c>range</c> query parameter.</summary>
public enum ChartRange
{
    /// <summary>
    /// Declaration order is unused by the helpers below, which all switch by name, but reordering
    /// still changes each value's underlying integer.
    /// </summary>
    OneMonth,
    ThreeMonths,
    SixMonths,
    OneYear,
    FiveYears
}

/// <summary>
/// Convenience helpers tying <see cref="ChartRange"/> to the UI label and to the fetch
/// parameters. Keeps the range set a single source of truth across the chart and the toolbar.
/// </summary>
public static class ChartRangeInfo
{
    /// <summary>Yahoo Finance range token for this range.</summary>
    public static string ToYahooRange(this ChartRange range) => range switch
    {
        ChartRange.OneMonth => "1mo",
        ChartRange.ThreeMonths => "3mo",
        ChartRange.SixMonths => "6mo",
        ChartRange.OneYear => "1y",
        ChartRange.FiveYears => "5y",
        _ => "1y"
    };

    /// <summary>Short compact label shown on the toolbar (e.g. "1Y").</summary>
    public static string Label(this ChartRange range) => range switch
    {
        ChartRange.OneMonth => "1M",
        ChartRange.ThreeMonths => "3M",
        ChartRange.SixMonths => "6M",
        ChartRange.OneYear => "1Y",
        ChartRange.FiveYears => "5Y",
        _ => "1Y"
    };

    /// <summary>Rough number of trading-day bars expected for the range.</summary>
    public static int ApproxTradingDays(this ChartRange range) => range switch
    {
        ChartRange.OneMonth => 22,
        ChartRange.ThreeMonths => 65,
        ChartRange.SixMonths => 126,
        ChartRange.OneYear => 252,
        ChartRange.FiveYears => 1260,
        _ => 252
    };

    /// <summary>Parses a permissive external request/cache token; anything unknown falls back
    /// to <see cref="ChartRange.OneYear"/>.</summary>
    public static ChartRange Parse(string? raw) =>
        (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "1mo" or "1m" or "onemonth" => ChartRange.OneMonth,
        "3mo" or "3m" or "threemonths" => ChartRange.ThreeMonths,
        "6mo" or "6m" or "sixmonths" => ChartRange.SixMonths,
        "1y" or "oneyear" => ChartRange.OneYear,
        "5y" or "fiveyears" => ChartRange.FiveYears,
        _ => ChartRange.OneYear
    };
}
