namespace GarvaZo.Web.Models;

/// <summary>A single tunable parameter of an indicator — default, bounds and display step.</summary>
public sealed record IndicatorParamDef(string Name, double Default, double Min, double Max, bool Integer = true);

/// <summary>
/// Catalogue metadata for one <see cref="IndicatorKind"/> — its display name, category, where it draws,
/// its parameters, and (for bounded oscillators) its fixed scale and guide levels.
/// </summary>
public sealed record IndicatorInfo(
    IndicatorKind Kind,
    string Name,
    IndicatorCategory Category,
    bool IsOverlay,
    IReadOnlyList<IndicatorParamDef> Params,
    double? FixedMin = null,
    double? FixedMax = null,
    double[]? Guides = null,
    IReadOnlyList<string>? Aliases = null)
{
    /// <summary>
    /// Null Guides and Aliases read as empty, so callers can iterate without null checks.
    /// </summary>
    public double[] GuideLevels => Guides ?? Array.Empty<double>();
    public IReadOnlyList<string> AliasList => Aliases ?? Array.Empty<string>();

    /// <summary>The default parameter vector, one value per <see cref="Params"/> entry.</summary>
    public double[] DefaultParams()
    {
        // The result has the same length and order as Params.
        var values = new double[Params.Count];
        for (var i = 0; i < Params.Count; i++) values[i] = Params[i].Default;
        return values;
    }
}

/// <summary>One computed output line of an indicator, ready to plot.</summary>
public sealed record ChartSeries(string Name, string CssClass, double[] Values, SeriesShape Shape = SeriesShape.Line);

/// <summary>
/// One vertical pane of the indicator panel: a title, the series plotted in it, and an optional fixed
/// value scale (so bounded oscillators always use their full range) plus horizontal guide levels.
/// </summary>
public sealed class IndicatorPane
{
    public string Title { get; init; } = "";
    public List<ChartSeries> Series { get; init; } = new();
    public double[] Guides { get; init; } = Array.Empty<double>();
    public double? FixedMin { get; init; }
    public double? FixedMax { get; init; }
}

/// <summary>
/// A selectable indicator instance: its kind plus its concrete parameter values and an
/// <paramref name="Instance"/> number.
/// </summary>
public sealed record IndicatorSpec(IndicatorKind Kind, double[] Params, int Instance)
{
    /// <summary>
    /// Looked up on every access, so IsOverlay, Category and Label always reflect the current
    /// catalogue entry for Kind.
    /// </summary>
    private IndicatorInfo Info => IndicatorCatalog.Get(Kind);
    public bool IsOverlay => Info.IsOverlay;
    public IndicatorCategory Category => Info.Category;

    /// <summary>The i-th parameter as an integer (periods, lags, counts), falling back to the catalogue default.</summary>
    public int IntParam(int index) =>
        index >= 0 && index < Params.Length ? (int)Math.Round(Params[index]) : (int)Math.Round(Info.Params[index].Default);

    /// <summary>The i-th parameter as a double, falling back to the catalogue default.</summary>
    public double DoubleParam(int index) =>
        index >= 0 && index < Params.Length ? Params[index] : Info.Params[index].Default;

    /// <summary>
    /// The short form of this instance — the name followed by its parameter values ("EMA 50"), or the
    /// plain name when it has no parameters.
    /// </summary>
    public string Label
    {
        get
        {
            var info = Info;
            if (Params.Length == 0) return info.Name;

            var parts = new string[Params.Length];
            for (var i = 0; i < Params.Length; i++)
            {
                // Params may hold more values than the catalogue defines; extra values have no
                // definition and are formatted as integers.
                var param = i < info.Params.Count ? info.Params[i] : null;
                // Integer parameters are rounded to whole numbers, so 13.6 shows as "14";
                // non-integer ones keep up to two decimals, so 0.015 shows as "0.02" and 2.0 as
                // "2".
                parts[i] = param is not null && !param.Integer
                    ? Params[i].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    : ((int)Math.Round(Params[i])).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // One parameter gives "EMA 50"; several give "MACD (12, 26, 9)".
            return parts.Length == 1 ? $"{info.Name} {parts[0]}" : $"{info.Name} ({string.Join(", ", parts)})";
        }
    }
}

/// <summary>
/// The closed catalogue of technical indicators: one <see cref="IndicatorInfo"/> per
/// <see cref="IndicatorKind"/>, with lookup, category listing and name/alias search.
/// </summary>
public static class IndicatorCatalog
{
    private static readonly double[] ZeroLine = [0];
    private static readonly double[] Band30To70 = [30, 50, 70];
    private static readonly double[] Band20To80 = [20, 50, 80];

    /// <summary>
    /// List order is the display order, the order of InCategory and the tie-breaker for ranked
    /// search results. Parameter slots follow the IntParam/DoubleParam reads in IndicatorOutputs.
    /// </summary>
    private static readonly IReadOnlyList<IndicatorInfo> _all = new List<IndicatorInfo>
    {
        // ---- Overlays ----
        Overlay(IndicatorKind.Sma, "SMA", [Period(20, 500)], "Simple Moving Average", "MA", "Moving Average"),
        Overlay(IndicatorKind.Ema, "EMA", [Period(20, 500)], "Exponential Moving Average"),
        Overlay(IndicatorKind.Wma, "WMA", [Period(20, 500)], "Weighted Moving Average", "LWMA"),
        Overlay(IndicatorKind.Rma, "Wilder MA", [Period(14, 500)], "RMA", "SMMA", "Smoothed Moving Average", "Wilder's Moving Average"),
        Overlay(IndicatorKind.Dema, "DEMA", [Period(20, 500)], "Double Exponential Moving Average"),
        Overlay(IndicatorKind.Tema, "TEMA", [Period(20, 500)], "Triple Exponential Moving Average"),
        Overlay(IndicatorKind.Trima, "TRIMA", [Period(20, 500)], "Triangular Moving Average"),
        Overlay(IndicatorKind.Kama, "KAMA", [Period(10, 200, "ER period"), Period(2, 50, "Fast", 1), Period(30, 200, "Slow")], "Kaufman Adaptive Moving Average"),
        Overlay(IndicatorKind.T3, "T3", [Period(5, 200), new("Volume factor", 0.7, 0, 1, false)], "Tillson T3"),
        Overlay(IndicatorKind.Vwma, "VWMA", [Period(20, 500)], "Volume-Weighted Moving Average", "Volume Weighted Moving Average"),
        Overlay(IndicatorKind.BollingerBands, "Bollinger Bands", [Period(20, 200), new("Std devs", 2, 0.1, 5, false)], "BB", "BBands", "Bollinger"),
        Overlay(IndicatorKind.Keltner, "Keltner Channels", [Period(20, 200, "EMA period"), Period(10, 200, "ATR period", 1), new("Multiplier", 2, 0.1, 10, false)], "KC", "Keltner"),
        Overlay(IndicatorKind.Donchian, "Donchian Channels", [Period(20, 200)], "DC", "Donchian", "Price Channel"),
        Overlay(IndicatorKind.MaEnvelope, "MA Envelope", [Period(20, 200), new("Percent", 2.5, 0.1, 50, false)], "Envelope", "Moving Average Envelope", "ENV"),
        Overlay(IndicatorKind.StandardErrorBands, "Standard Error Bands", [Period(21, 200, min: 3), new("Std errors", 2, 0.1, 5, false)], "SEB", "Standard Error"),
        Overlay(IndicatorKind.TypicalPrice, "Typical Price", [], "TP", "HLC3"),
        Overlay(IndicatorKind.MedianPrice, "Median Price", [], "HL2", "Midpoint"),
        Overlay(IndicatorKind.WeightedClose, "Weighted Close", [], "WC", "HLCC4"),
        Overlay(IndicatorKind.LinearRegression, "Linear Regression", [Period(14, 200)], "Lin Reg", "LinReg", "LSMA", "Least Squares"),
        Overlay(IndicatorKind.Tsf, "TSF", [Period(14, 200)], "Time Series Forecast"),
        Overlay(IndicatorKind.ParabolicSar, "Parabolic SAR", [new("Step", 0.02, 0.001, 0.2, false), new("Max step", 0.2, 0.01, 1, false)], "SAR", "PSAR", "Stop and Reverse"),

        // ---- Momentum ----
        Pane(IndicatorKind.Rsi, "RSI", IndicatorCategory.Momentum, [Period(14, 100)], 0, 100, Band30To70, "Relative Strength Index"),
        Pane(IndicatorKind.Macd, "MACD", IndicatorCategory.Momentum, [Period(12, 100, "Fast"), Period(26, 200, "Slow"), Period(9, 100, "Signal", 1)], null, null, ZeroLine, "Moving Average Convergence Divergence"),
        Pane(IndicatorKind.Stochastic, "Stochastic", IndicatorCategory.Momentum, [Period(14, 100, "%K period"), Period(1, 20, "%K smoothing", 1), Period(3, 20, "%D period", 1)], 0, 100, Band20To80, "Stoch", "Stochastic Oscillator", "%K"),
        Pane(IndicatorKind.StochRsi, "Stoch RSI", IndicatorCategory.Momentum, [Period(14, 100, "RSI period"), Period(14, 100, "Stoch period"), Period(3, 20, "%K smoothing", 1), Period(3, 20, "%D period", 1)], 0, 100, Band20To80, "StochRSI", "Stochastic RSI"),
        Pane(IndicatorKind.WilliamsR, "Williams %R", IndicatorCategory.Momentum, [Period(14, 100)], -100, 0, [-80, -50, -20], "%R", "Williams R", "WPR"),
        Pane(IndicatorKind.Cci, "CCI", IndicatorCategory.Momentum, [Period(20, 200)], null, null, [-100, 0, 100], "Commodity Channel Index"),
        Pane(IndicatorKind.Adx, "ADX", IndicatorCategory.Momentum, [Period(14, 100)], 0, 100, [20, 25], "Average Directional Index", "DMI", "Directional Movement", "+DI", "-DI"),
        Pane(IndicatorKind.Aroon, "Aroon", IndicatorCategory.Momentum, [Period(25, 200)], 0, 100, Band30To70, "Aroon Up", "Aroon Down"),
        Pane(IndicatorKind.AroonOscillator, "Aroon Oscillator", IndicatorCategory.Momentum, [Period(25, 200)], -100, 100, ZeroLine, "Aroon Osc"),
        Pane(IndicatorKind.Momentum, "Momentum", IndicatorCategory.Momentum, [Period(10, 200, min: 1)], null, null, ZeroLine, "MOM"),
        Pane(IndicatorKind.Roc, "ROC", IndicatorCategory.Momentum, [Period(12, 200, min: 1)], null, null, ZeroLine, "Rate of Change"),
        Pane(IndicatorKind.Trix, "TRIX", IndicatorCategory.Momentum, [Period(15, 100)], null, null, ZeroLine, "Triple Exponential Average"),
        Pane(IndicatorKind.Dpo, "DPO", IndicatorCategory.Momentum, [Period(20, 200)], null, null, ZeroLine, "Detrended Price Oscillator"),
        Pane(IndicatorKind.Ppo, "PPO", IndicatorCategory.Momentum, [Period(12, 100, "Fast"), Period(26, 200, "Slow"), Period(9, 100, "Signal", 1)], null, null, ZeroLine, "Percentage Price Oscillator"),
        Pane(IndicatorKind.Apo, "APO", IndicatorCategory.Momentum, [Period(12, 100, "Fast"), Period(26, 200, "Slow")], null, null, ZeroLine, "Absolute Price Oscillator"),
        Pane(IndicatorKind.UltimateOscillator, "Ultimate Oscillator", IndicatorCategory.Momentum, [Period(7, 100, "Short", 1), Period(14, 200, "Medium", 1), Period(28, 400, "Long", 1)], 0, 100, Band30To70, "UO", "ULTOSC"),
        Pane(IndicatorKind.Tsi, "TSI", IndicatorCategory.Momentum, [Period(25, 100, "Long", 1), Period(13, 100, "Short", 1), Period(7, 50, "Signal", 1)], null, null, ZeroLine, "True Strength Index"),
        Pane(IndicatorKind.Kst, "KST", IndicatorCategory.Momentum, [], null, null, ZeroLine, "Know Sure Thing", "Pring"),
        Pane(IndicatorKind.Coppock, "Coppock Curve", IndicatorCategory.Momentum, [Period(10, 100, "WMA period"), Period(14, 100, "Long ROC", 1), Period(11, 100, "Short ROC", 1)], null, null, ZeroLine, "Coppock"),
        Pane(IndicatorKind.Fisher, "Fisher Transform", IndicatorCategory.Momentum, [Period(10, 100)], null, null, ZeroLine, "Fisher", "FT"),
        Pane(IndicatorKind.BalanceOfPower, "Balance of Power", IndicatorCategory.Momentum, [], -1, 1, ZeroLine, "BOP"),
        Pane(IndicatorKind.ElderRay, "Elder Ray", IndicatorCategory.Momentum, [Period(13, 100)], null, null, ZeroLine, "Bull Power", "Bear Power", "Elder Ray Index"),
        Pane(IndicatorKind.Qstick, "Qstick", IndicatorCategory.Momentum, [Period(14, 100, min: 1)], null, null, ZeroLine, "Q Stick"),
        Pane(IndicatorKind.Vhf, "VHF", IndicatorCategory.Momentum, [Period(28, 200)], null, null, null, "Vertical Horizontal Filter"),
        Pane(IndicatorKind.MassIndex, "Mass Index", IndicatorCategory.Momentum, [Period(9, 50, "EMA period"), Period(25, 100, "Sum period", 1)], null, null, [26.5, 27], "MI", "Reversal Bulge"),
        Pane(IndicatorKind.Vortex, "Vortex", IndicatorCategory.Momentum, [Period(14, 100)], null, null, [1], "VI", "Vortex Indicator"),

        // ---- Volatility ----
        Pane(IndicatorKind.Atr, "ATR", IndicatorCategory.Volatility, [Period(14, 100, min: 1)], null, null, null, "Average True Range"),
        Pane(IndicatorKind.Natr, "NATR", IndicatorCategory.Volatility, [Period(14, 100, min: 1)], null, null, null, "Normalized ATR", "Normalized Average True Range"),
        Pane(IndicatorKind.TrueRange, "True Range", IndicatorCategory.Volatility, [], null, null, null, "TR"),
        Pane(IndicatorKind.StdDev, "Std Dev", IndicatorCategory.Volatility, [Period(20, 200)], null, null, null, "Standard Deviation", "SD", "STDDEV"),
        Pane(IndicatorKind.ChaikinVolatility, "Chaikin Volatility", IndicatorCategory.Volatility, [Period(10, 100, "EMA period"), Period(10, 100, "ROC period", 1)], null, null, ZeroLine, "CV", "Chaikin Vol"),

        // ---- Volume ----
        Pane(IndicatorKind.Obv, "OBV", IndicatorCategory.Volume, [], null, null, null, "On-Balance Volume", "On Balance Volume"),
        Pane(IndicatorKind.Mfi, "MFI", IndicatorCategory.Volume, [Period(14, 100)], 0, 100, Band20To80, "Money Flow Index"),
        Pane(IndicatorKind.ChaikinAd, "Accumulation/Distribution", IndicatorCategory.Volume, [], null, null, null, "A/D", "AD", "ADL", "Chaikin A/D", "Accumulation Distribution Line"),
        Pane(IndicatorKind.ChaikinOscillator, "Chaikin Oscillator", IndicatorCategory.Volume, [Period(3, 50, "Fast", 1), Period(10, 100, "Slow")], null, null, ZeroLine, "Chaikin Osc", "CHO"),
        Pane(IndicatorKind.ChaikinMoneyFlow, "Chaikin Money Flow", IndicatorCategory.Volume, [Period(20, 100)], null, null, ZeroLine, "CMF"),
        Pane(IndicatorKind.VolumeOscillator, "Volume Oscillator", IndicatorCategory.Volume, [Period(5, 100, "Fast", 1), Period(20, 200, "Slow")], null, null, ZeroLine, "Vol Osc", "VO"),
        Pane(IndicatorKind.EaseOfMovement, "Ease of Movement", IndicatorCategory.Volume, [Period(14, 100, min: 1)], null, null, ZeroLine, "EOM", "EMV"),
        Pane(IndicatorKind.ForceIndex, "Force Index", IndicatorCategory.Volume, [Period(13, 100, min: 1)], null, null, ZeroLine, "FI", "Elder Force Index"),
        Pane(IndicatorKind.Pvi, "PVI", IndicatorCategory.Volume, [], null, null, null, "Positive Volume Index"),
        Pane(IndicatorKind.Nvi, "NVI", IndicatorCategory.Volume, [], null, null, null, "Negative Volume Index"),
        Pane(IndicatorKind.Sentimentum, "Sentimentum", IndicatorCategory.Volume, [Period(20, 200)], null, null, null, "Dravoro"),
    };

    /// <summary>
    /// ToDictionary throws at type initialization if two entries share a Kind, so each kind may
    /// appear at most once in _all.
    /// </summary>
    private static readonly IReadOnlyDictionary<IndicatorKind, IndicatorInfo> _byKind = _all.ToDictionary(i => i.Kind);

    public static IReadOnlyList<IndicatorInfo> All => _all;

    /// <summary>
    /// Every kind has an entry (a unit test checks it), so this never returns null; a value
    /// outside the enum throws KeyNotFoundException.
    /// </summary>
    public static IndicatorInfo Get(IndicatorKind kind) => _byKind[kind];

    /// <summary>The kinds of one category, in catalogue (display) order.</summary>
    public static IEnumerable<IndicatorInfo> InCategory(IndicatorCategory category) =>
        _all.Where(i => i.Category == category);

    /// <summary>
    /// The Keys <c>IndicatorOutputs.Compute</c> emits for a kind, in its order; [0] is a screen
    /// operand's default output. A single-line kind's key is its enum name, except the Aroon
    /// Oscillator, which reuses Aroon's "Oscillator" key.
    /// </summary>
    public static IReadOnlyList<string> OutputsOf(IndicatorKind kind) => kind switch
    {
        IndicatorKind.BollingerBands or IndicatorKind.Keltner or IndicatorKind.Donchian
            or IndicatorKind.MaEnvelope or IndicatorKind.StandardErrorBands => ["Middle", "Upper", "Lower"],
        IndicatorKind.Macd => ["Macd", "Signal", "Histogram"],
        IndicatorKind.Ppo => ["Ppo", "Signal", "Histogram"],
        IndicatorKind.Stochastic or IndicatorKind.StochRsi => ["K", "D"],
        IndicatorKind.Adx => ["PlusDi", "MinusDi", "Dx", "Adx", "Adxr"],
        IndicatorKind.Aroon => ["Up", "Down", "Oscillator"],
        IndicatorKind.AroonOscillator => ["Oscillator"],
        IndicatorKind.Tsi => ["Tsi", "Signal"],
        IndicatorKind.Kst => ["Kst", "Signal"],
        IndicatorKind.Fisher => ["Fisher", "Trigger"],
        IndicatorKind.ElderRay => ["Bull", "Bear"],
        IndicatorKind.Vortex => ["PlusVi", "MinusVi"],
        _ => [kind.ToString()],
    };

    /// <summary>Searched as FundamentalsCatalog searches its metrics.</summary>
    private static readonly IReadOnlyDictionary<IndicatorKind, FundamentalsCatalog.SearchMeta> _search =
        _all.ToDictionary(i => i.Kind, i => new FundamentalsCatalog.SearchMeta(
            i.Name.ToLowerInvariant(),
            FundamentalsCatalog.Collapse(i.Name),
            i.AliasList.Select(a => a.ToLowerInvariant()).ToArray(),
            i.AliasList.Select(FundamentalsCatalog.Collapse).ToArray()));

    public static string NormalizeQuery(string? query) => FundamentalsCatalog.NormalizeQuery(query);

    private static int Score(IndicatorInfo info, string q, string qc) => FundamentalsCatalog.Score(_search[info.Kind], q, qc);

    /// <summary>True when the query is empty or matches the name or an alias.</summary>
    public static bool Matches(IndicatorInfo info, string? normalizedQuery)
    {
        var q = NormalizeQuery(normalizedQuery);
        return q.Length == 0 || Score(info, q, FundamentalsCatalog.Collapse(q)) >= 0;
    }

    /// <summary>
    /// Kinds matching the query by name or alias, best rank first and catalogue order within a rank;
    /// an empty query returns the whole catalogue.
    /// </summary>
    public static IReadOnlyList<IndicatorInfo> Search(string? rawQuery)
    {
        var q = NormalizeQuery(rawQuery);
        if (q.Length == 0) return _all;
        var qc = FundamentalsCatalog.Collapse(q);

        var scored = new List<(int Rank, int Order, IndicatorInfo Info)>();
        for (var idx = 0; idx < _all.Count; idx++)
        {
            var rank = Score(_all[idx], q, qc);
            if (rank >= 0) scored.Add((rank, idx, _all[idx]));
        }

        scored.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Order.CompareTo(b.Order));
        return scored.Select(t => t.Info).ToList();
    }

    private static IndicatorParamDef Period(double def, double max, string name = "Period", double min = 2) =>
        new(name, def, min, max);

    private static IndicatorInfo Overlay(IndicatorKind kind, string name, IndicatorParamDef[] ps, params string[] aliases) =>
        new(kind, name, IndicatorCategory.Overlay, true, ps, Aliases: aliases);

    private static IndicatorInfo Pane(IndicatorKind kind, string name, IndicatorCategory category, IndicatorParamDef[] ps,
        double? fixedMin, double? fixedMax, double[]? guides, params string[] aliases) =>
        new(kind, name, category, false, ps, fixedMin, fixedMax, guides, aliases);
}
