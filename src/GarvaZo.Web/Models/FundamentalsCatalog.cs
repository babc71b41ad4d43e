/*
 * Holds a fixed in-memory catalogue of fundamental metrics. Each entry ties an enum member to a
 * display name, category, unit, a selector that reads its value off a snapshot, and optional
 * aliases. Lookups work by enum through a dictionary built once from the list, or by an enum
 * identifier string through TryGet. Free-text search reduces the query to trimmed lowercase and to
 * a letters-and-digits form. It then ranks every entry against lowercase and collapsed forms of
 * its name and aliases, computed once up front. Search keeps catalogue order among equal ranks,
 * and Matches reuses the same scoring as a yes/no filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvaZo.Web.Models;

public sealed record FundamentalMetricInfo(
    FundamentalMetric Metric,
    string Name,
    FundamentalCategory Category,
    FundamentalUnit Unit,
    Func<FundamentalsSnapshot, decimal?> Selector,
    string[]? Aliases = null)
{
    /// <summary>
    /// Gives an empty array when no aliases were passed, so callers and the search index can
    /// enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> AliasList => Aliases ?? Array.Empty<string>();
    /// <summary>
    /// A null snapshot yields null without calling the selector; otherwise the selector's result,
    /// which may itself be null, is returned.
    /// </summary>
    public decimal? Value(FundamentalsSnapshot? snapshot) => snapshot is null ? null : Selector(snapshot);
}

public static class FundamentalsCatalog
{
    /// <summary>
    /// List order is the order All returns and the tie-break order within a rank in Search. Static
    /// initializers run in textual order, so this field must stay above _byMetric and _search,
    /// which read it.
    /// </summary>
    private static readonly IReadOnlyList<FundamentalMetricInfo> _all = new List<FundamentalMetricInfo>
    {
        new(FundamentalMetric.TrailingPe, "Trailing P/E", FundamentalCategory.Valuation, FundamentalUnit.Multiple, s => s.TrailingPe, new[] { "PE", "P/E", "Price to Earnings", "Trailing PE" }),
        new(FundamentalMetric.ForwardPe, "Forward P/E", FundamentalCategory.Valuation, FundamentalUnit.Multiple, s => s.ForwardPe, new[] { "Forward PE", "FPE" }),
        new(FundamentalMetric.PriceToBook, "Price / Book", FundamentalCategory.Valuation, FundamentalUnit.Multiple, s => s.PriceToBook, new[] { "PB", "P/B", "Price to Book" }),
        new(FundamentalMetric.PriceToSales, "Price / Sales", FundamentalCategory.Valuation, FundamentalUnit.Multiple, s => s.PriceToSales, new[] { "PS", "P/S", "Price to Sales" }),
        new(FundamentalMetric.EvToEbitda, "EV / EBITDA", FundamentalCategory.Valuation, FundamentalUnit.Multiple, s => s.EvToEbitda, new[] { "EV/EBITDA", "Enterprise Value to EBITDA" }),
        new(FundamentalMetric.GrossMargin, "Gross Margin", FundamentalCategory.Profitability, FundamentalUnit.Fraction, s => s.GrossMargin),
        new(FundamentalMetric.OperatingMargin, "Operating Margin", FundamentalCategory.Profitability, FundamentalUnit.Fraction, s => s.OperatingMargin, new[] { "Op Margin", "EBIT Margin" }),
        new(FundamentalMetric.NetMargin, "Net Margin", FundamentalCategory.Profitability, FundamentalUnit.Fraction, s => s.NetMargin, new[] { "Profit Margin", "Net Profit Margin" }),
        new(FundamentalMetric.ReturnOnEquity, "Return on Equity", FundamentalCategory.Profitability, FundamentalUnit.Fraction, s => s.ReturnOnEquity, new[] { "ROE" }),
        new(FundamentalMetric.ReturnOnAssets, "Return on Assets", FundamentalCategory.Profitability, FundamentalUnit.Fraction, s => s.ReturnOnAssets, new[] { "ROA" }),
        new(FundamentalMetric.RevenueGrowth, "Revenue Growth", FundamentalCategory.Growth, FundamentalUnit.Fraction, s => s.RevenueGrowth, new[] { "Sales Growth", "Top Line Growth" }),
        new(FundamentalMetric.EarningsGrowth, "Earnings Growth", FundamentalCategory.Growth, FundamentalUnit.Fraction, s => s.EarningsGrowth, new[] { "EPS Growth", "Profit Growth" }),
        new(FundamentalMetric.DebtToEquity, "Debt / Equity", FundamentalCategory.Health, FundamentalUnit.Multiple, s => s.DebtToEquity, new[] { "DE", "D/E", "Debt to Equity", "Leverage" }),
        new(FundamentalMetric.CurrentRatio, "Current Ratio", FundamentalCategory.Health, FundamentalUnit.Multiple, s => s.CurrentRatio, new[] { "Liquidity" }),
        new(FundamentalMetric.QuickRatio, "Quick Ratio", FundamentalCategory.Health, FundamentalUnit.Multiple, s => s.QuickRatio, new[] { "Acid Test" }),
        new(FundamentalMetric.DividendYield, "Dividend Yield", FundamentalCategory.Income, FundamentalUnit.Fraction, s => s.DividendYield, new[] { "Yield", "Div Yield" }),
        new(FundamentalMetric.PayoutRatio, "Payout Ratio", FundamentalCategory.Income, FundamentalUnit.Fraction, s => s.PayoutRatio, new[] { "Dividend Payout" }),
        new(FundamentalMetric.MarketCap, "Market Cap", FundamentalCategory.Scale, FundamentalUnit.Currency, s => s.MarketCap, new[] { "Market Capitalization", "Cap", "Size" }),
        new(FundamentalMetric.EnterpriseValue, "Enterprise Value", FundamentalCategory.Scale, FundamentalUnit.Currency, s => s.EnterpriseValue, new[] { "EV" }),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so each enum member may appear in the list at most
    /// once or the type fails to initialize.
    /// </summary>
    private static readonly IReadOnlyDictionary<FundamentalMetric, FundamentalMetricInfo> _byMetric =
        _all.ToDictionary(i => i.Metric);

    public static IReadOnlyList<FundamentalMetricInfo> All => _all;

    /// <summary>
    /// Sorts by display name ignoring case rather than by list order; for Health this gives Current
    /// Ratio, Debt / Equity, Quick Ratio.
    /// </summary>
    public static IEnumerable<FundamentalMetricInfo> InCategory(FundamentalCategory category) =>
        _all.Where(i => i.Category == category).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The indexer throws KeyNotFoundException for an enum member that has no catalogue entry.
    /// </summary>
    public static FundamentalMetricInfo Get(FundamentalMetric metric) => _byMetric[metric];

    // Case-sensitive lookup by enum identifier (e.g. GrossMargin); returns null for anything else.
    public static FundamentalMetricInfo? TryGet(string? metricName)
    {
        var t = metricName?.Trim();
        // Rejecting a leading non-letter stops Enum.TryParse from accepting numeric strings such
        // as "3" or "-1", which it would otherwise parse as underlying values. Rejecting a comma
        // stops it from combining several names into one value, which may name another member.
        if (string.IsNullOrEmpty(t) || !char.IsLetter(t[0]) || t.Contains(','))
            return null;

        // IsDefined additionally rejects values that parse but name no member.
        if (!Enum.TryParse<FundamentalMetric>(t, ignoreCase: false, out var metric) ||
            !Enum.IsDefined(metric))
            return null;

        // A defined member that has no catalogue entry yields null here, where Get would throw.
        return _byMetric.TryGetValue(metric, out var info) ? info : null;
    }

    /// <summary>A catalogue entry's search forms; IndicatorCatalog searches the same way.</summary>
    internal sealed record SearchMeta(
        string NameLower,
        string NameCollapsed,
        string[] AliasesLower,
        string[] AliasesCollapsed);

    /// <summary>
    /// Every name and alias is lowercased and collapsed once here, so Score only compares strings
    /// per query.
    /// </summary>
    private static readonly IReadOnlyDictionary<FundamentalMetric, SearchMeta> _search =
        _all.ToDictionary(i => i.Metric, i => new SearchMeta(
            i.Name.ToLowerInvariant(),
            Collapse(i.Name),
            i.AliasList.Select(a => a.ToLowerInvariant()).ToArray(),
            i.AliasList.Select(Collapse).ToArray()));

    /// <summary>
    /// Null becomes empty, which Matches and Search treat as matching everything.
    /// </summary>
    public static string NormalizeQuery(string? query) => (query ?? string.Empty).Trim().ToLowerInvariant();

    internal static string Collapse(string s)
    {
        // Drops spaces and punctuation and lowercases, so "EV / EBITDA" becomes "evebitda" and
        // "P/E" becomes "pe".
        return new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private static int Score(FundamentalMetricInfo info, string q, string qc) => Score(_search[info.Metric], q, qc);

    /// <summary>
    /// Lower is better: 0 name prefix, 1 alias prefix, 2 name substring, 3 alias substring or
    /// collapsed match, -1 no match. For "p/e", Trailing P/E scores 1 because its alias check runs
    /// before the name-substring check, while Forward P/E scores 2.
    /// </summary>
    internal static int Score(SearchMeta meta, string q, string qc)
    {

        if (meta.NameLower.StartsWith(q, StringComparison.Ordinal)) return 0;
        if (meta.AliasesLower.Any(a => a.StartsWith(q, StringComparison.Ordinal))) return 1;

        if (meta.NameLower.Contains(q, StringComparison.Ordinal)) return 2;
        if (meta.AliasesLower.Any(a => a.Contains(q, StringComparison.Ordinal))) return 3;

        // A query of only punctuation, such as "-", collapses to empty; since every string
        // contains "", skipping this check would make it match every entry.
        if (qc.Length > 0)
        {
            // Catches spacing and punctuation differences: "evebitda" misses every lowercase form
            // of EV / EBITDA but is found in its collapsed name, giving 3.
            if (meta.NameCollapsed.Contains(qc, StringComparison.Ordinal) ||
                meta.AliasesCollapsed.Any(a => a.Contains(qc, StringComparison.Ordinal)))
            {
                return 3;
            }
        }

        return -1;
    }

    public static bool Matches(FundamentalMetricInfo info, string? query)
    {
        var q = NormalizeQuery(query);
        if (q.Length == 0) return true;
        // q is already lowercase, so Collapse(q) gives the same form that Search computes.
        return Score(info, q, Collapse(q)) >= 0;
    }

    public static IReadOnlyList<FundamentalMetricInfo> Search(string? query)
    {
        var q = NormalizeQuery(query);
        // An empty query returns the catalogue list itself rather than a copy.
        if (q.Length == 0) return _all;
        var qc = Collapse(q);

        var scored = new List<(int Rank, int Order, FundamentalMetricInfo Info)>();
        for (var idx = 0; idx < _all.Count; idx++)
        {
            var info = _all[idx];
            var rank = Score(info, q, qc);
            // The catalogue index is kept alongside the rank so that ties can be broken by it.
            if (rank >= 0) scored.Add((rank, idx, info));
        }

        // List.Sort is not stable, so comparing the index on equal ranks is what keeps catalogue
        // order within a rank.
        scored.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Order.CompareTo(b.Order));
        return scored.Select(t => t.Info).ToList();
    }
}
