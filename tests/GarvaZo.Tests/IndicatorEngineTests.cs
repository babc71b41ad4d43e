/*
 * Pins the indicator formulas to small hand-worked series, with NaN marking bars still inside an
 * indicator's warm-up. Near compares element by element to six decimals and accepts NaN only where
 * NaN is expected, so each test checks the warm-up length along with the values.
 */
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.Tests;

public class IndicatorEngineTests
{
    private const double NaN = double.NaN;

    private static void Near(double[] expected, double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (var i = 0; i < expected.Length; i++)
        {
            if (double.IsNaN(expected[i])) Assert.True(double.IsNaN(actual[i]), $"index {i}: expected NaN, got {actual[i]}");
            else Assert.Equal(expected[i], actual[i], 6);
        }
    }

    [Fact]
    public void MovingAverages_SmaMean_EmaSeededWithSma()
    {
        double[] close = [2, 4, 6, 8, 12];
        // SMA of 3: (2+4+6)/3 = 4 at index 2, then (6+8+12)/3 = 26/3 at index 4.
        Near([NaN, NaN, 4, 6, 26 / 3.0], IndicatorEngine.Sma(close, 3));
        // EMA of 3 seeds with the SMA value 4, then uses α = 2/(3+1) = 0.5: 0.5×8 + 0.5×4 = 6,
        // then 0.5×12 + 0.5×6 = 9.
        Near([NaN, NaN, 4, 6, 9], IndicatorEngine.Ema(close, 3));
    }

    /// <summary>
    /// Wilder averages with period 2: the first gain 1 and loss 0 give 100; then gain (1+0)/2 = 0.5
    /// against loss (0+1)/2 = 0.5 gives 50; then 0.75 against 0.25 gives 75, and 0.875 against
    /// 0.125 gives 87.5.
    /// </summary>
    [Fact]
    public void Rsi_UsesWilderSmoothing()
    {
        // Gains 1,1,0,1,1 and losses 0,0,1,0,0: a plain N-bar average would give 100 at the end.
        Near([NaN, NaN, 100, 50, 75, 87.5], IndicatorEngine.Rsi([1, 2, 3, 2, 3, 4], 2));
    }

    [Fact]
    public void Macd_SignalStartsWhereMacdDoes()
    {
        // Fast EMA 2 (α = 2/3) runs 3, 5, 7, 31/3 and slow EMA 3 runs 4, 6, 9, so MACD is 1, 1,
        // 4/3. The signal, an EMA 2 of MACD, seeds at index 3 with mean 1, then moves to 2/3×4/3 +
        // 1/3×1 = 11/9, leaving a histogram of 1/9.
        var (macd, signal, histogram) = IndicatorEngine.Macd([2, 4, 6, 8, 12], 2, 3, 2);
        Near([NaN, NaN, 1, 1, 4 / 3.0], macd);
        Near([NaN, NaN, NaN, 1, 11 / 9.0], signal);
        Assert.Equal(1 / 9.0, histogram[4], 6);
    }

    [Fact]
    public void Bollinger_UsesPopulationDeviation_InMiddleUpperLowerOrder()
    {
        // The population deviation of 1, 2, 3 is √((1+0+1)/3); a sample deviation would divide by
        // 2.
        var (middle, upper, lower) = IndicatorEngine.Bollinger([1, 2, 3], 3, 2);
        var sd = Math.Sqrt(2 / 3.0);
        Near([NaN, NaN, 2], middle);
        Near([NaN, NaN, 2 + 2 * sd], upper);
        Near([NaN, NaN, 2 - 2 * sd], lower);
    }

    [Fact]
    public void Donchian_ReturnsUpperMiddleLower()
    {
        // Unlike Bollinger, the tuple is upper, middle, lower. At index 2 the two-bar window gives
        // highest high 5, lowest low 0.5 and middle 2.75.
        var (upper, middle, lower) = IndicatorEngine.Donchian([3, 5, 4], [1, 2, 0.5], 2);
        Near([NaN, 5, 5], upper);
        Near([NaN, 3, 2.75], middle);
        Near([NaN, 1, 0.5], lower);
    }

    [Fact]
    public void Adx_WilderDirectionalSystem()
    {
        double[] high = [10, 11, 12, 11.5, 13], low = [8, 9, 10, 9.5, 10], close = [9, 10.5, 11.5, 10, 12.5];
        // From bar 1 the true ranges are 2, 2, 2, 3, +DM is 1, 1, 0, 1.5 and −DM is 0, 0, 0.5, 0.
        // The first two-bar sums (4, 2, 0) give +DI 50; Wilder smoothing (prior − prior/2 +
        // current) then gives TR 4 and 5, for DI pairs 25/12.5 and 40/5.
        var (plusDi, minusDi, dx, adx, adxr) = IndicatorEngine.Adx(high, low, close, 2);
        Near([NaN, NaN, 50, 25, 40], plusDi);
        Near([NaN, NaN, 0, 12.5, 5], minusDi);
        Near([NaN, NaN, 100, 100 / 3.0, 700 / 9.0], dx);
        // ADX starts one bar after DX as the mean of the first two DX values, (100 + 100/3)/2 =
        // 200/3, then smooths to (200/3 + 700/9)/2 = 650/9. ADXR averages the ADX of bars 4 and 3.
        Near([NaN, NaN, NaN, 200 / 3.0, 650 / 9.0], adx);
        Assert.Equal((650 / 9.0 + 200 / 3.0) / 2, adxr[4], 6);
    }

    [Fact]
    public void Obv_AddsOnUpCloses_SubtractsOnDown()
    {
        // OBV starts at 0, and the unchanged close from 11 to 11 leaves it where it was.
        Near([0, 200, 200, -200, 300], IndicatorEngine.Obv([10, 11, 11, 10, 12], [100, 200, 300, 400, 500]));
    }

    [Fact]
    public void ParabolicSar_AcceleratesThenFlipsToPriorExtreme()
    {
        double[] high = [10, 11, 12, 12.5, 10, 9.5], low = [9, 10, 11, 11.5, 9, 8];
        var sar = IndicatorEngine.ParabolicSar(high, low, 0.02, 0.2);
        // Uptrend: 9 held by bar 0's low, then 9 + 0.04 × (12 − 9); bar 4 breaks below, so the SAR
        // flips above price to the uptrend's extreme, 12.5, which the next bar cannot pull lower.
        Near([NaN, 9, 9, 9.12, 12.5, 12.5], sar);
    }

    [Fact]
    public void ShortOrEmptyInput_AllNaN_NeverThrows()
    {
        // Each call below asks for a lookback longer than the data or a zero period, and must
        // return NaN of the input's length instead of throwing.
        double[] three = [1, 2, 3];
        Assert.All(IndicatorEngine.Sma(three, 10), v => Assert.True(double.IsNaN(v)));
        Assert.All(IndicatorEngine.Rsi(three, 14), v => Assert.True(double.IsNaN(v)));
        Assert.All(IndicatorEngine.Ema(three, 0), v => Assert.True(double.IsNaN(v)));
        Assert.Empty(IndicatorEngine.ParabolicSar([], [], 0.02, 0.2));

        // Every kind at its default parameters must keep each output's length equal to the bar
        // count, for three bars and for none.
        foreach (var kind in Enum.GetValues<IndicatorKind>())
        {
            var spec = new IndicatorSpec(kind, IndicatorCatalog.Get(kind).DefaultParams(), 0);
            Assert.All(IndicatorOutputs.Compute(spec, new OhlcvArrays(three, three, three, three, three)),
                o => Assert.Equal(3, o.Values.Length));
            Assert.All(IndicatorOutputs.Compute(spec, OhlcvArrays.Empty), o => Assert.Empty(o.Values));
        }
    }
}
