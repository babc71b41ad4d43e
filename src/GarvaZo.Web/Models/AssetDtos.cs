namespace GarvaZo.Web.Models;

public class PortfolioListItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Timestamps are named as UTC. The DateTime Kind is whatever the JSON binding yields.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
}

public class DashboardDto
{
    public decimal TotalValue { get; set; }
    public decimal CashPosition { get; set; }
    public decimal InvestedValue { get; set; }
    public decimal TotalGainLoss { get; set; }
    /// <summary>
    /// Percentage fields are passed through as sent by the server. Their scale, whether fraction or
    /// percent, is not fixed by this model.
    /// </summary>
    public decimal TotalGainLossPct { get; set; }
    public decimal DayChange { get; set; }
    public decimal DayChangePct { get; set; }
    public decimal AnnualDividendIncome { get; set; }
    /// <summary>
    /// The Health scores and HealthGrade are server-computed and are shown as received.
    /// </summary>
    public int HealthOverall { get; set; }
    public string HealthGrade { get; set; } = string.Empty;
    public decimal MonthlyDividendIncome { get; set; }
    public decimal DividendIncomeReceived { get; set; }
    public int HealthDiversification { get; set; }
    public int HealthConcentration { get; set; }
    public int HealthIncome { get; set; }
    public int HealthCashAllocation { get; set; }
    /// <summary>
    /// Collections are initialized to empty lists, so a payload that omits them renders as empty
    /// rather than null.
    /// </summary>
    public List<HoldingDto> Holdings { get; set; } = new();
    public List<AllocationSliceDto> AllocationByAssetType { get; set; } = new();
}

public class AllocationSliceDto
{
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Weight is a share as supplied by the server. Slices are not normalized here.
    /// </summary>
    public decimal Weight { get; set; }
}

/// <summary>The selected portfolio's look-through blend:
/// equity-value-weighted fundamentals and a recursed sector rollup.</summary>
public class PortfolioFundamentalsDto
{
    /// <summary>Equity market value the blend covers (positive long
    /// positions; cash and shorts excluded).</summary>
    public decimal EquityValue { get; set; }
    /// <summary>Rows with at least one covered holding.</summary>
    public List<WeightedMetricDto> Metrics { get; set; } = new();
    /// <summary>Look-through sectors as blend shares of total equity value;
    /// ETFs split by snapshot weights, not the null.</summary>
    public List<AllocationSliceDto> Sectors { get; set; } = new();
}

/// <summary>The dashboard AI panel: server-persisted artifacts only; never
/// calls the provider (generation is explicit Generate/Refresh).</summary>
public class DashboardAiDto
{
    /// <summary>
    /// When IsConfigured is false, the text fields are expected to be null.
    /// </summary>
    public bool IsConfigured { get; set; }
    public string? BriefingText { get; set; }
    public DateTime? BriefingUtc { get; set; }
    public string? ReviewText { get; set; }
    public DateTime? ReviewUtc { get; set; }
    public AiUsageDto Usage { get; set; } = new();
}

public class AiGenerationDto
{
    /// <summary>
    /// False means no new text was produced. Text then stays empty rather than null.
    /// </summary>
    public bool Generated { get; set; }
    public string Text { get; set; } = string.Empty;
    public AiUsageDto Usage { get; set; } = new();
}

public class HoldingDto
{
    public string Symbol { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal LastPrice { get; set; }
    public decimal MarketValue { get; set; }
    public decimal GainLoss { get; set; }
    public decimal GainLossPct { get; set; }
    public decimal PortfolioWeight { get; set; }
    public decimal DayChangePct { get; set; }
    public decimal AverageCost { get; set; }
    public decimal CostBasis { get; set; }
    /// <summary>False when the cached quote is unusable (missing, non-positive
    /// price, unknown/unsupported currency) — broken holding rows show "—"
    /// instead of absurd headline numbers and leaders.</summary>
    public bool HasQuote { get; set; } = true;
}

public class JournalDto
{
    public Guid Id { get; set; }
    public string? Symbol { get; set; }
    public string? Action { get; set; }
    public string? Reason { get; set; }
    public string? ExpectedOutcome { get; set; }
    public string? RisksConsidered { get; set; }
    /// <summary>
    /// Confidence has no range enforced on this type.
    /// </summary>
    public int Confidence { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? AiReflection { get; set; }
    public DateTime? AiReflectionUtc { get; set; }
    /// <summary>The one observable condition that would prove the thesis
    /// wrong; null on journal-only entries and rows that predate the option.</summary>
    public string? Falsifier { get; set; }
    /// <summary>
    /// Horizon defaults to the enum's zero member when it is absent from the payload.
    /// </summary>
    public ThesisHorizon Horizon { get; set; }
    public DateTime? ReviewOnUtc { get; set; }
}

public class WatchlistItemDto
{
    public Guid Id { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string? Notes { get; set; }
    /// <summary>
    /// Price fields are nullable, so a watchlist row can exist without a quote.
    /// </summary>
    public decimal? LastPrice { get; set; }
    public decimal? DayChangePct { get; set; }
}

public class CreatePortfolioRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class JournalInputDto
{
    public string? Reason { get; set; }
    public string? ExpectedOutcome { get; set; }
    public string? RisksConsidered { get; set; }
    /// <summary>Optional observable invalidation criterion.</summary>
    public string? Falsifier { get; set; }
    public ThesisHorizon Horizon { get; set; }
    /// <summary>
    /// This defaults to 3 when the client leaves it unset. Any range check happens elsewhere.
    /// </summary>
    public int Confidence { get; set; } = 3;
}

public class CreateWatchlistRequest
{
    public string Name { get; set; } = string.Empty;
}

public class BillingCheckoutRequest
{
    /// <summary>
    /// Option defaults to the enum's zero member if the request body omits it.
    /// </summary>
    public BillingOption Option { get; set; }
}

public class BillingCheckoutResultDto
{
    /// <summary>
    /// On success, RedirectUrl is what the client follows. Error carries the message otherwise.
    /// </summary>
    public bool Ok { get; set; }
    public string? RedirectUrl { get; set; }
    public string? Error { get; set; }
}

public class AddWatchlistItemRequest
{
    public string Symbol { get; set; } = string.Empty;
    public string? Notes { get; set; }
}

public class PortfolioDetailDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedUtc { get; set; }
    public List<TransactionDto> Transactions { get; set; } = new();
}

public class RankingPrefsDto
{
    /// <summary>
    /// Weights and Universe are opaque strings here, and their format is not parsed by this model.
    /// </summary>
    public string? Weights { get; set; }
    public string? Universe { get; set; }
}

/// <summary>One charted indicator's reading, supplied by the chart page's
/// already computed series (never recomputed server-side).</summary>
public class IndicatorSnapshotDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Reading is display text taken from the chart's own series, not a number to recompute.
    /// </summary>
    public string Reading { get; set; } = string.Empty;
}

public class ChartExplainRequest
{
    public string Symbol { get; set; } = string.Empty;
    public string? RangeLabel { get; set; }
    public List<IndicatorSnapshotDto> Indicators { get; set; } = new();
    /// <summary>Display name (screen name for screen-mode, set name for
    /// saved indicator sets), used only in provider grounding.</summary>
    public string? Name { get; set; }
}

public class IndicatorSetDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Which set is default is decided by the server. Nothing here keeps it unique across sets.
    /// </summary>
    public bool IsDefault { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public List<IndicatorSetItemDto> Items { get; set; } = new();
}

public class SaveIndicatorSetRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<IndicatorSetItemDto> Items { get; set; } = new();
}

public class TransactionDto
{
    public Guid Id { get; set; }
    public DateTime TradeDateUtc { get; set; }
    public TransactionType Type { get; set; }
    public bool HasJournal { get; set; }
    public string? Symbol { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal Fees { get; set; }
    /// <summary>Signed cash effect: negative for money leaving cash (buys, withdrawals).</summary>
    public decimal CashFlow { get; set; }
}

public class AddTransactionRequest
{
    public TransactionType Type { get; set; }
    public string? Symbol { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>The per-unit price for trades; the amount for cash rows.</summary>
    public decimal Price { get; set; }
    public decimal Fees { get; set; }
    public DateTime TradeDateUtc { get; set; }
    public string? Notes { get; set; }
    public JournalInputDto? Journal { get; set; }
}

public class WeightedMetricDto
{
    public string Label { get; set; } = string.Empty;
    public decimal? Value { get; set; }
    /// <summary>1 = a fraction shown as a percent; anything else is a ratio.</summary>
    public int Kind { get; set; }
    /// <summary>Share of equity value that had the metric, as a fraction.</summary>
    public decimal Coverage { get; set; }
}

public class AiUsageDto
{
    public int Used { get; set; }
    public int Limit { get; set; }
    public int Remaining { get; set; }
    public int ResetInSeconds { get; set; }
}

public class WatchlistDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<WatchlistItemDto> Items { get; set; } = new();
}

public class SymbolMatch
{
    public string Symbol { get; set; } = string.Empty;
    public string? Name { get; set; }
    /// <summary>Display text of the asset type ("Stock", "ETF").</summary>
    public string? AssetType { get; set; }
}

public class ChartExplainResult
{
    public string? Text { get; set; }
    public bool Generated { get; set; }
    public bool AiConfigured { get; set; }
    public int Limit { get; set; }
    public int Remaining { get; set; }
}

public class IndicatorSetItemDto
{
    /// <summary>The <see cref="IndicatorKind"/> name, e.g. "Sma".</summary>
    public string? Kind { get; set; }
    public double[]? Params { get; set; }
}
