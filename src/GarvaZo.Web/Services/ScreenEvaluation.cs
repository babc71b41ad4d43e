using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// One criterion leaf's shortfall, as <see cref="ScreenSerialization.Materialize(ScreenDefinition)"/>
/// found it.
/// </summary>
/// <param name="Index">Zero-based index into <see cref="ScreenGroup.Children"/>.</param>
/// <param name="Problem">The shortfall itself.</param>
public sealed record CriterionReadability(int Index, CriterionProblem Problem)
{
    /// <summary>True when nothing about this criterion's shape had to be rebuilt.</summary>
    public bool Readable => Problem == CriterionProblem.None;
}

/// <summary>
/// Pure, browser-free evaluation of a stored screen against one symbol.
/// Consumes <see cref="ScreenDefinition"/> and <see cref="ScreenSymbolInput"/> only;
/// never knows how the bars were fetched.
/// </summary>
public static class ScreenEvaluator
{
    /// <summary>Tolerance relative to magnitude for <see cref="Eq(double,double)"/>.</summary>
    public const double RelativeEpsilon = 1e-9;

    /// <summary>Absolute tolerance floor, so near zero the relative test still decides.</summary>
    public const double AbsoluteEpsilon = 1e-12;

    /// <summary>
    /// Runs one stored screen against one symbol.
    ///
    /// <para>
    /// Every criterion is evaluated independently; the combined outcome is
    /// <see cref="ScreenOutcome.Match"/> only when every criterion met. No criterion
    /// short-circuits, so the per-criterion picture is complete even on a miss.
    /// </para>
    /// </summary>
    /// <param name="def">The stored screen.</param>
    /// <param name="input">History and fundamentals for the symbol.</param>
    /// <returns>
    /// One <see cref="SymbolScreenResult"/>, never <see langword="null"/>. When
    /// materialization says the screen cannot run, every criterion is reported
    /// <see cref="CriterionOutcome.InsufficientData"/> without touching data.
    /// </returns>
    public static SymbolScreenResult Evaluate(
        ScreenDefinition def,
        ScreenSymbolInput input)
    {
        // A null input still gets a result, with an empty symbol.
        var symbol = input?.Symbol ?? string.Empty;

        var m = ScreenSerialization.Materialize(def);
        var children = m.Screen.Root.Children;

        if (!m.CanRun)
        {
            // The root cannot be trusted, so no individual criterion claim stands.
            return AllInsufficient(symbol, children.Count);
        }

        var ctx = new EvalContext(m.BarRange, input);

        var results = new List<CriterionResult>(children.Count);
        for (var i = 0; i < children.Count; i++)
        {
            results.Add(EvaluateCriterion(children[i], i, ctx));
        }

        return new SymbolScreenResult(symbol, Combine(results), results);
    }

    /// <summary>
    /// Combines per-criterion outcomes: no criteria or any insufficient criterion
    /// gives <see cref="ScreenOutcome.Neutral"/>, any unmet criterion
    /// <see cref="ScreenOutcome.NoMatch"/>, otherwise <see cref="ScreenOutcome.Match"/>.
    /// </summary>
    static ScreenOutcome Combine(IReadOnlyList<CriterionResult> results)
    {
        // An empty screen is Neutral, never a vacuous Match.
        if (results.Count == 0)
        {
            return ScreenOutcome.Neutral;
        }

        var anyFail = false;
        foreach (var result in results)
        {
            // Insufficient data outranks a miss: one undecidable criterion makes the whole screen
            // Neutral even when another criterion failed.
            if (result.Outcome == CriterionOutcome.InsufficientData)
            {
                return ScreenOutcome.Neutral;
            }

            if (result.Outcome == CriterionOutcome.NotMet)
            {
                anyFail = true;
            }
        }

        return anyFail ? ScreenOutcome.NoMatch : ScreenOutcome.Match;
    }

    /// <summary>
    /// Every criterion reported <see cref="CriterionOutcome.InsufficientData"/> without
    /// consuming input, for a definition that cannot run.
    /// </summary>
    static SymbolScreenResult AllInsufficient(string symbol, int count)
    {
        var results = new List<CriterionResult>(count);
        for (var i = 0; i < count; i++)
        {
            results.Add(new CriterionResult(i, CriterionOutcome.InsufficientData, null, null, null));
        }

        return new SymbolScreenResult(symbol, ScreenOutcome.Neutral, results);
    }

    // ------------------------------------------------------------------------
    // One criterion leaf.
    // ------------------------------------------------------------------------

    static CriterionResult EvaluateCriterion(ScreenCriterion criterion, int index, EvalContext ctx)
    {
        var insufficient = new CriterionResult(index, CriterionOutcome.InsufficientData, null, null, null);

        // Operator names match case-sensitively; an unknown name makes only this criterion
        // insufficient.
        if (!Enum.TryParse<ScreenOperator>(criterion.Op, ignoreCase: false, out var op))
        {
            return insufficient;
        }

        var left = Resolve(criterion.Left, ctx);
        var right = Resolve(criterion.Right, ctx);

        if (!left.Ok || !right.Ok)
        {
            return insufficient;
        }

        var streak = op is ScreenOperator.RoseFor or ScreenOperator.FellFor;
        var crossing = op is ScreenOperator.CrossedAbove or ScreenOperator.CrossedBelow;
        // One series operand is enough to walk bars; a scalar on the other side gives the same
        // value at every bar.
        var streamed = left.Series is not null || right.Series is not null;

        if (streak)
        {
            // FellFor/RoseFor need a series on the left and take their bar count
            // from a scalar right operand.
            if (left.Series is null ||
                right.Scalar is not { } countScalar)
            {
                return insufficient;
            }

            // The bar count is rounded from a scalar, so 2.6 gives 3; a result under one cannot
            // form a streak.
            var count = (int)Math.Round(countScalar);
            if (count < 1)
            {
                return insufficient;
            }

            return EvaluateStreak(criterion, index, ctx, in left, count, op == ScreenOperator.FellFor);
        }

        if (!streamed)
        {
            // Two scalars: a crossing has no earlier value to compare against.
            if (crossing)
            {
                return insufficient;
            }

            var l = left.Scalar!.Value;
            var r = right.Scalar!.Value;
            // The previous values are unused for non-crossing operators, so zeros are passed.
            var met = Test(op, l, r, 0, 0);

            return new CriterionResult(
                index,
                met ? CriterionOutcome.Met : CriterionOutcome.NotMet,
                l, r, null);
        }

        // Reached only when at least one side is a series, and a series resolves only with usable
        // bars, so zero bars means no data.
        var barCount = ctx.BarCount;
        if (barCount == 0)
        {
            return insufficient;
        }

        // Without a Within window only the latest bar is tested.
        var windowStart = criterion.Within is { } within
            ? Math.Max(0, barCount - within)
            : barCount - 1;

        // Crossings read the bar before each tested bar, so they never start at bar zero.
        var start = crossing ? Math.Max(windowStart, 1) : windowStart;
        // Reached when a crossing has only one bar, or when Within is zero or negative, which puts
        // the window start at or past the newest bar.
        if (start > barCount - 1)
        {
            return insufficient;
        }

        CriterionResult? firstDecidable = null;

        // Walks from the newest bar backward, so a Met result reports the most recent bar that
        // satisfied the test.
        for (var i = barCount - 1; i >= start; i--)
        {
            var l = ValueAt(in left, i);
            var r = ValueAt(in right, i);
            var lPrev = crossing ? ValueAt(in left, i - 1) : 0d;
            var rPrev = crossing ? ValueAt(in right, i - 1) : 0d;

            if (double.IsFinite(l) && double.IsFinite(r))
            {
                // A crossing also needs finite values on the previous bar.
                if (!crossing || (double.IsFinite(lPrev) && double.IsFinite(rPrev)))
                {
                    // Only the newest decidable bar is kept, so a miss reports the latest
                    // comparable values and not an older bar.
                    firstDecidable ??= new CriterionResult(
                        index, CriterionOutcome.NotMet, l, r, ctx.DateAt(i));

                    if (Test(op, l, r, lPrev, rPrev))
                    {
                        return new CriterionResult(
                            index, CriterionOutcome.Met, l, r, ctx.DateAt(i));
                    }
                }
            }
        }

        // Nothing decidable in the window: every bar supplied a NaN operand.
        return firstDecidable ?? insufficient;
    }

    /// <summary>
    /// <see cref="ScreenOperator.RoseFor"/>/<see cref="ScreenOperator.FellFor"/>:
    /// walks end bars from the newest backward through the window and looks for one
    /// preceded by <c>count</c> strictly monotonic steps. The newest end bar whose
    /// steps are all finite is reported when none holds.
    /// </summary>
    static CriterionResult EvaluateStreak(
        ScreenCriterion criterion, int index, EvalContext ctx, in Operand left, int count, bool falling)
    {
        var insufficient = new CriterionResult(index, CriterionOutcome.InsufficientData, null, null, null);

        var barCount = ctx.BarCount;
        if (barCount == 0)
        {
            return insufficient;
        }

        var windowStart = criterion.Within is { } within
            ? Math.Max(0, barCount - within)
            : barCount - 1;
        // The first end bar must have count earlier bars behind it, so the floor is at least
        // count. Example: 10 bars, Within 3, count 5 gives floor max(7,5)=7, testing end bars 9, 8
        // and 7.
        var floor = Math.Max(windowStart, count);
        if (floor > barCount - 1)
        {
            return insufficient;
        }

        CriterionResult? firstDecidable = null;

        for (var e = barCount - 1; e >= floor; e--)
        {
            var end = ValueAt(in left, e);
            // The bar count steps back must be finite before the inner walk runs; with an offset
            // series this bar can fall before the series start and read NaN.
            var lag = ValueAt(in left, e - count);

            if (double.IsFinite(end) && double.IsFinite(lag))
            {
                var allFinite = true;
                var allSteps = true;

                for (var k = 0; k < count; k++)
                {
                    var current = ValueAt(in left, e - k);
                    var previous = ValueAt(in left, e - k - 1);

                    if (!double.IsFinite(current) || !double.IsFinite(previous))
                    {
                        allFinite = false;
                        break;
                    }

                    // Rising: each bar strictly above the one before it; falling: strictly below.
                    if (falling ? !Gt(previous, current) : !Lt(previous, current))
                    {
                        allSteps = false;
                        break;
                    }
                }

                if (allFinite)
                {
                    // The reported values are the lag value and the end value, so the result shows
                    // the whole move rather than the last step.
                    firstDecidable ??= new CriterionResult(
                        index, CriterionOutcome.NotMet, lag, end, ctx.DateAt(e));

                    if (allSteps)
                    {
                        return new CriterionResult(
                            index, CriterionOutcome.Met, lag, end, ctx.DateAt(e));
                    }
                }
            }
        }

        return firstDecidable ?? insufficient;
    }

    /// <summary>
    /// The operand's value at a bar index: a scalar operand gives its value at every
    /// bar; a series is read shifted back by <see cref="Operand.Offset"/>, NaN outside it.
    /// </summary>
    static double ValueAt(in Operand operand, int index)
    {
        var series = operand.Series;
        if (series is null)
        {
            // Reached only for a scalar operand, which always has Scalar set by FromScalar.
            return operand.Scalar!.Value;
        }

        // An offset of n reads the value n bars earlier, so the first n bars have no value and
        // give NaN.
        var shifted = index - operand.Offset;
        if (shifted < 0 || shifted >= series.Length)
        {
            return double.NaN;
        }

        return series[shifted];
    }

    /// <summary>
    /// One operand, resolved once before the bar loop so the loop only indexes
    /// arrays. Exactly one of <see cref="Series"/>/<see cref="Scalar"/> is set on
    /// success; <see cref="Ok"/> false means the operand cannot be supplied.
    /// <see cref="Offset"/> is the bar shift of a series operand.
    /// </summary>
    readonly record struct Operand(bool Ok, double[]? Series, double? Scalar, int Offset)
    {
        public static readonly Operand Unavailable = new(false, null, null, 0);

        public static Operand FromScalar(double v) => new(true, null, v, 0);

        public static Operand FromSeries(double[] v, int offset) => new(true, v, null, offset);
    }

    /// <summary>
    /// <see cref="ScreenOperand.Offset"/>'s bar offset: absent or non-positive means no shift.
    /// </summary>
    static int OffsetOf(ScreenOperand operand)
        => operand.Offset is { } n && n > 0 ? n : 0;

    /// <summary>
    /// Resolves one operand exactly once, before the bar loop. Anything that cannot
    /// be supplied — missing operand record, unknown type, absent fundamental,
    /// unknown indicator output, unusable bars — comes back
    /// <see cref="Operand.Unavailable"/>, so the caller reports insufficient data.
    /// </summary>
    static Operand Resolve(ScreenOperand? operand, EvalContext ctx)
    {
        if (operand is null)
        {
            return Operand.Unavailable;
        }

        if (!Enum.TryParse<ScreenOperandType>(operand.Type, ignoreCase: false, out var type))
        {
            return Operand.Unavailable;
        }

        switch (type)
        {
            case ScreenOperandType.Constant:
            {
                // A missing or non-finite constant counts as unavailable, so non-finite numbers
                // never reach the comparisons.
                if (operand.Value is not { } c || !double.IsFinite(c))
                {
                    return Operand.Unavailable;
                }

                return Operand.FromScalar(c);
            }

            case ScreenOperandType.Fundamental:
            {
                var metric = FundamentalsCatalog.TryGet(operand.Metric);
                if (metric is null)
                {
                    return Operand.Unavailable;
                }

                if (metric.Value(ctx.Fundamentals) is not { } v)
                {
                    return Operand.Unavailable;
                }

                var d = (double)v;
                if (!double.IsFinite(d))
                {
                    return Operand.Unavailable;
                }

                return Operand.FromScalar(d);
            }

            case ScreenOperandType.Price:
            {
                // usable already encodes history presence, range match, and bar presence.
                if (!ctx.BarsUsable)
                {
                    return Operand.Unavailable;
                }

                if (!Enum.TryParse<PriceField>(operand.Field, ignoreCase: false, out var field))
                {
                    return Operand.Unavailable;
                }

                var bars = ctx.Bars;
                var series = field switch
                {
                    PriceField.Open => bars.Open,
                    PriceField.High => bars.High,
                    PriceField.Low => bars.Low,
                    PriceField.Close => bars.Close,
                    PriceField.Volume => bars.Volume,
                    _ => bars.Close,
                };

                return Operand.FromSeries(series, OffsetOf(operand));
            }

            case ScreenOperandType.Indicator:
            {
                if (!ctx.BarsUsable)
                {
                    return Operand.Unavailable;
                }

                // The IsDefined check rejects numeric strings that parse to values outside the
                // enum.
                if (!Enum.TryParse<IndicatorKind>(operand.Kind, ignoreCase: false, out var kind) ||
                    !Enum.IsDefined(kind))
                {
                    return Operand.Unavailable;
                }

                var output = operand.Output;
                if (string.IsNullOrEmpty(output))
                {
                    return Operand.Unavailable;
                }

                if (!IndicatorCatalog.OutputsOf(kind).Contains(output, StringComparer.Ordinal))
                {
                    return Operand.Unavailable;
                }

                var outputs = ctx.Outputs(kind, operand.Params);
                if (outputs.Count == 0)
                {
                    return Operand.Unavailable;
                }

                // The bar count is passed so the values can line up with the bars; any other
                // length is rejected below.
                var values = IndicatorOutputs.ValuesOf(outputs, output, ctx.BarCount);

                // A mismatched series length would not line up with the bars.
                if (values.Length != ctx.BarCount)
                {
                    return Operand.Unavailable;
                }

                return Operand.FromSeries(values, OffsetOf(operand));
            }

            default:
                return Operand.Unavailable;
        }
    }

    /// <summary>
    /// Tolerance equality. Callers reject non-finite operands before reaching this.
    /// </summary>
    public static bool Eq(double a, double b)
    {
        var scale = Math.Max(Math.Abs(a), Math.Abs(b));
        var diff = Math.Abs(a - b);

        // The absolute floor decides near zero, where the relative bound of scale times 1e-9
        // shrinks to nothing. Example: 1e-13 against 0 is equal.
        if (diff <= AbsoluteEpsilon)
        {
            return true;
        }

        // Relative test: 100 and 100.00000005 differ by 5e-8, under 1e-7, so they are equal.
        return diff <= RelativeEpsilon * scale;
    }

    /// <summary>
    /// Gt and Lt exclude tolerance-equal pairs, so Above, Below and the crossings treat near-ties
    /// as neither above nor below.
    /// </summary>
    public static bool Gt(double a, double b) => !Eq(a, b) && a > b;

    public static bool Lt(double a, double b) => !Eq(a, b) && a < b;

    // ----------------------------------------------------------------------------
    // Single-bar predicates, all using the tolerance comparisons.
    // ----------------------------------------------------------------------------

    static bool Test(ScreenOperator op, double l, double r, double lPrev, double rPrev)
    {
        switch (op)
        {
            case ScreenOperator.Below:
                return Lt(l, r);
            case ScreenOperator.Above:
                return Gt(l, r);
            case ScreenOperator.Equals:
                return Eq(l, r);
            case ScreenOperator.CrossedAbove:
                // A crossing needs the previous bar not above and the current bar above. Starting
                // equal and ending above counts; staying above does not.
                return !Gt(lPrev, rPrev) && Gt(l, r);
            case ScreenOperator.CrossedBelow:
                return !Lt(lPrev, rPrev) && Lt(l, r);
            case ScreenOperator.FellFor:
            case ScreenOperator.RoseFor:
            default:
                // Streaks are walked by EvaluateStreak.
                return false;
        }
    }

    /// <summary>
    /// Per-symbol data for one evaluation: fundamentals, the bars when their range
    /// matches the screen's, and computed indicator outputs cached by parameters.
    /// </summary>
    sealed class EvalContext
    {
        private readonly IReadOnlyList<PriceBar> _bars;
        private readonly Dictionary<string, IReadOnlyList<IndicatorOutput>> _cache = new(StringComparer.Ordinal);

        public EvalContext(ChartRange range, ScreenSymbolInput? input)
        {
            Fundamentals = input?.Fundamentals;
            var history = input?.History;
            // Bars from a different range than the screen's are treated as absent, so every price
            // and indicator operand then resolves unavailable.
            var usable = history is not null && history.Range == range && history.Bars is { Count: > 0 };

            if (usable)
            {
                _bars = history!.Bars;
            }
            else
            {
                _bars = Array.Empty<PriceBar>();
            }

            // Bars and _bars always hold the same bars, so BarCount and DateAt agree on indexing.
            Bars = usable ? OhlcvArrays.From(_bars) : OhlcvArrays.Empty;
            BarsUsable = usable;
        }

        public FundamentalsSnapshot? Fundamentals { get; }

        public OhlcvArrays Bars { get; }

        public bool BarsUsable { get; }

        public int BarCount => Bars.Count;

        public DateTime? DateAt(int index)
        {
            // Out-of-range indices give a null date instead of throwing.
            if (index < 0 || index >= _bars.Count)
            {
                return null;
            }

            return _bars[index].DateUtc;
        }

        public IReadOnlyList<IndicatorOutput> Outputs(IndicatorKind kind, double[]? rawParams)
        {
            // Parameters are normalized before keying, so operands that differ only in raw
            // parameters share one computation.
            var normalized = ScreenSerialization.NormalizeParams(IndicatorCatalog.Get(kind), rawParams);
            var key = CacheKey(kind, normalized);

            if (_cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // Results are cached per kind and normalized parameters, so several criteria on the
            // same indicator compute it once per symbol.
            var computed = IndicatorOutputs.Compute(new IndicatorSpec(kind, normalized, 0), Bars);
            _cache[key] = computed;
            return computed;
        }

        static string CacheKey(IndicatorKind kind, double[] p)
        {
            var parts = new string[p.Length];
            for (var i = 0; i < p.Length; i++)
            {
                // Round-trip invariant formatting keeps distinct parameter values distinct in the
                // key, whatever the current culture.
                parts[i] = p[i].ToString("R", CultureInfo.InvariantCulture);
            }

            return $"{kind}|{string.Join(",", parts)}";
        }
    }
}
