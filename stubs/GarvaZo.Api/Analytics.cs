// Stands in for the website's portfolio analytics (holdings, cash, dividends, health scores, the
// fundamentals look-through blend — all replayed from the transactions at current prices) and for
// its AI model provider: the "AI" texts are composed from the request's own data, nothing else.
using System.Text;
using GarvaZo.Web;
using GarvaZo.Web.Models;

namespace GarvaZo.Api;

public static class Analytics
{
    private static decimal Money(decimal v) => Math.Round(v, 2);
    private static decimal Frac(decimal v) => Math.Round(v, 6);

    /// <summary>Signed cash effect of a request: negative when money leaves cash.</summary>
    public static decimal CashFlow(AddTransactionRequest r) => Money(r.Type switch
    {
        TransactionType.Buy => -(r.Quantity * r.Price) - r.Fees,
        TransactionType.Sell => r.Quantity * r.Price - r.Fees,
        TransactionType.Withdrawal => -r.Price - r.Fees,
        _ => r.Price - r.Fees, // Dividend, Deposit: Price is the amount
    });

    /// <summary>Open positions replayed in trade-date order at average cost (buy fees go into the
    /// cost; a sell past zero opens a short at the sell price).</summary>
    private static List<(string Symbol, decimal Quantity, decimal Cost)> Positions(IEnumerable<TransactionDto> txns)
    {
        var book = new Dictionary<string, (decimal Qty, decimal Cost)>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in txns.Where(t => t.Type is TransactionType.Buy or TransactionType.Sell && t.Symbol is not null).OrderBy(t => t.TradeDateUtc))
        {
            var (qty, cost) = book.GetValueOrDefault(t.Symbol!);
            var dq = t.Type == TransactionType.Buy ? t.Quantity : -t.Quantity;
            if (qty == 0 || Math.Sign(qty) == Math.Sign(dq))
            {
                cost += dq * t.Price + (dq > 0 ? t.Fees : 0);
                qty += dq;
            }
            else
            {
                var closed = Math.Min(Math.Abs(dq), Math.Abs(qty));
                cost -= cost * closed / Math.Abs(qty);
                qty += Math.Sign(dq) * closed;
                var rest = dq - Math.Sign(dq) * closed;
                if (rest != 0) { qty = rest; cost = rest * t.Price; }
            }
            book[t.Symbol!] = (qty, cost);
        }
        return book.Where(p => p.Value.Qty != 0).Select(p => (p.Key, p.Value.Qty, p.Value.Cost)).ToList();
    }

    /// <summary>The dashboard of a set of transactions (one portfolio, or all of a user's).</summary>
    public static DashboardDto Summarize(IReadOnlyCollection<TransactionDto> txns, MarketData market)
    {
        var cash = txns.Sum(t => t.CashFlow);
        var holdings = new List<HoldingDto>();
        decimal dayChange = 0, annualDividends = 0, quotedCost = 0;
        foreach (var (symbol, qty, cost) in Positions(txns))
        {
            var quote = market.QuoteOf(symbol);
            var h = new HoldingDto
            {
                Symbol = symbol.ToUpperInvariant(), Name = market.Find(symbol)?.Name ?? symbol, Quantity = qty,
                CostBasis = Money(cost), AverageCost = Math.Round(cost / qty, 4), HasQuote = quote is not null,
                MarketValue = Money(cost), // without a quote, carried at cost
            };
            if (quote is not null)
            {
                var s = quote.Security;
                h.LastPrice = s.LastPrice;
                h.MarketValue = Money(qty * s.LastPrice);
                h.GainLoss = h.MarketValue - h.CostBasis;
                h.GainLossPct = cost == 0 ? 0 : Frac(h.GainLoss / Math.Abs(cost));
                h.DayChangePct = Frac(s.DayChangePct);
                dayChange += qty * s.DayChange;
                quotedCost += Math.Abs(cost);
                if (qty > 0) annualDividends += h.MarketValue * (quote.Listing.Snapshot.DividendYield ?? 0);
            }
            holdings.Add(h);
        }

        var invested = holdings.Sum(h => h.MarketValue);
        var gross = holdings.Sum(h => Math.Abs(h.MarketValue));
        foreach (var h in holdings) h.PortfolioWeight = gross == 0 ? 0 : Frac(h.MarketValue / gross);
        holdings = holdings.OrderByDescending(h => h.MarketValue).ThenBy(h => h.Symbol, StringComparer.Ordinal).ToList();

        var total = cash + invested;
        var gain = holdings.Sum(h => h.GainLoss);
        var prevInvested = invested - dayChange;
        var dash = new DashboardDto
        {
            TotalValue = Money(total), CashPosition = Money(cash), InvestedValue = Money(invested),
            TotalGainLoss = Money(gain), TotalGainLossPct = quotedCost == 0 ? 0 : Frac(gain / quotedCost),
            DayChange = Money(dayChange), DayChangePct = prevInvested == 0 ? 0 : Frac(dayChange / prevInvested),
            AnnualDividendIncome = Money(annualDividends), MonthlyDividendIncome = Money(annualDividends / 12),
            DividendIncomeReceived = Money(txns.Where(t => t.Type == TransactionType.Dividend).Sum(t => t.Price)),
            Holdings = holdings,
        };

        // Allocation by asset type over the positive values (long positions, positive cash).
        var slices = holdings.Where(h => h.MarketValue > 0)
            .GroupBy(h => market.Find(h.Symbol) is { } l ? MarketData.AssetLabel(l.AssetType) : "Other")
            .Select(g => (Label: g.Key, Value: g.Sum(h => h.MarketValue))).ToList();
        if (cash > 0) slices.Add(("Cash", cash));
        var positive = slices.Sum(s => s.Value);
        dash.AllocationByAssetType = slices.OrderByDescending(s => s.Value)
            .Select(s => new AllocationSliceDto { Label = s.Label, Weight = Frac(s.Value / positive) }).ToList();

        Health(dash, market);
        return dash;
    }

    /// <summary>
    /// Health sub-scores, 0–100 each. Diversification: effective number of positions (1/Σw², 10 or
    /// more = full marks) for 60 points and of look-through sectors (6 or more) for 40.
    /// Concentration: the largest single-stock weight, full marks at 10% or less, none at 50% or
    /// more (funds are diversified in themselves). Income: the yield on holdings, full marks at 3%.
    /// Cash: its share of total value, full marks between 2% and 10%. Overall = 30/30/20/20 blend,
    /// graded with RankingModel.LetterGrade.
    /// </summary>
    private static void Health(DashboardDto d, MarketData market)
    {
        var longs = d.Holdings.Where(h => h.MarketValue > 0).ToList();
        if (longs.Count == 0) { d.HealthGrade = "—"; return; }
        var longValue = longs.Sum(h => h.MarketValue);
        var weights = longs.Select(h => (double)(h.MarketValue / longValue)).ToList();
        var effPositions = 1 / weights.Sum(w => w * w);
        var sectors = SectorShares(longs.Select(h => (market.Find(h.Symbol), h.MarketValue)).ToList(), longValue);
        var effSectors = 1 / sectors.Sum(s => (double)s.Weight * (double)s.Weight);
        var diversification = 60 * Math.Min(1, effPositions / 10) + 40 * Math.Min(1, effSectors / 6);

        var maxStock = longs.Where(h => market.Find(h.Symbol)?.AssetType is not (AssetType.Etf or AssetType.MutualFund))
            .Select(h => (double)(h.MarketValue / longValue)).DefaultIfEmpty(0).Max();
        var concentration = 100 * Math.Clamp((0.5 - maxStock) / 0.4, 0, 1);

        var income = 100 * Math.Min(1, (double)(d.AnnualDividendIncome / longValue) / 0.03);

        var cashShare = d.TotalValue <= 0 ? -1 : (double)(d.CashPosition / d.TotalValue);
        var cashScore = cashShare < 0 ? 0
            : cashShare < 0.02 ? 60 + 40 * cashShare / 0.02
            : cashShare <= 0.10 ? 100
            : Math.Max(0, 100 - (cashShare - 0.10) / 0.40 * 100);

        d.HealthDiversification = (int)Math.Round(diversification);
        d.HealthConcentration = (int)Math.Round(concentration);
        d.HealthIncome = (int)Math.Round(income);
        d.HealthCashAllocation = (int)Math.Round(cashScore);
        var overall = 0.3 * diversification + 0.3 * concentration + 0.2 * income + 0.2 * cashScore;
        d.HealthOverall = (int)Math.Round(overall);
        d.HealthGrade = RankingModel.LetterGrade(overall);
    }

    /// <summary>Look-through sector shares of <paramref name="total"/>: a stock counts in its sector,
    /// a fund is split by its sectorWeights.</summary>
    private static List<AllocationSliceDto> SectorShares(List<(Listing? Listing, decimal Value)> rows, decimal total)
    {
        var bySector = new Dictionary<string, decimal>();
        foreach (var (l, value) in rows)
        {
            if (l?.SectorWeights is { Count: > 0 } split)
                foreach (var (sector, w) in split) bySector[sector] = bySector.GetValueOrDefault(sector) + value * w;
            else
            {
                var sector = l?.Sector ?? "Unclassified";
                bySector[sector] = bySector.GetValueOrDefault(sector) + value;
            }
        }
        return bySector.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new AllocationSliceDto { Label = p.Key, Weight = total == 0 ? 0 : Frac(p.Value / total) }).ToList();
    }

    /// <summary>Fundamentals blended by equity value over the long, priced positions: each
    /// non-currency FundamentalsCatalog metric held by at least one of them, with its coverage.</summary>
    public static PortfolioFundamentalsDto Blend(IReadOnlyCollection<TransactionDto> txns, MarketData market)
    {
        var rows = Positions(txns).Where(p => p.Quantity > 0)
            .Select(p => market.QuoteOf(p.Symbol) is { } q ? (Listing: q.Listing, Value: p.Quantity * q.Security.LastPrice) : default)
            .Where(r => r.Listing is not null).ToList();
        var equity = rows.Sum(r => r.Value);
        var result = new PortfolioFundamentalsDto { EquityValue = Money(equity) };
        if (equity <= 0) return result;
        foreach (var metric in FundamentalsCatalog.All.Where(m => m.Unit != FundamentalUnit.Currency))
        {
            var covered = rows.Select(r => (r.Value, V: metric.Value(r.Listing.Snapshot))).Where(x => x.V is not null).ToList();
            var coveredValue = covered.Sum(x => x.Value);
            if (coveredValue <= 0) continue;
            result.Metrics.Add(new WeightedMetricDto
            {
                Label = metric.Name, Kind = metric.Unit == FundamentalUnit.Fraction ? 1 : 0,
                Value = Math.Round(covered.Sum(x => x.Value * x.V!.Value) / coveredValue, 4),
                Coverage = Frac(coveredValue / equity),
            });
        }
        result.Sectors = SectorShares(rows.Select(r => ((Listing?)r.Listing, r.Value)).ToList(), equity);
        return result;
    }

    // ---------------------------------------------------------------- AI stand-in texts

    private static string Top(IEnumerable<HoldingDto> holdings, int n) =>
        string.Join(", ", holdings.Take(n).Select(h => $"{h.Symbol} {Format.Pct(h.PortfolioWeight)}"));

    public static string Briefing(DashboardDto d, int portfolioCount, IReadOnlyList<JournalDto> journal)
    {
        var sb = new StringBuilder($"Good morning. Across {portfolioCount} portfolio{(portfolioCount == 1 ? "" : "s")} you hold ");
        if (d.Holdings.Count == 0)
            return sb.Append($"no positions yet, with {Format.Money(d.CashPosition)} in cash. Record a buy on a portfolio to see it summarized here.").ToString();
        sb.Append($"{d.Holdings.Count} position{(d.Holdings.Count == 1 ? "" : "s")} worth {Format.Money(d.InvestedValue)} and {Format.Money(d.CashPosition)} in cash, {Format.Money(d.TotalValue)} in all. ");
        sb.Append($"Since the previous close the holdings moved {Format.Signed(d.DayChange)} ({Format.SignedPct(d.DayChangePct)}). ");
        var quoted = d.Holdings.Where(h => h.HasQuote).OrderByDescending(h => h.DayChangePct).ToList();
        if (quoted.Count > 1)
            sb.Append($"Strongest session: {quoted[0].Symbol} ({Format.SignedPct(quoted[0].DayChangePct)}); weakest: {quoted[^1].Symbol} ({Format.SignedPct(quoted[^1].DayChangePct)}). ");
        sb.Append($"Largest weights: {Top(d.Holdings, 3)}. ");
        sb.Append($"Unrealized gain/loss stands at {Format.Signed(d.TotalGainLoss)} ({Format.SignedPct(d.TotalGainLossPct)}). ");
        sb.Append($"Estimated dividends: {Format.Money(d.AnnualDividendIncome)} a year, about {Format.Money(d.MonthlyDividendIncome)} a month. ");
        sb.Append($"Health score {d.HealthOverall}/100 ({d.HealthGrade}).");
        var due = journal.Where(j => j.ReviewOnUtc is { } r && r <= DateTime.UtcNow.AddDays(7)).ToList();
        if (due.Count > 0)
            sb.Append($" {due.Count} journal thes{(due.Count == 1 ? "is is" : "es are")} due for review this week: {string.Join(", ", due.Select(j => j.Symbol).Distinct())}.");
        return sb.ToString();
    }

    public static string Review(string scope, DashboardDto d, PortfolioFundamentalsDto f)
    {
        if (d.Holdings.Count == 0)
            return $"{scope} has no positions yet ({Format.Money(d.CashPosition)} in cash), so there is no structure to review.";
        var sb = new StringBuilder($"{scope}: {d.Holdings.Count} position{(d.Holdings.Count == 1 ? "" : "s")}, {Format.Money(d.TotalValue)} in total. ");
        sb.Append($"Weights: {Top(d.Holdings, 5)}. ");
        sb.Append($"By asset type: {string.Join(", ", d.AllocationByAssetType.Select(s => $"{s.Label} {Format.Pct(s.Weight)}"))}. ");
        if (f.Sectors.Count > 0)
            sb.Append($"Look-through sectors: {string.Join(", ", f.Sectors.Take(4).Select(s => $"{s.Label} {Format.Pct(s.Weight)}"))}. ");
        sb.Append($"Diversification scores {d.HealthDiversification}/100 and concentration {d.HealthConcentration}/100");
        var biggest = d.Holdings[0];
        sb.Append($"; the largest position is {biggest.Symbol} at {Format.Pct(biggest.PortfolioWeight)} of holdings. ");
        var yield = d.InvestedValue > 0 ? d.AnnualDividendIncome / d.InvestedValue : 0;
        sb.Append($"Income: an estimated {Format.Pct(yield)} yield ({Format.Money(d.AnnualDividendIncome)} a year), scoring {d.HealthIncome}/100. ");
        var cashShare = d.TotalValue > 0 ? d.CashPosition / d.TotalValue : 0;
        sb.Append($"Cash is {Format.Pct(cashShare)} of the total, scoring {d.HealthCashAllocation}/100. ");
        sb.Append($"Overall health {d.HealthOverall}/100, grade {d.HealthGrade}.");
        return sb.ToString();
    }

    public static string Reflect(JournalDto j, Quote? quote)
    {
        static string Q(string? s) => s!.Length > 300 ? s[..300] + "…" : s;
        var sb = new StringBuilder($"Your {j.Action?.ToLowerInvariant() ?? "entry"} of {j.Symbol ?? "this position"} on {j.CreatedUtc:MMM d, yyyy}");
        sb.Append(string.IsNullOrWhiteSpace(j.Reason) ? " has no stated reason; writing one down makes the later review concrete. " : $" rested on: “{Q(j.Reason)}”. ");
        if (!string.IsNullOrWhiteSpace(j.ExpectedOutcome)) sb.Append($"You expected: “{Q(j.ExpectedOutcome)}”. ");
        sb.Append(string.IsNullOrWhiteSpace(j.RisksConsidered) ? "No risks were noted. " : $"Risks you named: “{Q(j.RisksConsidered)}”. ");
        sb.Append(string.IsNullOrWhiteSpace(j.Falsifier)
            ? "There is no falsifier: naming one observable condition that would prove the thesis wrong gives the review a clear test. "
            : $"Your falsifier — “{Q(j.Falsifier)}” — is the condition to check first. ");
        sb.Append($"Confidence was {j.Confidence}/5");
        sb.Append(j.ReviewOnUtc is { } r ? $", with a first review due {r:MMM d, yyyy}. " : ". ");
        if (quote is not null)
            sb.Append($"{quote.Security.Symbol} last closed at {Format.Money(quote.Security.LastPrice)} ({Format.SignedPct(quote.Security.DayChangePct)} on the session).");
        return sb.ToString().TrimEnd();
    }

    public static string Explain(ChartExplainRequest req)
    {
        var name = string.IsNullOrWhiteSpace(req.Name) ? req.Symbol : $"{req.Name} ({req.Symbol})";
        List<IndicatorSnapshotDto> With(string word) =>
            req.Indicators.Where(i => i.Reading.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
        var bull = With("bullish");
        var bear = With("bearish");
        var neutral = req.Indicators.Except(bull).Except(bear).ToList();
        var sb = new StringBuilder($"{name}{(string.IsNullOrWhiteSpace(req.RangeLabel) ? "" : $" over {req.RangeLabel}")}: ");
        sb.Append($"{req.Indicators.Count} indicator reading{(req.Indicators.Count == 1 ? "" : "s")} — ");
        sb.Append($"{bull.Count} bullish, {bear.Count} bearish, {neutral.Count} neutral or unclassified. ");
        foreach (var (label, group) in new[] { ("Bullish", bull), ("Bearish", bear), ("Neutral", neutral) })
            if (group.Count > 0) sb.Append($"{label}: {string.Join("; ", group.Select(i => $"{i.Name} ({i.Reading})"))}. ");
        sb.Append(bull.Count > bear.Count ? "On balance the readings lean bullish"
            : bear.Count > bull.Count ? "On balance the readings lean bearish"
            : "The readings are mixed");
        sb.Append(". Each is a mechanical classification of its own indicator's current value, not a forecast.");
        return sb.ToString();
    }
}
