using System.Globalization;
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// One screen badge: a short indicator label plus its favorability class, ready for
/// the UI to dress as a pill.
/// </summary>
public sealed record ScreenBadge(string Label, Favorability Favorability);

/// <summary>
/// Derives the favorability badges shown on a screen's results rows.
///
/// The screen tester keeps the symbols that PASS a condition, whatever the condition means
/// for the holder, so the badges are computed here, at RENDER time, per matched symbol from
/// the history already loaded for the row, and classified by
/// <see cref="IndicatorEducation.Classify"/>. Nothing is baked into the ScreenDefinition.
///
/// The indicators are the ones the screen's conditions reference (an
/// <c>ScreenOperandType.Indicator</c> operand), de-duplicated by kind AND exact parameters.
/// Condition refs are normalised to the kind's fixed param count through
/// <see cref="ScreenSerialization.NormalizeParams"/> so equal instances coincide. Badges carry
/// the kind's per-screen label ("SMA(20)", "MACD(12,26,9)") so a screen testing two
/// different parameterizations keeps both.
/// </summary>
public static class ScreenBadges
{
    /// <summary>
    /// The distinct indicator instances a screen's top-level conditions reference (kind + exact
    /// normalised params), in first-use order. A missing definition, a non-indicator operand or
    /// an unknown kind contributes none.
    /// </summary>
    public static IReadOnlyList<IndicatorSpec> IndicatorsOf(ScreenDefinition? def)
    {
        var specs = new List<IndicatorSpec>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Only the root's direct children are read, so nested groups contribute no badges. A null
        // definition, root or child list yields nothing.
        foreach (ScreenCriterion? c in def?.Root?.Children ?? new List<ScreenCriterion>())
        {
            if (c is null)
            {
                continue;
            }

            Collect(c.Left);
            Collect(c.Right);
        }

        return specs;

        void Collect(ScreenOperand? operand)
        {
            if (operand is null || !string.Equals(operand.Type, "Indicator", StringComparison.Ordinal))
            {
                return;
            }

            // IsDefined also rejects numeric strings such as "999", which TryParse accepts but
            // which name no kind.
            if (!Enum.TryParse(operand.Kind, ignoreCase: false, out IndicatorKind kind) || !Enum.IsDefined(kind))
            {
                return;
            }

            // Params are normalised before keying, so an omitted default and an explicit one map
            // to the same instance.
            double[] normalized = ScreenSerialization.NormalizeParams(IndicatorCatalog.Get(kind), operand.Params);
            // The key uses the round-trip format under invariant culture, so it stays exact across
            // cultures. SMA 20 and SMA 20.5 stay distinct, while two refs to SMA 20 collapse into
            // one.
            string key = $"{kind}|{string.Join(",", normalized.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))}";
            if (!seen.Add(key))
            {
                return;
            }

            specs.Add(new IndicatorSpec(kind, normalized, 0));
        }
    }

    /// <summary>
    /// The favorability badges for one symbol: each of the screen's indicators computed over
    /// the range's loaded history and classified from its latest values together with the
    /// latest close. Returns empty when the screen uses no indicators, or the history is
    /// absent, empty or from another range. An indicator with no outputs is skipped.
    /// </summary>
    public static IReadOnlyList<ScreenBadge> For(ScreenDefinition? def, PriceHistory? history, ChartRange range)
    {
        IReadOnlyList<IndicatorSpec> specs = IndicatorsOf(def);
        // History loaded for another chart range would classify the wrong bars, so it yields no
        // badges rather than misleading ones.
        if (specs.Count == 0 || history is null || history.Range != range || history.Bars is not { Count: > 0 })
        {
            return [];
        }

        OhlcvArrays series = OhlcvArrays.From(history.Bars);
        // The latest finite close is found once and shared by every indicator's classification.
        double? lastClose = LastFinite(series.Close);
        var badges = new List<ScreenBadge>(specs.Count);
        foreach (IndicatorSpec spec in specs)
        {
            IReadOnlyList<IndicatorOutput> outputs = IndicatorOutputs.Compute(spec, series);
            if (outputs.Count == 0)
            {
                continue;
            }

            var (current, previous) = Inputs(spec.Kind, outputs);
            Favorability favorability = IndicatorEducation.Classify(spec.Kind, current, lastClose, previous);
            // Neutral and not-applicable readings get no pill. Only favorable or unfavorable
            // classes are shown.
            if (favorability is not (Favorability.Bullish or Favorability.Bearish)) continue;
            badges.Add(new ScreenBadge(spec.Label, favorability));
        }

        return badges;
    }

    /// <summary>
    /// The (current, previous) inputs <see cref="IndicatorEducation.Classify"/> expects, named
    /// per kind: MACD line and histogram, PPO and its histogram, the upper and lower band for
    /// the channel kinds, Aroon up/down, Vortex +VI/−VI, Sentimentum with its prior value,
    /// and ADX's latest level alone. Everything else is classified on the first output's
    /// latest value.
    /// </summary>
    private static (double? Current, double? Previous) Inputs(
        IndicatorKind kind, IReadOnlyList<IndicatorOutput> outputs) => kind switch
        {
            IndicatorKind.Macd => (Value(outputs, "Macd"), Value(outputs, "Histogram")),
            IndicatorKind.Ppo => (Value(outputs, "Ppo"), Value(outputs, "Histogram")),
            IndicatorKind.BollingerBands or IndicatorKind.Keltner or IndicatorKind.Donchian
                or IndicatorKind.MaEnvelope or IndicatorKind.StandardErrorBands => (Value(outputs, "Upper"), Value(outputs, "Lower")),
            IndicatorKind.Aroon => (Value(outputs, "Up"), Value(outputs, "Down")),
            IndicatorKind.Vortex => (Value(outputs, "PlusVi"), Value(outputs, "MinusVi")),
            // Sentimentum's own latest value and its PRIOR one: the education reads the slope,
            // not a close position.
            IndicatorKind.Sentimentum => (
                LastFinite(Find(outputs, "Sentimentum")?.Values),
                PrevFinite(Find(outputs, "Sentimentum")?.Values)),
            // ADX: its latest level only, with no second input.
            IndicatorKind.Adx => (
                LastFinite(Find(outputs, "Adx")?.Values),
                null),
            _ => (LastFinite(outputs[0].Values), null),
        };

    private static IndicatorOutput? Find(IReadOnlyList<IndicatorOutput> outputs, string key) =>
        outputs.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.Ordinal));

    private static double? Value(IReadOnlyList<IndicatorOutput> outputs, string key) =>
        LastFinite(Find(outputs, key)?.Values);

    /// <summary>The last finite value, skipping trailing NaN/Infinity; null if none.</summary>
    private static double? LastFinite(double[]? values)
    {
        if (values is null)
        {
            return null;
        }

        // Scanning back from the end skips trailing warm-up or gap values such as NaN or Infinity.
        for (int i = values.Length - 1; i >= 0; i--)
        {
            if (double.IsFinite(values[i]))
            {
                return values[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The second-to-last finite value — the PREVIOUS bar's reading once <see cref="LastFinite"/>
    /// has taken the current one; null if there is only one (or none).
    /// </summary>
    private static double? PrevFinite(double[]? values)
    {
        if (values is null)
        {
            return null;
        }

        bool skippedLatest = false;
        // Non-finite entries are skipped both before and after the latest value. For [1, 2, NaN,
        // 3] this returns 2.
        for (int i = values.Length - 1; i >= 0; i--)
        {
            if (!double.IsFinite(values[i]))
            {
                continue;
            }

            if (skippedLatest)
            {
                return values[i];
            }

            skippedLatest = true;
        }

        return null;
    }
}
