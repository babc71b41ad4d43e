/*
 * Checks that the indicator catalog lists every IndicatorKind exactly once with a lesson, that
 * each indicator computes exactly its listed outputs from default parameters on realistic bars,
 * and that search finds entries by name and alias.
 */
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.Tests;

public class IndicatorCatalogTests
{
    /// <summary>
    /// Builds a deterministic random walk: seed 7 gives the same bars on every run, and each close
    /// moves between −1.92% and +2.08% of the one before, a slight upward drift.
    /// </summary>
    private static OhlcvArrays SyntheticBars(int count)
    {
        var rng = new Random(7);
        double[] open = new double[count], high = new double[count], low = new double[count], close = new double[count], volume = new double[count];
        var price = 100.0;
        for (var i = 0; i < count; i++)
        {
            open[i] = price;
            price *= 1 + (rng.NextDouble() - 0.48) * 0.04;
            close[i] = price;
            // High and low reach up to 1% beyond the open/close body, so high ≥ max(open, close)
            // and low ≤ min(open, close) on every bar.
            high[i] = Math.Max(open[i], close[i]) * (1 + rng.NextDouble() * 0.01);
            low[i] = Math.Min(open[i], close[i]) * (1 - rng.NextDouble() * 0.01);
            // Volume falls between 0.5 and 1.5 million.
            volume[i] = 1e6 * (0.5 + rng.NextDouble());
        }
        return new OhlcvArrays(open, high, low, close, volume);
    }

    [Fact]
    public void EveryKind_HasOneEntryAndALesson()
    {
        var kinds = Enum.GetValues<IndicatorKind>();
        Assert.Equal(kinds.Length, IndicatorCatalog.All.Count);
        Assert.Equal(kinds.Length, IndicatorCatalog.All.Select(i => i.Kind).Distinct().Count());
        Assert.All(kinds, k =>
        {
            Assert.Equal(k, IndicatorCatalog.Get(k).Kind);
            Assert.True(IndicatorEducation.HasLesson(k), $"{k} has no lesson");
        });
    }

    [Fact]
    public void Compute_WithDefaults_EmitsOutputsOfKeys_WithFiniteLastValues()
    {
        // 300 bars give the default lookbacks room to warm up, so the last value of each output
        // can be required to be finite.
        var bars = SyntheticBars(300);
        foreach (var info in IndicatorCatalog.All)
        {
            var outputs = IndicatorOutputs.Compute(new IndicatorSpec(info.Kind, info.DefaultParams(), 0), bars);
            // Output keys must match OutputsOf in content and in order.
            Assert.Equal(IndicatorCatalog.OutputsOf(info.Kind), outputs.Select(o => o.Key).ToList());
            Assert.All(outputs, o => Assert.True(double.IsFinite(o.Values[^1]), $"{info.Kind}.{o.Key} = {o.Values[^1]}"));
        }
    }

    [Fact]
    public void Search_FindsByNameAndAlias()
    {
        Assert.Equal(IndicatorKind.Sma, IndicatorCatalog.Search("sma").First().Kind);
        Assert.Equal(IndicatorKind.BollingerBands, IndicatorCatalog.Search("BB").First().Kind);
        Assert.Contains(IndicatorCatalog.Search("relative strength"), i => i.Kind == IndicatorKind.Rsi);
        Assert.Contains(IndicatorCatalog.Search("williamsr"), i => i.Kind == IndicatorKind.WilliamsR);
        Assert.Empty(IndicatorCatalog.Search("zzz"));
        // The query is normalized first, so a padded, capitalized word is expected to match MACD's
        // entry.
        Assert.True(IndicatorCatalog.Matches(IndicatorCatalog.Get(IndicatorKind.Macd), IndicatorCatalog.NormalizeQuery(" Convergence ")));
    }
}
