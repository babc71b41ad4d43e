// Stands in for the website's market-data side: the public price/fundamentals feed (read from
// market-data.json, with daily bars derived from it), symbol search, and the ranking pipeline with
// its CSV and HTML exports. Scoring follows RankingModel; re-weighting reuses RankingReweighter.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using GarvaZo.Web;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.Api;

/// <summary>One security of the data file.</summary>
public sealed record Listing(
    string Symbol, string Name, AssetType AssetType, string? Sector, decimal? LastPrice,
    long AvgVolume, double Volatility, FundamentalsSnapshot Snapshot, FinancialStatements Statements,
    IReadOnlyDictionary<string, decimal>? SectorWeights);

/// <summary>A priced listing: its Security, quoted at the last two closes of its bars.</summary>
public sealed record Quote(Listing Listing, Security Security);

public sealed class MarketData
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Dictionary<string, Listing> _bySymbol;
    private readonly Lock _gate = new();
    private DateTime _barsDay;
    private readonly Dictionary<string, List<PriceBar>> _bars = new(StringComparer.OrdinalIgnoreCase);

    public string Source { get; }
    public IReadOnlyList<Listing> Listings { get; }

    public MarketData(string path)
    {
        var opts = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        var file = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(path), opts)
                   ?? throw new InvalidDataException($"{path} is empty.");
        Source = file.Source;
        Listings = file.Securities.Select(s => new Listing(
            s.Symbol.Trim().ToUpperInvariant(), s.Name, Enum.Parse<AssetType>(s.AssetType, ignoreCase: true), s.Sector,
            s.LastPrice is > 0 ? s.LastPrice : null, s.AvgVolume, s.Volatility,
            (s.Snapshot ?? new()) with { AsOfUtc = s.Snapshot?.AsOfUtc ?? file.AsOf },
            Statements(s.Statements, file.StatementLines), s.SectorWeights)).ToList();
        _bySymbol = Listings.ToDictionary(l => l.Symbol, StringComparer.OrdinalIgnoreCase);
    }

    public Listing? Find(string? symbol) =>
        symbol is not null && _bySymbol.TryGetValue(symbol.Trim(), out var l) ? l : null;

    // ---------------------------------------------------------------- prices

    /// <summary>Daily bars, ascending, weekdays from a little over five years ago up to today (UTC):
    /// a random walk seeded by the symbol, run backwards from the file's last price so the final
    /// close is that price. Empty for a listing without a price.</summary>
    public IReadOnlyList<PriceBar> Bars(Listing l)
    {
        lock (_gate)
        {
            var today = DateTime.UtcNow.Date;
            if (_barsDay != today) { _bars.Clear(); _barsDay = today; }
            if (!_bars.TryGetValue(l.Symbol, out var bars)) _bars[l.Symbol] = bars = Walk(l, today);
            return bars;
        }
    }

    private static List<PriceBar> Walk(Listing l, DateTime today)
    {
        if (l.LastPrice is not { } last) return [];
        var days = new List<DateTime>();
        for (var d = today; d >= today.AddYears(-5).AddDays(-10); d = d.AddDays(-1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) days.Add(d);

        var rng = new Random(Seed(l.Symbol));
        double Normal() => Math.Sqrt(-2 * Math.Log(1 - rng.NextDouble())) * Math.Cos(2 * Math.PI * rng.NextDouble());
        var sigma = l.Volatility > 0 ? l.Volatility : 0.01;

        // Newest first: close[i+1] = close[i] / exp(r).
        var closes = new double[days.Count];
        closes[0] = (double)last;
        var returns = new double[days.Count];
        for (var i = 0; i < days.Count; i++)
        {
            returns[i] = 0.0003 + sigma * Normal();
            if (i + 1 < days.Count) closes[i + 1] = closes[i] / Math.Exp(returns[i]);
        }

        var bars = new List<PriceBar>(days.Count);
        for (var i = days.Count - 1; i >= 0; i--)
        {
            var close = closes[i];
            var prevClose = i + 1 < days.Count ? closes[i + 1] : close / Math.Exp(returns[i]);
            var open = prevClose * Math.Exp(sigma * 0.3 * Normal());
            var high = Math.Max(open, close) * (1 + sigma * 0.6 * rng.NextDouble());
            var low = Math.Min(open, close) * (1 - sigma * 0.6 * rng.NextDouble());
            var volume = (long)(l.AvgVolume * (0.6 + 0.5 * rng.NextDouble() + 8 * Math.Abs(returns[i])));
            bars.Add(new PriceBar
            {
                DateUtc = DateTime.SpecifyKind(days[i], DateTimeKind.Utc),
                Open = Round(open), High = Round(high), Low = Round(low),
                Close = i == 0 ? last : Round(close),
                Volume = volume,
            });
        }
        return bars;
    }

    private static decimal Round(double v) => Math.Round((decimal)v, 2);

    /// <summary>FNV-1a over the symbol: stable across runs (string.GetHashCode is not).</summary>
    private static int Seed(string s)
    {
        unchecked
        {
            var h = 2166136261u;
            foreach (var c in s) { h ^= c; h *= 16777619u; }
            return (int)(h & 0x7FFFFFFF);
        }
    }

    public PriceHistory History(Listing l, ChartRange range)
    {
        var bars = Bars(l);
        var from = bars.Count == 0 ? DateTime.MaxValue : range switch
        {
            ChartRange.OneMonth => bars[^1].DateUtc.AddMonths(-1),
            ChartRange.ThreeMonths => bars[^1].DateUtc.AddMonths(-3),
            ChartRange.SixMonths => bars[^1].DateUtc.AddMonths(-6),
            ChartRange.FiveYears => bars[^1].DateUtc.AddYears(-5),
            _ => bars[^1].DateUtc.AddYears(-1),
        };
        return new PriceHistory
        {
            Symbol = l.Symbol, Name = l.Name, Range = range, Interval = BarInterval.Daily,
            Bars = bars.Where(b => b.DateUtc > from).ToList(),
        };
    }

    /// <summary>Last and previous close, or null for an unknown or unpriced symbol.</summary>
    public Quote? QuoteOf(string? symbol)
    {
        if (Find(symbol) is not { } l) return null;
        var bars = Bars(l);
        return bars.Count < 2 ? null : new Quote(l, new Security
        {
            Symbol = l.Symbol, Name = l.Name, AssetType = l.AssetType, Sector = l.Sector,
            LastPrice = bars[^1].Close, PreviousClose = bars[^2].Close,
            PeRatio = l.Snapshot.TrailingPe, MarketCap = l.Snapshot.MarketCap,
            DividendYield = l.Snapshot.DividendYield, UpdatedUtc = bars[^1].DateUtc,
        });
    }

    public static string AssetLabel(AssetType t) => t switch
    {
        AssetType.Stock => "Stock",
        AssetType.Etf => "ETF",
        AssetType.MutualFund => "Mutual fund",
        _ => t.ToString(),
    };

    // ---------------------------------------------------------------- search and fundamentals

    /// <summary>Symbol prefix first, then symbol or name containing the query; at most 10.</summary>
    public List<SymbolMatch> Search(string? q)
    {
        q = (q ?? "").Trim();
        if (q.Length == 0) return [];
        static int Rank(Listing l, string q) =>
            l.Symbol.Equals(q, StringComparison.OrdinalIgnoreCase) ? 0
            : l.Symbol.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 1
            : l.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 2
            : l.Symbol.Contains(q, StringComparison.OrdinalIgnoreCase) || l.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ? 3
            : -1;
        return Listings.Select(l => (l, r: Rank(l, q))).Where(x => x.r >= 0)
            .OrderBy(x => x.r).ThenBy(x => x.l.Symbol, StringComparer.Ordinal).Take(10)
            .Select(x => new SymbolMatch { Symbol = x.l.Symbol, Name = x.l.Name, AssetType = AssetLabel(x.l.AssetType) })
            .ToList();
    }

    public SecurityFundamentals Fundamentals(Listing l) => new()
    {
        Symbol = l.Symbol, Name = l.Name, Sector = l.Sector, Snapshot = l.Snapshot, Statements = l.Statements,
        SourceAttribution = Source,
    };

    // ---------------------------------------------------------------- rankings

    public static readonly IReadOnlyDictionary<string, (string Label, Func<AssetType, bool> Includes)> Universes =
        new Dictionary<string, (string, Func<AssetType, bool>)>
        {
            ["all"] = ("All covered securities", _ => true),
            ["stock"] = ("U.S. equities", t => t == AssetType.Stock),
            ["etf"] = ("ETFs & funds", t => t is AssetType.Etf or AssetType.MutualFund),
        };

    /// <summary>The raw field each FactorDefinition.InputField names, and how to show it.</summary>
    private static readonly Dictionary<string, (Func<Quote, decimal?> Value, Func<decimal, string> Show)> Inputs = new()
    {
        ["Trailing P/E"] = (q => q.Listing.Snapshot.TrailingPe is > 0 ? q.Listing.Snapshot.TrailingPe : null, v => Format.Ratio(v)),
        ["Dividend yield"] = (q => q.Listing.Snapshot.DividendYield, Format.Pct),
        ["Last vs. previous close"] = (q => q.Security.DayChangePct, Format.SignedPct),
        ["Market capitalization"] = (q => q.Listing.Snapshot.MarketCap, v => "$" + Format.MoneyShort(v)),
        ["Absolute session move"] = (q => Math.Abs(q.Security.DayChangePct), Format.Pct),
        ["Return on equity"] = (q => q.Listing.Snapshot.ReturnOnEquity, Format.Pct),
        ["Debt-to-equity"] = (q => q.Listing.Snapshot.DebtToEquity, v => Format.Ratio(v)),
        ["Revenue growth"] = (q => q.Listing.Snapshot.RevenueGrowth, Format.SignedPct),
    };

    /// <summary>
    /// Scores each priced security of the universe 0–100 on every RankingModel factor: its
    /// percentile among the universe's securities that have the factor's field (direction from
    /// ScoresHigher), RankingModel.NeutralScore when the field is missing. Composite, sort and rank
    /// are RankingReweighter's under the model's own weights.
    /// </summary>
    public RankingResult Rank(string universe)
    {
        var (label, includes) = Universes[universe];
        var members = Listings.Where(l => includes(l.AssetType)).ToList();
        var priced = members.Select(l => QuoteOf(l.Symbol)).OfType<Quote>().ToList();

        var rows = priced.Select(q => new RankedSecurity { Security = q.Security }).ToList();
        foreach (var def in RankingModel.Factors)
        {
            var input = Inputs.TryGetValue(def.InputField, out var i) ? i
                : throw new InvalidOperationException($"No input for ranking field '{def.InputField}'.");
            var lowerIsBetter = def.ScoresHigher.StartsWith("Lower", StringComparison.OrdinalIgnoreCase)
                                || def.ScoresHigher.StartsWith("Smaller", StringComparison.OrdinalIgnoreCase);
            var values = priced.Select(input.Value).ToList();
            var present = values.OfType<decimal>().ToList();
            for (var r = 0; r < rows.Count; r++)
            {
                if (values[r] is not { } v)
                {
                    rows[r].Factors.Add(new FactorScore
                    {
                        Factor = def.Factor, Weight = def.Weight, Score = RankingModel.NeutralScore, IsNeutral = true,
                        Detail = $"{def.InputField} not available — neutral score {RankingModel.NeutralScore:0}",
                    });
                    continue;
                }
                var peers = present.Count - 1;
                var worse = present.Count(p => lowerIsBetter ? p > v : p < v);
                var ties = present.Count(p => p == v) - 1;
                var score = peers == 0 ? RankingModel.NeutralScore : Math.Round(100.0 * (worse + 0.5 * ties) / peers, 1);
                rows[r].Factors.Add(new FactorScore
                {
                    Factor = def.Factor, Weight = def.Weight, Score = score,
                    Detail = peers == 0
                        ? $"{def.InputField} {input.Show(v)} — no peers to compare with"
                        : $"{def.InputField} {input.Show(v)} — better than {worse + 0.5 * ties:0.#} of {peers} peers ({char.ToLowerInvariant(def.ScoresHigher[0]) + def.ScoresHigher[1..]} scores higher)",
                });
            }
        }

        var unranked = new RankingResult
        {
            UniverseLabel = label, UnpricedCount = members.Count - priced.Count, Securities = rows,
        };
        return RankingReweighter.Reweight(unranked, RankingModel.Factors.ToDictionary(f => f.Factor, f => f.Weight));
    }

    public static string Csv(RankingResult result)
    {
        static string Cell(string? s) =>
            s is null ? "" : s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", new[] { "Rank", "Symbol", "Name", "Asset type", "Sector", "Last price", "Day change %", "Composite", "Grade" }
            .Concat(RankingWeights.Order.Select(f => RankingModel.Factors.First(d => d.Factor == f).Name)).Select(Cell)));
        foreach (var r in result.Securities)
        {
            var cells = new[]
            {
                r.Rank.ToString(Inv), r.Security.Symbol, r.Security.Name, AssetLabel(r.Security.AssetType), r.Security.Sector,
                r.Security.LastPrice.ToString("0.00", Inv), (r.Security.DayChangePct * 100).ToString("0.00", Inv),
                r.Composite.ToString("0.0", Inv), r.Grade,
            }.Concat(RankingWeights.Order.Select(f => r.FactorScoreFor(f).ToString("0.0", Inv)));
            sb.AppendLine(string.Join(",", cells.Select(Cell)));
        }
        return sb.ToString();
    }

    public static string Report(RankingResult result)
    {
        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
        // The weights RankingReweighter applied, as every row carries them.
        double Share(RankingFactor f) =>
            result.Securities.FirstOrDefault()?.Factors.FirstOrDefault(x => x.Factor == f)?.Weight ?? RankingModel.WeightOf(f);
        string Name(RankingFactor f) => RankingModel.Factors.First(d => d.Factor == f).Name;

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\" />\n<base href=\"/\" />\n")
          .Append("<title>GarvaZo rankings report — ").Append(H(result.UniverseLabel)).Append("</title>\n")
          .Append("<style>body{font-family:system-ui,sans-serif;margin:2rem;color:#1b2430}table{border-collapse:collapse;margin:1rem 0}")
          .Append("th,td{border:1px solid #ccd;padding:.3rem .55rem;font-size:.85rem}td.n{text-align:right}th{background:#eef}</style>\n</head>\n<body>\n")
          .Append("<h1>GarvaZo&#8482; rankings report</h1>\n<p>Universe: <strong>").Append(H(result.UniverseLabel)).Append("</strong> · ")
          .Append(result.Count).Append(" securities ranked")
          .Append(result.UnpricedCount > 0 ? $" · {result.UnpricedCount} left out for lack of a price" : "")
          .Append(" · model version ").Append(H(result.ModelVersion))
          .Append(" · generated ").Append(result.GeneratedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", Inv)).Append("</p>\n")
          .Append("<h2>Factor weights</h2>\n<table><tr><th>Factor</th><th>Weight</th></tr>\n");
        foreach (var f in RankingWeights.Order)
            sb.Append("<tr><td>").Append(H(Name(f))).Append("</td><td class=\"n\">").Append((Share(f) * 100).ToString("0.0", Inv)).Append("%</td></tr>\n");
        sb.Append("</table>\n<h2>Ranking</h2>\n<table><tr><th>Rank</th><th>Symbol</th><th>Name</th><th>Grade</th><th>Composite</th>");
        foreach (var f in RankingWeights.Order) sb.Append("<th>").Append(H(Name(f))).Append("</th>");
        sb.Append("</tr>\n");
        foreach (var r in result.Securities)
        {
            sb.Append("<tr><td class=\"n\">").Append(r.Rank).Append("</td><td>").Append(H(r.Security.Symbol)).Append("</td><td>")
              .Append(H(r.Security.Name)).Append("</td><td>").Append(H(r.Grade)).Append("</td><td class=\"n\">")
              .Append(r.Composite.ToString("0.0", Inv)).Append("</td>");
            foreach (var f in RankingWeights.Order)
            {
                var fs = r.Factors.FirstOrDefault(x => x.Factor == f);
                sb.Append("<td class=\"n\" title=\"").Append(H(fs?.Detail)).Append("\">")
                  .Append(r.FactorScoreFor(f).ToString("0.0", Inv)).Append(fs?.IsNeutral == true ? "*" : "").Append("</td>");
            }
            sb.Append("</tr>\n");
        }
        sb.Append("</table>\n<p>* neutral score: the field was not available.</p>\n")
          .Append("<p>Rankings are objective, algorithm-based analytics: not investment advice and not a recommendation to buy, sell, or hold any security. ")
          .Append("See <a href=\"methodology\">how the model works</a>.</p>\n</body>\n</html>\n");
        return sb.ToString();
    }

    // ---------------------------------------------------------------- data file

    private static FinancialStatements Statements(Dictionary<string, FileStatement>? s, Dictionary<string, List<string[]>> lines)
    {
        StatementBlock Block(string key, bool annual)
        {
            var freq = annual ? StatementFrequency.Annual : StatementFrequency.Quarterly;
            if (s is null || !s.TryGetValue(key, out var st) || (annual ? st.Annual : st.Quarterly) is not { } periods)
                return new StatementBlock { Frequency = freq };
            var names = lines[key];
            return new StatementBlock
            {
                Frequency = freq,
                Periods = periods.OrderByDescending(p => p.Key, StringComparer.Ordinal).Select(p => new StatementPeriod
                {
                    PeriodEndUtc = DateTime.SpecifyKind(DateTime.ParseExact(p.Key, "yyyy-MM-dd", Inv), DateTimeKind.Utc),
                    Lines = names.Select((n, i) => new StatementLineItem(n[0], n[1], i < p.Value.Length ? p.Value[i] * 1_000_000m : null)).ToList(),
                }).ToList(),
            };
        }
        return new FinancialStatements
        {
            AnnualIncome = Block("income", true), QuarterlyIncome = Block("income", false),
            AnnualBalanceSheet = Block("balance", true), QuarterlyBalanceSheet = Block("balance", false),
            AnnualCashFlow = Block("cashflow", true), QuarterlyCashFlow = Block("cashflow", false),
        };
    }

    private sealed class DataFile
    {
        public string Source { get; set; } = "";
        public DateTime AsOf { get; set; }
        public Dictionary<string, List<string[]>> StatementLines { get; set; } = new();
        public List<FileSecurity> Securities { get; set; } = [];
    }

    private sealed class FileSecurity
    {
        public string Symbol { get; set; } = "";
        public string Name { get; set; } = "";
        public string AssetType { get; set; } = "Stock";
        public string? Sector { get; set; }
        public decimal? LastPrice { get; set; }
        public long AvgVolume { get; set; }
        public double Volatility { get; set; }
        public FundamentalsSnapshot? Snapshot { get; set; }
        public Dictionary<string, FileStatement>? Statements { get; set; }
        public Dictionary<string, decimal>? SectorWeights { get; set; }
    }

    private sealed class FileStatement
    {
        public Dictionary<string, decimal?[]>? Annual { get; set; }
        public Dictionary<string, decimal?[]>? Quarterly { get; set; }
    }
}
