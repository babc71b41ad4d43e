/*
 * Turns a list of price bars into five aligned double arrays, then maps an indicator spec's kind
 * to one engine call and wraps what it returns as keyed, named series. OhlcvArrays.From is meant
 * to run first. Compute reads the spec's parameters by position and hands the matching price
 * arrays to the engine. The One and Band helpers fix the key names for single-line and three-line
 * results. ValuesOf lets a caller pull one series back out by key, and it gives an all-NaN series
 * when the key isn't there, so a chart always gets an array of the requested length.
 */
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>One plottable series produced by an indicator computation. <paramref name="Key" /> drives styling on
/// the chart; <paramref name="Name" /> labels it in the indicator's settings panel.</summary>
public sealed record IndicatorOutput(string Key, string Name, double[] Values);

/// <summary>The OHLCV input an indicator computation reads from, as parallel aligned arrays.</summary>
public sealed record OhlcvArrays(double[] Open, double[] High, double[] Low, double[] Close, double[] Volume)
{
    /// <summary>
    /// A single shared instance with zero-length arrays. From returns it for both null and empty
    /// input, so callers can get this same object back many times; with no elements, nothing in it
    /// can be overwritten.
    /// </summary>
    public static readonly OhlcvArrays Empty = new([], [], [], [], []);

    /// <summary>
    /// The count comes from Close alone. The constructor doesn't compare the five lengths, so
    /// alignment depends on the arrays being built together, as From does.
    /// </summary>
    public int Count => Close.Length;

    /// <summary>
    /// Price fields go through an explicit cast to double, while Volume is assigned directly. This
    /// means Volume's type must convert to double implicitly.
    /// </summary>
    public static OhlcvArrays From(IReadOnlyList<PriceBar>? bars)
    {
        // A null list and an empty list both end up as count 0 and return Empty. Testing bars for
        // null again in the if lets the compiler treat bars as non-null inside the loop.
        var count = bars?.Count ?? 0;
        if (bars == null || count == 0)
        {
            return Empty;
        }

        var open = new double[count];
        var high = new double[count];
        var low = new double[count];
        var close = new double[count];
        var volume = new double[count];
        // One pass fills all five arrays at the same index. So index i in every array describes
        // bars[i], and that alignment is what each engine kernel reads across arrays.
        for (var i = 0; i < count; i++)
        {
            var bar = bars[i];
            open[i] = (double)bar.Open;
            high[i] = (double)bar.High;
            low[i] = (double)bar.Low;
            close[i] = (double)bar.Close;
            volume[i] = bar.Volume;
        }

        return new OhlcvArrays(open, high, low, close, volume);
    }
}

/// <summary>Computes every indicator: dispatches an <see cref="IndicatorSpec" /> to the static
/// <see cref="IndicatorEngine" /> kernels (no port of the maths), returning one or more plottable
/// <see cref="IndicatorOutput" /> series.</summary>
public static class IndicatorOutputs
{
    /// <summary>
    /// A null spec or null bars gives an empty list rather than an exception. Any kind the switch
    /// doesn't handle also ends with an empty list. The index passed to IntParam or DoubleParam is
    /// the position in the spec's parameter list, so each case's indices must match how that kind
    /// lays out its parameters.
    /// </summary>
    public static IReadOnlyList<IndicatorOutput> Compute(IndicatorSpec? spec, OhlcvArrays? bars)
    {
        if (spec == null || bars == null)
        {
            return [];
        }

        // These locals only alias the arrays already held by bars; nothing is copied. Each kernel
        // receives the same array instances the caller supplied.
        var open = bars.Open;
        var high = bars.High;
        var low = bars.Low;
        var close = bars.Close;
        var volume = bars.Volume;

        // Every case returns straight away, so no case falls through. The Key strings set here are
        // the exact, case-sensitive values ValuesOf later searches for.
        switch (spec.Kind)
        {
            // ---- Line overlays ----
            case IndicatorKind.Sma:
                // The first argument of One is the lookup key and the second is the label shown to
                // the user; for example, Rma is keyed "Rma" but labelled "Wilder MA".
                return One("Sma", "SMA", IndicatorEngine.Sma(close, spec.IntParam(0)));
            case IndicatorKind.Ema:
                return One("Ema", "EMA", IndicatorEngine.Ema(close, spec.IntParam(0)));
            case IndicatorKind.Wma:
                return One("Wma", "WMA", IndicatorEngine.Wma(close, spec.IntParam(0)));
            case IndicatorKind.Rma:
                return One("Rma", "Wilder MA", IndicatorEngine.Rma(close, spec.IntParam(0)));
            case IndicatorKind.Dema:
                return One("Dema", "DEMA", IndicatorEngine.Dema(close, spec.IntParam(0)));
            case IndicatorKind.Tema:
                return One("Tema", "TEMA", IndicatorEngine.Tema(close, spec.IntParam(0)));
            case IndicatorKind.Trima:
                return One("Trima", "TRIMA", IndicatorEngine.Trima(close, spec.IntParam(0)));
            case IndicatorKind.Kama:
                // KAMA takes three integer parameters, read from positions 0, 1 and 2 in that
                // order.
                return One("Kama", "KAMA", IndicatorEngine.Kama(close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2)));
            case IndicatorKind.T3:
                // T3 mixes types: an integer at position 0 and a double factor at position 1,
                // which must not be rounded.
                return One("T3", "T3", IndicatorEngine.T3(close, spec.IntParam(0), spec.DoubleParam(1)));
            case IndicatorKind.Vwma:
                return One("Vwma", "VWMA", IndicatorEngine.Vwma(close, volume, spec.IntParam(0)));
            case IndicatorKind.TypicalPrice:
                // The three derived-price series take no spec parameters; any values stored in the
                // spec are ignored for them.
                return One("TypicalPrice", "Typical Price", IndicatorEngine.TypicalPrice(high, low, close));
            case IndicatorKind.MedianPrice:
                return One("MedianPrice", "Median Price", IndicatorEngine.MedianPrice(high, low));
            case IndicatorKind.WeightedClose:
                return One("WeightedClose", "Weighted Close", IndicatorEngine.WeightedClose(high, low, close));
            case IndicatorKind.LinearRegression:
                return One("LinearRegression", "Lin Reg", IndicatorEngine.LinRegLine(close, spec.IntParam(0)));
            case IndicatorKind.Tsf:
                return One("Tsf", "TSF", IndicatorEngine.Tsf(close, spec.IntParam(0)));
            case IndicatorKind.ParabolicSar:
                // Both Parabolic SAR parameters are read as doubles, because rounding them to
                // integers would destroy small fractional settings.
                return One("ParabolicSar", "Parabolic SAR",
                    IndicatorEngine.ParabolicSar(high, low, spec.DoubleParam(0), spec.DoubleParam(1)));

            // ---- Band overlays ----
            case IndicatorKind.BollingerBands:
            {
                // Bollinger's tuple comes back as middle, upper, lower, and is passed to Band in
                // that same order.
                var (middle, upper, lower) = IndicatorEngine.Bollinger(close, spec.IntParam(0), spec.DoubleParam(1));
                return Band(middle, upper, lower);
            }
            case IndicatorKind.Keltner:
            {
                var (middle, upper, lower) = IndicatorEngine.Keltner(
                    high, low, close, spec.IntParam(0), spec.IntParam(1), spec.DoubleParam(2));
                return Band(middle, upper, lower);
            }
            case IndicatorKind.Donchian:
            {
                // Donchian's tuple order is upper, middle, lower, unlike the other band kernels.
                // The deconstruction names follow that order, and Band then receives middle first.
                // Renaming these variables by position alone would put the wrong labels on the
                // lines.
                var (upper, middle, lower) = IndicatorEngine.Donchian(high, low, spec.IntParam(0));
                return Band(middle, upper, lower);
            }
            case IndicatorKind.MaEnvelope:
            {
                // The envelope width is stored as a percentage and handed to the kernel as a
                // fraction. For example, a setting of 2.5 becomes 2.5 / 100 = 0.025.
                var (middle, upper, lower) = IndicatorEngine.MaEnvelope(close, spec.IntParam(0), spec.DoubleParam(1) / 100d);
                return Band(middle, upper, lower);
            }
            case IndicatorKind.StandardErrorBands:
            {
                var (middle, upper, lower) = IndicatorEngine.StandardErrorBands(close, spec.IntParam(0), spec.DoubleParam(1));
                return Band(middle, upper, lower);
            }

            // ---- Oscillator lines ----
            case IndicatorKind.Rsi:
                return One("Rsi", "RSI", IndicatorEngine.Rsi(close, spec.IntParam(0)));
            case IndicatorKind.Macd:
            {
                var (macd, signal, histogram) = IndicatorEngine.Macd(
                    close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2));
                // MACD gives three series. PPO reuses the keys "Signal" and "Histogram", so a
                // lookup by those keys works the same way for either indicator.
                return
                [
                    new IndicatorOutput("Macd", "MACD", macd),
                    new IndicatorOutput("Signal", "Signal", signal),
                    new IndicatorOutput("Histogram", "Histogram", histogram)
                ];
            }
            case IndicatorKind.Stochastic:
            {
                var (k, d) = IndicatorEngine.Stochastic(
                    high, low, close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2));
                // Stochastic and StochRsi both use the keys "K" and "D", so code that reads %K or
                // %D doesn't need to tell them apart.
                return [new IndicatorOutput("K", "%K", k), new IndicatorOutput("D", "%D", d)];
            }
            case IndicatorKind.StochRsi:
            {
                var (k, d) = IndicatorEngine.StochRsi(
                    close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2), spec.IntParam(3));
                return [new IndicatorOutput("K", "%K", k), new IndicatorOutput("D", "%D", d)];
            }
            case IndicatorKind.WilliamsR:
                return One("WilliamsR", "%R", IndicatorEngine.WilliamsR(high, low, close, spec.IntParam(0)));
            case IndicatorKind.Cci:
                return One("Cci", "CCI", IndicatorEngine.Cci(high, low, close, spec.IntParam(0)));
            case IndicatorKind.Adx:
            {
                // ADX gives five series from a single period. The −DI label uses a Unicode minus
                // sign rather than a hyphen, while every key stays plain ASCII for lookup.
                var (plusDi, minusDi, dx, adx, adxr) = IndicatorEngine.Adx(high, low, close, spec.IntParam(0));
                return
                [
                    new IndicatorOutput("PlusDi", "+DI", plusDi),
                    new IndicatorOutput("MinusDi", "−DI", minusDi),
                    new IndicatorOutput("Dx", "DX", dx),
                    new IndicatorOutput("Adx", "ADX", adx),
                    new IndicatorOutput("Adxr", "ADXR", adxr)
                ];
            }
            case IndicatorKind.Aroon:
            {
                var (up, down, osc) = IndicatorEngine.Aroon(high, low, spec.IntParam(0));
                return
                [
                    new IndicatorOutput("Up", "Up", up),
                    new IndicatorOutput("Down", "Down", down),
                    new IndicatorOutput("Oscillator", "Aroon Osc", osc)
                ];
            }
            case IndicatorKind.AroonOscillator:
            {
                // The full Aroon computation still runs here; the up and down lines are thrown
                // away. The key "Oscillator" matches the one in the Aroon case, so the same lookup
                // works for both kinds.
                var (_, _, osc) = IndicatorEngine.Aroon(high, low, spec.IntParam(0));
                return One("Oscillator", "Aroon Osc", osc);
            }
            case IndicatorKind.Momentum:
                return One("Momentum", "Momentum", IndicatorEngine.Momentum(close, spec.IntParam(0)));
            case IndicatorKind.Roc:
                return One("Roc", "ROC", IndicatorEngine.Roc(close, spec.IntParam(0)));
            case IndicatorKind.Trix:
                return One("Trix", "TRIX", IndicatorEngine.Trix(close, spec.IntParam(0)));
            case IndicatorKind.Dpo:
                return One("Dpo", "DPO", IndicatorEngine.Dpo(close, spec.IntParam(0)));
            case IndicatorKind.Ppo:
            {
                var (ppo, signal, histogram) = IndicatorEngine.Ppo(
                    close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2));
                return
                [
                    new IndicatorOutput("Ppo", "PPO", ppo),
                    new IndicatorOutput("Signal", "Signal", signal),
                    new IndicatorOutput("Histogram", "Histogram", histogram)
                ];
            }
            case IndicatorKind.Apo:
                return One("Apo", "APO", IndicatorEngine.Apo(close, spec.IntParam(0), spec.IntParam(1)));
            case IndicatorKind.UltimateOscillator:
                return One("UltimateOscillator", "UO",
                    IndicatorEngine.UltimateOscillator(high, low, close,
                        spec.IntParam(0), spec.IntParam(1), spec.IntParam(2)));
            case IndicatorKind.Tsi:
            {
                var (tsi, signal) = IndicatorEngine.Tsi(
                    close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2));
                return [new IndicatorOutput("Tsi", "TSI", tsi), new IndicatorOutput("Signal", "Signal", signal)];
            }
            case IndicatorKind.Kst:
            {
                // KST is the only multi-line case given no spec parameters; just the close array
                // is passed.
                var (kst, signal) = IndicatorEngine.Kst(close);
                return [new IndicatorOutput("Kst", "KST", kst), new IndicatorOutput("Signal", "Signal", signal)];
            }
            case IndicatorKind.Coppock:
                return One("Coppock", "Coppock",
                    IndicatorEngine.Coppock(close, spec.IntParam(0), spec.IntParam(1), spec.IntParam(2)));
            case IndicatorKind.Fisher:
            {
                var (fisher, trigger) = IndicatorEngine.FisherTransform(high, low, spec.IntParam(0));
                // The Fisher transform reads only high and low, plus the period at position 0.
                return [new IndicatorOutput("Fisher", "Fisher", fisher), new IndicatorOutput("Trigger", "Trigger", trigger)];
            }
            case IndicatorKind.BalanceOfPower:
                // Balance of Power is one of the few kinds that read the open array.
                return One("BalanceOfPower", "BOP", IndicatorEngine.BalanceOfPower(open, high, low, close));
            case IndicatorKind.ElderRay:
            {
                var (bull, bear) = IndicatorEngine.ElderRay(high, low, close, spec.IntParam(0));
                return [new IndicatorOutput("Bull", "Bull", bull), new IndicatorOutput("Bear", "Bear", bear)];
            }
            case IndicatorKind.Qstick:
                // Qstick reads open and close together with a period.
                return One("Qstick", "Qstick", IndicatorEngine.Qstick(open, close, spec.IntParam(0)));
            case IndicatorKind.Vhf:
                return One("Vhf", "VHF", IndicatorEngine.Vhf(close, spec.IntParam(0)));
            case IndicatorKind.MassIndex:
                return One("MassIndex", "Mass Index",
                    IndicatorEngine.MassIndex(high, low, spec.IntParam(0), spec.IntParam(1)));
            case IndicatorKind.Vortex:
            {
                var (plusVi, minusVi) = IndicatorEngine.Vortex(high, low, close, spec.IntParam(0));
                return [new IndicatorOutput("PlusVi", "+VI", plusVi), new IndicatorOutput("MinusVi", "−VI", minusVi)];
            }

            // ---- Volatility lines ----
            case IndicatorKind.Atr:
                return One("Atr", "ATR", IndicatorEngine.Atr(high, low, close, spec.IntParam(0)));
            case IndicatorKind.Natr:
                return One("Natr", "NATR", IndicatorEngine.Natr(high, low, close, spec.IntParam(0)));
            case IndicatorKind.TrueRange:
                return One("TrueRange", "True Range", IndicatorEngine.TrueRange(high, low, close));
            case IndicatorKind.StdDev:
                return One("StdDev", "Std Dev", IndicatorEngine.StdDev(close, spec.IntParam(0)));
            case IndicatorKind.ChaikinVolatility:
                return One("ChaikinVolatility", "Chaikin Vol",
                    IndicatorEngine.ChaikinVolatility(high, low, spec.IntParam(0), spec.IntParam(1)));

            // ---- Volume lines ----
            case IndicatorKind.Obv:
                // OBV, A/D, PVI and NVI take no spec parameters, only price and volume arrays.
                return One("Obv", "OBV", IndicatorEngine.Obv(close, volume));
            case IndicatorKind.Mfi:
                return One("Mfi", "MFI", IndicatorEngine.Mfi(high, low, close, volume, spec.IntParam(0)));
            case IndicatorKind.ChaikinAd:
                return One("ChaikinAd", "A/D", IndicatorEngine.ChaikinAd(high, low, close, volume));
            case IndicatorKind.ChaikinOscillator:
                return One("ChaikinOscillator", "Chaikin Osc",
                    IndicatorEngine.ChaikinOscillator(high, low, close, volume,
                        spec.IntParam(0), spec.IntParam(1)));
            case IndicatorKind.ChaikinMoneyFlow:
                return One("ChaikinMoneyFlow", "CMF",
                    IndicatorEngine.ChaikinMoneyFlow(high, low, close, volume, spec.IntParam(0)));
            case IndicatorKind.VolumeOscillator:
                // The volume oscillator reads volume alone, with two integer periods at positions
                // 0 and 1.
                return One("VolumeOscillator", "Vol Osc",
                    IndicatorEngine.VolumeOscillator(volume, spec.IntParam(0), spec.IntParam(1)));
            case IndicatorKind.EaseOfMovement:
                return One("EaseOfMovement", "EMV",
                    IndicatorEngine.EaseOfMovement(high, low, volume, spec.IntParam(0)));
            case IndicatorKind.ForceIndex:
                return One("ForceIndex", "Force Index",
                    IndicatorEngine.ForceIndex(close, volume, spec.IntParam(0)));
            case IndicatorKind.Pvi:
                return One("Pvi", "PVI", IndicatorEngine.Pvi(close, volume));
            case IndicatorKind.Nvi:
                return One("Nvi", "NVI", IndicatorEngine.Nvi(close, volume));
            case IndicatorKind.Sentimentum:
                return One("Sentimentum", "Sentimentum",
                    IndicatorEngine.Sentimentum(close, volume, spec.IntParam(0)));
        }

        // Reached only when a kind has no case above. The caller gets an empty list, and ValuesOf
        // on that list gives all-NaN series.
        return [];
    }

    /// <summary>Returns the named series from an indicator's computed outputs, or an all-NaN series of
    /// <paramref name="length" /> bars when the key is absent.</summary>
    public static double[] ValuesOf(IReadOnlyList<IndicatorOutput>? outputs, string key, int length)
    {
        // A null outputs list skips the search and goes straight to the NaN fallback. Keys are
        // matched ordinally and case-sensitively, so "signal" does not find "Signal". The first
        // match wins, and the array returned is the stored instance itself.
        if (outputs != null)
        {
            foreach (var output in outputs)
            {
                if (string.Equals(output.Key, key, StringComparison.Ordinal))
                {
                    return output.Values;
                }
            }
        }

        // A negative length is clamped to zero rather than throwing. For example, length 3 gives
        // [NaN, NaN, NaN] and length -2 gives an empty array. The length only applies on this
        // fallback path; a found series is returned whatever its size.
        var blank = new double[length < 0 ? 0 : length];
        Array.Fill(blank, double.NaN);
        return blank;
    }

    /// <summary>
    /// Wraps one kernel result as a one-element list so that every case in Compute returns the same
    /// type.
    /// </summary>
    private static IReadOnlyList<IndicatorOutput> One(string key, string name, double[] values) =>
        [new IndicatorOutput(key, name, values)];

    /// <summary>
    /// The three band series always come out in the order middle, upper, lower, with matching key
    /// and label, whichever kernel produced them.
    /// </summary>
    private static IReadOnlyList<IndicatorOutput> Band(double[] middle, double[] upper, double[] lower) =>
        [
            new IndicatorOutput("Middle", "Middle", middle),
            new IndicatorOutput("Upper", "Upper", upper),
            new IndicatorOutput("Lower", "Lower", lower)
        ];
}
