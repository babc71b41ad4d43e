namespace GarvaZo.Web.Models;

/// <summary>Boolean combinator for a screen node.</summary>
public enum ScreenNodeType
{
    All,
    Any
}

/// <summary>Comparison applied by a screen criterion.</summary>
public enum ScreenOperator
{
    Below,
    Above,
    Equals,
    CrossedAbove,
    CrossedBelow,
    FellFor,
    RoseFor
}

/// <summary>
/// Selects which ScreenOperand fields apply; stored as the string name, not the enum.
/// </summary>
public enum ScreenOperandType
{
    Constant,
    Indicator,
    Fundamental,
    Price
}

/// <summary>
/// One side of a comparison. The fields that apply depend on <see cref="Type"/>: a constant
/// uses <see cref="Value"/>; an indicator uses <see cref="Kind"/> + <see cref="Params"/>
/// (+ optional <see cref="Output"/>); a fundamental uses the closed
/// <see cref="FundamentalMetric"/> name; price uses the closed
/// <see cref="PriceField"/> name. <see cref="Offset"/> selects a historical bar.
/// </summary>
public sealed class ScreenOperand
{
    /// <summary>
    /// Kept as a string, not the enum, so unknown names still deserialize and can be reported as a
    /// problem later.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public double? Value { get; set; }
    public string? Kind { get; set; }
    public double[]? Params { get; set; }
    public string? Output { get; set; }
    public string? Metric { get; set; }
    public string? Field { get; set; }
    /// <summary>
    /// Offset is the reason for VersionBarOffsets; a version-1 screen predates it.
    /// </summary>
    public int? Offset { get; set; }
}

/// <summary>One comparison in the closed grammar.</summary>
public sealed class ScreenCriterion
{
    public string Op { get; set; } = string.Empty;
    public ScreenOperand Left { get; set; } = new();
    public ScreenOperand Right { get; set; } = new();
    /// <summary>
    /// Window in bars for the crossing and run operators.
    /// </summary>
    public int? Within { get; set; }
}

/// <summary>Boolean node holding a flat list of comparisons.</summary>
public sealed class ScreenNode
{
    /// <summary>
    /// Stored as a name string; an unknown value is an unsupported node rather than a parse
    /// failure.
    /// </summary>
    public string Type { get; set; } = ScreenNodeType.All.ToString();
    public List<ScreenCriterion> Children { get; set; } = [];
}

/// <summary>
/// Versioned, self-contained screen.
/// </summary>
public sealed class ScreenDefinition
{
    public const int VersionBaseline = 1;
    public const int VersionBarOffsets = 2;
    /// <summary>
    /// Must be raised whenever the grammar changes, so older screens keep their meaning.
    /// </summary>
    public const int CurrentVersion = VersionBarOffsets;

    public int Version { get; set; } = CurrentVersion;
    /// <summary>
    /// A ChartRange member name such as "OneYear", not a provider token such as "1y";
    /// ChartRange.Parse accepts both forms.
    /// </summary>
    public string BarRange { get; set; } = ChartRange.OneYear.ToString();
    public ScreenNode Root { get; set; } = new();
}
