/*
 * Stores, loads and validates user-built screens as JSON. Serialize writes only the version, bar
 * range and root, choosing the version with RequiredVersion, and Deserialize turns blank or broken
 * JSON into an empty definition. Materialize rebuilds a fresh definition from any input, rewriting
 * enum-named fields to declared names and filling and clamping indicator params. It returns a
 * screen-level problem plus one readability entry per criterion. ParseEnumName is the shared gate
 * for every enum-named field.
 */
using System.Text.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Stored-screen serialization plus the versioned materializer.
/// JSON uses the web camelCase convention. Enum names are
/// canonical; save-time materializes known fields to their canonical
/// encoding (and any saved params), preserving Within.
/// </summary>
public static class ScreenSerialization
{
    /// <summary>
    /// Materialize returns TooManyCriteria for a root with more children than this, before any
    /// criterion is examined.
    /// </summary>
    public const int MaxCriteriaPerScreen = 20;
    public const int MaxScreensPerUser = 50;
    public const int MaxSymbolsPerRun = 200;

    /// <summary>
    /// The Web defaults also match property names case-insensitively when reading, so PascalCase
    /// JSON still loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Serialize(ScreenDefinition screen)
    {
        // A null screen is written as a default definition rather than the JSON literal null.
        var snapshot = screen ?? new ScreenDefinition();
        // Only these three properties are copied into a new object, so any other property on the
        // input is not written.
        return JsonSerializer.Serialize(new ScreenDefinition
        {
            Version = RequiredVersion(snapshot),
            BarRange = snapshot.BarRange,
            Root = snapshot.Root,
        }, JsonOptions);
    }

    /// <summary>Stored version: a screen that genuinely uses relative
    /// retained-symbol anchors needs v2; everything else stays v1 so old
    /// builds keep reading it.</summary>
    public static int RequiredVersion(ScreenDefinition screen)
    {
        // Only the root's direct children are inspected; a null screen, root or child list yields
        // version 1.
        foreach (var criterion in screen?.Root?.Children ?? new List<ScreenCriterion>())
        {
            // A null Offset compares as false, so for example Left.Offset 3 gives 2, while 0 or
            // null on both sides moves on to the next criterion.
            if (criterion is not null && ((criterion.Left?.Offset > 0) || (criterion.Right?.Offset > 0)))
                return 2;
        }
        return 1;
    }

    /// <summary>Defensive: malformed/empty JSON degrades to an empty screen
    /// the UI reports as unreadable against, never a crash.</summary>
    public static ScreenDefinition Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new ScreenDefinition();
        try
        {
            // The JSON text null deserializes to null and is replaced by an empty definition here.
            return JsonSerializer.Deserialize<ScreenDefinition>(json, JsonOptions) ?? new ScreenDefinition();
        }
        catch
        {
            // The bare catch turns any deserialization exception into an empty screen.
            return new ScreenDefinition();
        }
    }

    public static ScreenMaterializeResult Materialize(ScreenDefinition? screen)
    {
        // Every early return hands back this skeleton: version 2, OneYear bars and an All root
        // with no criteria.
        var clean = new ScreenDefinition
        {
            Version = 2,
            BarRange = ChartRange.OneYear.ToString(),
            Root = new ScreenNode { Type = ScreenNodeType.All.ToString() },
        };
        var readability = new List<CriterionReadability>();

        if (screen is null)
            return new ScreenMaterializeResult(clean, ChartRange.OneYear, readability, ScreenProblem.NoCriteria);

        // Only versions above 2 are rejected; 1, 2, and zero or negative values continue.
        if (screen.Version > 2)
            return new ScreenMaterializeResult(clean, ChartRange.OneYear, readability, ScreenProblem.UnsupportedVersion);

        // The bar range must match a declared ChartRange name exactly, so "oneyear" fails with
        // UnknownBarRange.
        var barRange = ParseBarRange(screen.BarRange);
        if (barRange is null)
            return new ScreenMaterializeResult(clean, ChartRange.OneYear, readability, ScreenProblem.UnknownBarRange);
        clean.BarRange = barRange.Value.ToString();

        var root = screen.Root;
        var rootType = ParseEnumName<ScreenNodeType>(root?.Type);
        // Any root type other than All, including a missing or misspelled type, is
        // UnsupportedNode.
        if (root is null || rootType != ScreenNodeType.All)
            return new ScreenMaterializeResult(clean, barRange.Value, readability, ScreenProblem.UnsupportedNode);

        var children = root.Children ?? new List<ScreenCriterion>();
        if (children.Count == 0)
            return new ScreenMaterializeResult(clean, barRange.Value, readability, ScreenProblem.NoCriteria);
        if (children.Count > MaxCriteriaPerScreen)
            return new ScreenMaterializeResult(clean, barRange.Value, readability, ScreenProblem.TooManyCriteria);

        var overall = ScreenProblem.None;
        // Each criterion is copied into clean even when unreadable, so readability index i always
        // matches child i in both lists. One bad criterion sets the overall problem without
        // stopping the loop.
        for (var i = 0; i < children.Count; i++)
        {
            var (saved, problem) = MaterializeCriterion(children[i]);
            clean.Root.Children.Add(saved);
            readability.Add(new CriterionReadability(i, problem));
            if (problem != CriterionProblem.None) overall = ScreenProblem.UnreadableCriterion;
        }

        return new ScreenMaterializeResult(clean, barRange.Value, readability, overall);
    }

    /// <summary>Canonical params for a catalog indicator: defaults filled
    /// in, each value clamped to its declared range and rounded when the
    /// parameter is integer-only.</summary>
    public static double[] NormalizeParams(IndicatorInfo info, double[]? raw)
    {
        // The output length follows the defaults, so extra raw values are dropped and missing ones
        // filled. For an integer param with range 1 to 100, a raw 2.7 gives 3, 500 gives 100, and
        // NaN gives the default.
        var defaults = info.DefaultParams();
        var result = new double[defaults.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var value = raw is not null && i < raw.Length ? raw[i] : defaults[i];
            if (!double.IsFinite(value)) value = defaults[i];
            var def = info.Params[i];
            value = Math.Clamp(value, def.Min, def.Max);
            if (def.Integer) value = Math.Round(value);
            result[i] = value;
        }
        return result;
    }

    /// <summary>Canonical enum name or null.</summary>
    public static ChartRange? ParseBarRange(string? name) => ParseEnumName<ChartRange>(name);

    private static T? ParseEnumName<T>(string? raw) where T : struct, Enum
    {
        var text = raw?.Trim();
        // Enum.TryParse rejects unit-like tokens but tolerates leading "+",
        // leading whitespace and composite machine syntax ("A,B" is bitwise
        // OR on [Flags] enums); gate on a letter lead and reject
        // undeclared-but-numeric-parseable values (e.g. ChartRange "150").
        if (string.IsNullOrEmpty(text) || !char.IsLetter(text[0])) return null;
        // Matching is case-sensitive, so only the exact declared spelling parses.
        return Enum.TryParse(text, ignoreCase: false, out T value) && Enum.IsDefined(value) ? value : null;
    }

    private static (ScreenCriterion Saved, CriterionProblem Problem) MaterializeCriterion(ScreenCriterion source)
    {
        // Raw Op and Within are kept even when invalid, so an unreadable criterion still
        // round-trips as entered.
        var saved = new ScreenCriterion
        {
            Op = source?.Op ?? string.Empty,
            Within = source?.Within,
            Left = new ScreenOperand(),
            Right = new ScreenOperand(),
        };
        // A null criterion is reported as UnknownOperator and keeps empty operands.
        if (source is null)
            return (saved, CriterionProblem.UnknownOperator);

        // The first problem found wins; each later check only replaces None.
        var problem = CriterionProblem.None;
        var op = ParseEnumName<ScreenOperator>(source.Op);
        if (op is not null)
            saved.Op = op.Value.ToString();
        else
            problem = CriterionProblem.UnknownOperator;

        // A null Within means absent; zero or negative is InvalidValue unless the operator already
        // failed.
        if (source.Within is { } within && within <= 0 && problem == CriterionProblem.None)
            problem = CriterionProblem.InvalidValue;

        // Both operands are materialized even after an earlier problem, so the saved copy still
        // carries their canonical forms.
        var (left, leftProblem) = MaterializeOperand(source.Left);
        var (right, rightProblem) = MaterializeOperand(source.Right);
        saved.Left = left;
        saved.Right = right;
        if (problem == CriterionProblem.None) problem = leftProblem;
        if (problem == CriterionProblem.None) problem = rightProblem;

        // Time operators count sessions; the right operand must be a
        // finite whole-number constant.
        if (problem == CriterionProblem.None
            && (op is ScreenOperator.FellFor or ScreenOperator.RoseFor))
            problem = RunLengthProblem(right);

        return (saved, problem);
    }

    /// <summary>Time operators count runs; the count constant must be a
    /// constant whole number of sessions >= 1.</summary>
    private static CriterionProblem RunLengthProblem(ScreenOperand right)
    {
        // Examples: Constant 5 passes, while 2.5, 0 or a Price operand each give InvalidRunLength.
        if (!string.Equals(right.Type, ScreenOperandType.Constant.ToString(), StringComparison.Ordinal)) return CriterionProblem.InvalidRunLength;
        if (right.Value is not { } value || !double.IsFinite(value)) return CriterionProblem.InvalidRunLength;
        if (value < 1 || value != Math.Floor(value)) return CriterionProblem.InvalidRunLength;
        return CriterionProblem.None;
    }

    private static (ScreenOperand Saved, CriterionProblem Problem) MaterializeOperand(ScreenOperand? source)
    {
        // An unrecognized type is saved as entered so it can be shown back to the user.
        var saved = new ScreenOperand { Type = source?.Type ?? string.Empty };
        if (source is null)
            return (saved, CriterionProblem.UnknownOperandType);

        var type = ParseEnumName<ScreenOperandType>(source.Type);
        if (type is null)
            return (saved, CriterionProblem.UnknownOperandType);
        saved.Type = type.Value.ToString();
        // A negative offset is rejected for every operand type, before the switch.
        if (source.Offset is { } offset && offset < 0)
            return (saved, CriterionProblem.InvalidValue);

        switch (type.Value)
        {
            case ScreenOperandType.Constant:
                // A Constant needs a finite Value; its offset is not copied into the saved
                // operand.
                if (source.Value is not { } constant || !double.IsFinite(constant))
                    return (saved, CriterionProblem.InvalidValue);
                saved.Value = constant;
                return (saved, CriterionProblem.None);

            case ScreenOperandType.Fundamental:
                var metric = FundamentalsCatalog.TryGet(source.Metric);
                if (metric is null)
                    return (saved, CriterionProblem.UnknownField);
                // The saved metric is the catalog entry's name rather than the raw text.
                saved.Metric = metric.Metric.ToString();
                return (saved, CriterionProblem.None);

            case ScreenOperandType.Price:
                var field = ParseEnumName<PriceField>(source.Field);
                if (field is null)
                    return (saved, CriterionProblem.UnknownField);
                saved.Field = field.Value.ToString();
                saved.Offset = NormalizeOffset(source.Offset);
                return (saved, CriterionProblem.None);

            case ScreenOperandType.Indicator:
                var kind = ParseEnumName<IndicatorKind>(source.Kind);
                if (kind is null)
                    return (saved, CriterionProblem.UnknownField);
                saved.Kind = kind.Value.ToString();
                saved.Offset = NormalizeOffset(source.Offset);
                // An indicator kind with no declared outputs cannot be evaluated, so it counts as
                // an unknown field.
                var outputs = IndicatorCatalog.OutputsOf(kind.Value);
                if (outputs.Count == 0)
                    return (saved, CriterionProblem.UnknownField);
                var wanted = source.Output?.Trim();
                // A blank output selects the first declared output, e.g. the kind's main line.
                if (string.IsNullOrEmpty(wanted))
                    saved.Output = outputs[0];
                else
                {
                    // The requested output must match a declared output exactly, case included.
                    var output = outputs.FirstOrDefault(o => string.Equals(o, wanted, StringComparison.Ordinal));
                    if (output is null)
                        return (saved, CriterionProblem.UnknownField);
                    saved.Output = output;
                }
                // Params are always rewritten through NormalizeParams, so a missing array becomes
                // the full default set.
                saved.Params = NormalizeParams(IndicatorCatalog.Get(kind.Value), source.Params);
                return (saved, CriterionProblem.None);

            default:
                // Reached only for a declared operand type with no branch above.
                return (saved, CriterionProblem.UnknownOperandType);
        }
    }

    /// <summary>
    /// Zero becomes null, and negatives were rejected earlier, so 0 gives null and 3 stays 3; this
    /// keeps offset-free operands at version 1 in RequiredVersion.
    /// </summary>
    private static int? NormalizeOffset(int? raw) => raw is > 0 ? raw : null;
}
