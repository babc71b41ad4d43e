namespace GarvaZo.Web.Models;

/// <summary>Data cadence of the returned bars. Only daily bars are served.</summary>
public enum BarInterval
{
    Daily
}

/// <summary>
/// Rendering style for the price series; <see cref="Line"/> is the default.
/// </summary>
public enum ChartType
{
    Line,
    OhlcBar,
    Candle
}

/// <summary>A single field of a price bar.</summary>
public enum PriceField
{
    Open,
    High,
    Low,
    Close,
    Volume
}

/// <summary>One trading session with full OHLC plus volume.</summary>
public sealed class PriceBar
{
    /// <summary>
    /// Daily bars are keyed by date in UTC, so the time-of-day part carries no meaning.
    /// </summary>
    public DateTime DateUtc { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    /// <summary>
    /// Volume is whole shares and is kept outside the decimal price fields.
    /// </summary>
    public long Volume { get; set; }
}

/// <summary>
/// A normalized, provider-neutral price history, so the chart never knows where the bars came from.
/// </summary>
public sealed class PriceHistory
{
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The range that was asked for; Count may differ from ApproxTradingDays for it.
    /// </summary>
    public ChartRange Range { get; set; } = ChartRange.OneYear;
    public BarInterval Interval { get; set; } = BarInterval.Daily;
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Expected in date order for charting; this type itself does not sort or dedupe.
    /// </summary>
    public List<PriceBar> Bars { get; set; } = new();

    /// <summary>Number of bars returned.</summary>
    public int Count => Bars.Count;
}
