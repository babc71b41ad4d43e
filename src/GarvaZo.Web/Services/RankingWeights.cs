using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// The shared, embeddable way to carry the ranking model's factor weights in a URL
/// — a single canonical comma-separated 0-100 whole-number per factor, in the FIXED
/// <see cref="Order"/> below. Every recipient runs the identical pipeline, so the weights are
/// the only thing a link has to carry: this codec turns them into a short string
/// (<c>?weights=…</c>) and back. Deliberately PURE and side-effect free so it is unit-testable
/// without a page — <see cref="Models.RankingModel.WeightOf"/> remains the single source of
/// the default mix.
/// </summary>
public static class RankingWeights
{
    /// <summary>
    /// Canonical factor order for the comma-separated weights vector. DECLARED
    /// parameter order — Value, Income, Momentum, Quality, Stability, Profitability, Financial
    /// health, Growth — which is deliberately NOT <see cref="RankingFactor"/> enum order: the
    /// Rankings picker lists the factors this way and the URL vector follows the same order,
    /// so a <c>weights=</c> vector reads left-to-right exactly as the sliders do.
    /// Fixed, so two links to the same model always agree.
    /// </summary>
    public static readonly IReadOnlyList<RankingFactor> Order =
    [
        RankingFactor.Value, RankingFactor.Income, RankingFactor.Momentum, RankingFactor.Quality,
        RankingFactor.Stability, RankingFactor.Profitability, RankingFactor.FinancialHealth, RankingFactor.Growth,
    ];

    /// <summary>Default whole-number percentages in <see cref="Order"/> form — the no-<c>?weights=</c> vector.</summary>
    public static int[] Defaults() => Order.Select(f => (int)Math.Round(RankingModel.WeightOf(f) * 100)).ToArray();

    /// <summary>
    /// Parse a <c>?weights=</c> value back into the weight vector in <see cref="Order"/> form.
    /// Tolerant: a missing value, or any entry that does not parse as a finite non-negative number
    /// (a mangled or invented link), yields the DEFAULT model — never a thrown error, never a
    /// malformed mix; factors beyond a short vector keep their defaults. It need not sum to 100
    /// (the reweighting normalises), and the values are returned UNCLAMPED — a 0 stays 0, a
    /// factor muted to zero is a genuine zero.
    /// </summary>
    public static Dictionary<RankingFactor, double> Parse(string? csv)
    {
        // This starts from the rounded default percentages, so any rejected input falls back to
        // exactly the default mix.
        double[] vector = Defaults().Select(v => (double)v).ToArray();
        if (!string.IsNullOrWhiteSpace(csv))
        {
            string[] parts = csv.Split(',');
            // Entries beyond the eight factors are ignored. A shorter vector fills only the
            // leading factors, so "40,20" sets Value 40 and Income 20 and leaves the rest at their
            // defaults.
            int n = Math.Min(parts.Length, Order.Count);
            // The parse works on a copy, so a failure partway through leaves the defaults
            // untouched.
            var parsed = (double[])vector.Clone();
            bool ok = true;
            for (int i = 0; i < n; i++)
            {
                // Invariant culture keeps "12.5" meaning the same for every visitor. A negative
                // number, "NaN" (which fails w >= 0), or an infinity is rejected.
                if (double.TryParse(parts[i], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double w) && w >= 0 && double.IsFinite(w))
                {
                    parsed[i] = w;
                }
                else
                {
                    // One bad entry discards the whole vector, including entries that parsed
                    // before it. The result is either the full link or the full default, never a
                    // mix of the two.
                    ok = false;
                    break;
                }
            }
            if (ok)
            {
                vector = parsed;
            }
        }

        var weights = new Dictionary<RankingFactor, double>();
        // The dictionary is keyed through Order, so the position in the link decides the factor,
        // not enum order.
        for (int i = 0; i < Order.Count; i++)
        {
            weights[Order[i]] = vector[i];
        }
        return weights;
    }

    /// <summary>The canonical shared form: the comma-separated whole-number vector in <see cref="Order"/>.</summary>
    public static string ToQuery(IReadOnlyList<int> weights) => string.Join(",", weights);
}
