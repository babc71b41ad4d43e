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
