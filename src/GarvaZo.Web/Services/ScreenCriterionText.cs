using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Plain-language rendering of a screen condition's parts — lifted out of
/// <c>ScreenResults</c> so the pair panel uses the
/// same words, and the comparison reads visually: each side's VALUE sits next to it.
/// </summary>
public static class ScreenCriterionText
{
    /// <summary>The plain ruleset word for a condition operator.</summary>
    public static string OperatorLabel(ScreenOperator op) => op switch
    {
        ScreenOperator.Below => "below",
        ScreenOperator.Above => "above",
        ScreenOperator.Equals => "equal to",
        ScreenOperator.CrossedAbove => "crossed above",
        ScreenOperator.CrossedBelow => "crossed below",
        ScreenOperator.FellFor => "fell for",
        ScreenOperator.RoseFor => "rose for",
        _ => op.ToString(),
    };

    /// <summary>True for the run operators (<see cref="ScreenOperator.FellFor"/> / <see cref="ScreenOperator.RoseFor"/>).</summary>
    public static bool IsRunOperator(ScreenOperator op) =>
        op is ScreenOperator.FellFor or ScreenOperator.RoseFor;

    /// <summary>True when the criterion is a run condition (op "fell for" / "rose for", optionally lookbacked).</summary>
    public static bool IsRunCriterion(ScreenCriterion? c) =>
        c is not null
        && Enum.TryParse(c.Op, ignoreCase: false, out ScreenOperator op)
        && IsRunOperator(op);

    /// <summary>"left op right [ within W bars ]" — the plain rendering of one condition.</summary>
    public static string CriterionLabel(ScreenCriterion? c)
    {
        if (c is null)
        {
            return "";
        }
        bool knownOp = Enum.TryParse(c.Op, ignoreCase: false, out ScreenOperator op);
        // "within 1 bar" is singular, and any other count is plural.
        string within = c.Within is { } w ? $" within {w} bar{(w == 1 ? "" : "s")}" : "";

        // Run condition (op FellFor / RoseFor): "<metric> fell for <N> bars [ ending N bars ago ]"; the Right operand is the N count.
        if (knownOp && IsRunOperator(op))
        {
            // A missing or non-finite count becomes 0, which renders as "an unset number of bars".
            double n = c.Right?.Value is { } rv && double.IsFinite(rv) ? rv : 0;
            // The cast truncates, so 2.7 renders as "2 bars".
            int nBars = (int)n;
            string nText = nBars >= 1 ? $"{nBars} bar{(nBars == 1 ? "" : "s")}" : "an unset number of bars";
            // For a run, only the Left operand's offset is used as the lookback. An offset of 0 or
            // null adds nothing.
            string lookback = (c.Left?.Offset ?? 0) is > 0 and var ln
                ? $" ending {ln} bar{(ln == 1 ? "" : "s")} ago"
                : "";
            // A null Left renders through an empty operand, and null is passed as the other
            // operand because the count on the Right carries no unit.
            return $"{OperandName(c.Left ?? new ScreenOperand(), null)} {OperatorLabel(op)} {nText}{lookback}{within}";
        }

        // An unrecognised operator is shown as its raw text, not dropped.
        string opText = knownOp ? OperatorLabel(op) : c.Op;
        return $"{OperandLabel(c.Left, c.Right)} {opText} {OperandLabel(c.Right, c.Left)}{within}";
    }

    /// <summary>
    /// The values a criterion was checked on, as plain text: "from X to Y" for a run
    /// condition, "X vs Y" otherwise, or a note when there was not enough data.
    /// </summary>
    public static string ValuesText(ScreenCriterion? criterion, CriterionResult result)
    {
        if (result.Outcome == CriterionOutcome.InsufficientData)
        {
            return "not enough data to check";
        }

        if (IsRunCriterion(criterion))
        {
            // Both ends of a run are the same metric, so both take the Left operand's unit.
            return "from " + DisplayValue(criterion?.Left, result.LeftValue) + " to " + DisplayValue(criterion?.Left, result.RightValue);
        }

        // Each side passes the opposite operand, so a bare constant borrows the metric's unit. A
        // 0.01 threshold next to a fraction metric shows "1%".
        return DisplayValue(criterion?.Left, result.LeftValue, criterion?.Right) + " vs " + DisplayValue(criterion?.Right, result.RightValue, criterion?.Left);
    }

    /// <summary>One operand's name plus its lookback ("… 3 bars ago") when it has one; empty for a missing operand.</summary>
    public static string OperandLabel(ScreenOperand? o, ScreenOperand? other)
    {
        if (o is null)
        {
            return "";
        }

        string name = OperandName(o, other);
        return o.Offset is { } offset && offset > 0
            ? $"{name} {offset} bar{(offset == 1 ? "" : "s")} ago"
            : name;
    }

    /// <summary>One operand's plain-language name (the indicator's own label, the metric's catalog name, or the ohlcv field).</summary>
    public static string OperandName(ScreenOperand o, ScreenOperand? other)
    {
        // An unparseable type string is echoed as it stands, so a label is still shown.
        if (!Enum.TryParse(o.Type, ignoreCase: false, out ScreenOperandType type))
        {
            return o.Type;
        }

        switch (type)
        {
            case ScreenOperandType.Constant:
                // A rate-like threshold (0.01 next to a %-metric) renders as the percent it
                // thresholds, unit-aware: "2%", not "0.02", when the other
                // operand is a percent metric.
                return DisplayValue(o, o.Value, other);
            case ScreenOperandType.Fundamental:
                return FundamentalsCatalog.TryGet(o.Metric)?.Name ?? o.Metric ?? "";
            case ScreenOperandType.Price:
                // open/high/low/close/volume — already human labels.
                return o.Field ?? "";
            case ScreenOperandType.Indicator:
                if (!Enum.TryParse(o.Kind, ignoreCase: false, out IndicatorKind kind))
                {
                    return o.Kind ?? "";
                }

                string label = new IndicatorSpec(kind, o.Params ?? [], 0).Label;
                // The output name is appended only for multi-output kinds, which keeps single-line
                // indicators as just their label.
                return IndicatorCatalog.OutputsOf(kind).Count > 1 && !string.IsNullOrEmpty(o.Output)
                    ? label + " " + o.Output
                    : label;
            default:
                return o.Type;
        }
    }

    /// <summary>
    /// A criterion operand's CURRENT value rendered as the plain text the pair panel shows
    /// beside it: a %-metric as "22.5%" (with
    /// <paramref name="other"/> supplying the unit when <paramref name="operand"/> is a plain
    /// constant, e.g. a 0.01 threshold next to NetProfitMargin), a dollar amount as a short
    /// money figure, anything else as a general number.
    /// </summary>
    public static string DisplayValue(ScreenOperand? operand, double? value, ScreenOperand? other = null)
    {
        // Null, NaN and Infinity all render as "n/a", so no non-finite value reaches the
        // formatters.
        if (value is not { } v || !double.IsFinite(v))
        {
            return "n/a";
        }

        // The operand's own unit wins. The other side's unit is used only when this side is not a
        // fundamental.
        FundamentalUnit? unit = UnitOfOperand(operand) ?? UnitOfOperand(other);
        if (unit == FundamentalUnit.Fraction)
        {
            // A fraction is shown as a percent with up to two decimals. 0.225 renders as "22.5%".
            return (v * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        if (unit == FundamentalUnit.Currency)
        {
            // The decimal cast throws for finite values beyond decimal's range, around 7.9e28.
            return Format.MoneyShort((decimal)v);
        }

        // Ordinary magnitudes (including a genuine zero) render as a plain figure, grouped
        // from the thousands up; very large or very tiny non-zero values fall back to a
        // compact exponential form so they never blow the panel out.
        double magnitude = Math.Abs(v);
        const double bigThreshold = 1_000.0;        // >= this, group the thousands
        const double exponentialThreshold = 100_000.0; // >= this, or ...
        const double smallThreshold = 1e-4;         // ... >0 but below this, use the exponential form
        // Zero is excluded so it prints "0", not an exponent. 250000 renders as "2.5e+5" and
        // 0.00005 as "5e-5".
        if (magnitude != 0 && (magnitude >= exponentialThreshold || magnitude < smallThreshold))
        {
            return v.ToString("0.###e+0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 1234.567 renders as "1,234.57" and 12.3 as "12.3". Values from 1,000 up to 100,000 are
        // grouped.
        return magnitude >= bigThreshold
            ? v.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The <see cref="FundamentalUnit"/> of a fundamental operand's metric, or null when the operand is a constant/indicator/price and the other side supplies the unit.</summary>
    private static FundamentalUnit? UnitOfOperand(ScreenOperand? o) =>
        o is not null
        && string.Equals(o.Type, ScreenOperandType.Fundamental.ToString(), StringComparison.Ordinal)
            ? FundamentalsCatalog.TryGet(o.Metric)?.Unit
            : null;
}
