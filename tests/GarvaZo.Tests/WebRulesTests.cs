/*
 * Tests the rules under the pages without rendering anything: transaction validation order,
 * ranking reweighting and weight parsing, indicator-set round trips, billing events folded into
 * plan access, thesis review dates, and screens that are serialized, materialized and evaluated.
 * Small builders such as Buy, Row and Input give known baselines, so each case differs from them
 * in one place.
 */
using GarvaZo.Web;
using GarvaZo.Web.Models;
using GarvaZo.Web.Services;

namespace GarvaZo.Tests;

/// <summary>The rules in GarvaZo.Web that the pages and the API rest on.</summary>
public class WebRulesTests
{
    /// <summary>
    /// A valid buy with confidence 3, inside the allowed 1 to 5.
    /// </summary>
    static AddTransactionRequest Buy() => new()
    {
        Type = TransactionType.Buy, Symbol = "MSFT", Quantity = 2, Price = 10, Fees = 1,
        Journal = new JournalInputDto { Confidence = 3 },
    };

    [Fact]
    public void TransactionValidatorGivesTheFirstFailure()
    {
        Assert.Null(TransactionInputValidator.Validate(Buy()));
        // Cases follow the validator's check order, and each starts from a fresh Buy, so no change
        // carries over into the next case.
        var cases = new (Action<AddTransactionRequest> Change, string Message)[]
        {
            (r => r.Type = (TransactionType)99, "Unknown transaction type."),
            (r => r.Quantity = 2_000_000_000m, "Quantity is too large."),
            (r => r.Price = 20_000_000m, "Amount is too large."),
            (r => r.Fees = -1, "Fees cannot be negative."),
            (r => r.Fees = 2_000_000m, "Fees are too large."),
            (r => r.Symbol = " ", "Symbol is required."),
            (r => r.Symbol = new string('X', 17), "Symbol must be 16 characters or fewer."),
            (r => r.Quantity = 0, "Quantity must be greater than zero."),
            (r => r.Price = 0, "Price must be greater than zero."),
            (r => { r.Type = TransactionType.Deposit; r.Symbol = null; r.Price = 0; }, "Amount must be greater than zero."),
            (r => r.Journal!.Confidence = 0, "Confidence must be between 1 and 5."),
            (r => r.Journal!.Reason = new string('x', 2001), "Journal notes must be 2000 characters or fewer."),
            // Two faults: the earlier check wins.
            (r => { r.Fees = -1; r.Quantity = 0; }, "Fees cannot be negative."),
        };
        // The limits tried are a quantity of 2 billion, a price of 20 million on 2 units and fees
        // of 2 million; a 17-character symbol is one past the 16 allowed, and a deposit needs no
        // symbol but still needs a positive amount.
        foreach (var (change, message) in cases)
        {
            var request = Buy();
            change(request);
            Assert.Equal(message, TransactionInputValidator.Validate(request));
        }
    }

    /// <summary>
    /// Every factor scores 50 except Value and Income, so weights on those two decide the order.
    /// </summary>
    static RankedSecurity Row(string symbol, double value, double income) => new()
    {
        Security = new Security { Symbol = symbol },
        Factors = Enum.GetValues<RankingFactor>().Select(f => new FactorScore
        {
            Factor = f,
            Score = f == RankingFactor.Value ? value : f == RankingFactor.Income ? income : 50,
        }).ToList(),
    };

    [Fact]
    public void ReweighterReranksBlendsAndKeepsTheUnpricedCount()
    {
        var baseResult = new RankingResult
        {
            UnpricedCount = 2,
            Securities = { Row("B", 90, 10), Row("A", 10, 90), Row("C", 50, 50) },
        };

        // Value is the first weight in the string. With Value alone, scores 90, 50 and 10 order B,
        // C, A, and the leader's composite equals its Value score of 90, so a weight of 100 acts
        // as the whole share.
        var valueOnly = RankingReweighter.Reweight(baseResult, "100,0,0,0,0,0,0,0");
        Assert.Equal(["B", "C", "A"], valueOnly.Securities.Select(s => s.Security.Symbol));
        Assert.Equal([1, 2, 3], valueOnly.Securities.Select(s => s.Rank));
        Assert.Equal(90, valueOnly.Securities[0].Composite, 6);
        // Unpriced securities are not in the list, so their count is carried over unchanged.
        Assert.Equal(2, valueOnly.UnpricedCount);

        // All weights zero: every factor gets an equal share, so all three tie at 50 and the
        // ordinal symbol order decides.
        var zero = RankingReweighter.Reweight(baseResult, "0,0,0,0,0,0,0,0");
        Assert.Equal(["A", "B", "C"], zero.Securities.Select(s => s.Security.Symbol));
        Assert.All(zero.Securities[0].Factors, f => Assert.Equal(1d / 8, f.Weight, 9));
    }

    [Fact]
    public void RankingWeightsParseIsAllOrNothing()
    {
        // A null string gives the default weights, read back here in Order.
        var defaults = RankingWeights.Parse(null);
        Assert.Equal(RankingWeights.Defaults().Select(v => (double)v), RankingWeights.Order.Select(f => defaults[f]));

        // A shorter vector fills factors in Order and leaves the rest at their defaults.
        var shortVector = RankingWeights.Parse("40,20");
        Assert.Equal(40, shortVector[RankingFactor.Value]);
        Assert.Equal(20, shortVector[RankingFactor.Income]);
        Assert.Equal(defaults[RankingFactor.Growth], shortVector[RankingFactor.Growth]);

        // One bad entry, even after good ones, gives the whole default mix.
        Assert.Equal(defaults, RankingWeights.Parse("40,-1,3"));
        Assert.Equal(defaults, RankingWeights.Parse("40,abc"));
    }

    [Fact]
    public void IndicatorSetsRoundTripAndRejectBadEntries()
    {
        // next is the id counter Materialize advances for each spec it makes; two specs move it
        // from 1 to 3.
        int next = 1;
        var json = IndicatorSetSerialization.Serialize(IndicatorSetSerialization.Capture(
            [new IndicatorSpec(IndicatorKind.Sma, [50], 0), new IndicatorSpec(IndicatorKind.Macd, [12, 26, 9], 0)]));
        var back = IndicatorSetSerialization.Materialize(IndicatorSetSerialization.Deserialize(json), ref next);
        // A single parameter follows the name; several go in parentheses.
        Assert.Equal(["SMA 50", "MACD (12, 26, 9)"], back.Select(s => s.Label));
        Assert.Equal(3, next);

        var info = IndicatorCatalog.Get(IndicatorKind.Rsi);
        var items = new List<IndicatorSetItemDto>
        {
            new() { Kind = "3" },
            new() { Kind = "NoSuchKind" },
            new() { Kind = "Rsi", Params = [1e9] },
            new() { Kind = "Rsi", Params = [double.NaN] },
        };
        // The numeric kind string and the unknown name are both dropped. The out-of-range
        // parameter is clamped to the parameter's Max and NaN falls back to its Default, so two
        // RSI specs remain.
        var loaded = IndicatorSetSerialization.Materialize(items, ref next);
        Assert.Equal([info.Params[0].Max, info.Params[0].Default], loaded.Select(s => s.Params[0]));

        var many = Enumerable.Repeat(new IndicatorSetItemDto { Kind = "Ema" }, 20);
        // Twenty entries are cut down to MaxIndicators.
        Assert.Equal(IndicatorSetSerialization.MaxIndicators, IndicatorSetSerialization.Materialize(many, ref next).Count);
        // Malformed JSON gives an empty list rather than an exception.
        Assert.Empty(IndicatorSetSerialization.Deserialize("{not json"));
    }

    [Fact]
    public void BillingEventsFoldIntoPlanAccess()
    {
        var end = new DateTime(2026, 6, 30, 0, 0, 0, DateTimeKind.Utc);
        var grace = TimeSpan.FromDays(3);
        // A completed annual checkout moves the free plan to the Investor tier and records the
        // payment id.
        var plan = BillingStateReducer.Reduce(PlanState.Free,
            new BillingEvent(BillingEventType.CheckoutCompleted, "u1", "cus", "sub", "pay1", BillingOption.Annual, end));
        Assert.Equal((PlanTier.Investor, PlanAcquisition.SubscriptionAnnual, "pay1"), (plan.Tier, plan.Acquisition, plan.LastPaymentId));

        // A cancel event carrying only nulls keeps the subscription id and period end from the
        // prior state and sets the status to Canceled.
        plan = BillingStateReducer.Reduce(plan, new BillingEvent(BillingEventType.SubscriptionCanceled, null, null, null, null, null, null));
        Assert.Equal((PlanStatus.Canceled, end, "sub"), (plan.Status, plan.CurrentPeriodEndUtc, plan.SubscriptionId));

        // Limit turns a plan into a daily allowance, given here 3 as the lower figure, 50 as the
        // higher one and a three-day grace.
        int Limit(PlanState p, DateTime now) =>
            PlanEntitlement.Limit(p.Tier, p.Acquisition, p.Status, p.CurrentPeriodEndUtc, now, 3, 50, grace);
        // A canceled plan keeps 50 through the period end plus grace, that instant included; one
        // second later it drops to 3, and with no period end, or on the free plan, it is 3.
        Assert.Equal(50, Limit(plan, end + grace));
        Assert.Equal(3, Limit(plan, end + grace + TimeSpan.FromSeconds(1)));
        Assert.Equal(3, Limit(plan with { CurrentPeriodEndUtc = null }, end));
        Assert.Equal(3, Limit(PlanState.Free, end));
    }

    [Fact]
    public void ThesisReviewNudgesAtTheCapOrNotAtAll()
    {
        var captured = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // With no horizon there is no review date; a five-plus-year horizon still comes up for
        // review after 90 days.
        Assert.Null(ThesisReview.ComputeReviewOn(ThesisHorizon.Unspecified, captured));
        Assert.Equal(captured.AddDays(90), ThesisReview.ComputeReviewOn(ThesisHorizon.FivePlusYr, captured));
    }

    /// <summary>
    /// Builds one bar per close on consecutive days, with high and low one above and one below, and
    /// a trailing P/E of 12, so every criterion reads known values.
    /// </summary>
    static ScreenSymbolInput Input(params decimal[] closes) => new("TST", "Test", new PriceHistory
    {
        Symbol = "TST",
        Range = ChartRange.OneMonth,
        Bars = closes.Select((c, i) => new PriceBar
        {
            DateUtc = new DateTime(2026, 3, 2).AddDays(i), Open = c, High = c + 1, Low = c - 1, Close = c, Volume = 1000,
        }).ToList(),
    }, new FundamentalsSnapshot { TrailingPe = 12 });

    /// <summary>
    /// Each criterion compares its left operand with a constant; for the run operators the constant
    /// is the run length.
    /// </summary>
    static ScreenCriterion Criterion(string op, ScreenOperand left, double right, int? within = null) =>
        new() { Op = op, Left = left, Right = new ScreenOperand { Type = "Constant", Value = right }, Within = within };

    static ScreenOperand Close => new() { Type = "Price", Field = "Close" };

    [Fact]
    public void ScreenIsSerializedMaterializedAndEvaluated()
    {
        var screen = new ScreenDefinition
        {
            BarRange = "OneMonth",
            Root = new ScreenNode
            {
                Children =
                {
                    Criterion("Above", Close, 14),
                    Criterion("Below", new ScreenOperand { Type = "Fundamental", Metric = "TrailingPe" }, 10),
                    Criterion("RoseFor", Close, 3),
                    Criterion("FellFor", Close, 3),
                    Criterion("Above", new ScreenOperand { Type = "Indicator", Kind = "Sma", Params = [3], Output = "Sma" }, 0),
                },
            },
        };
        // The definition goes through JSON first, so the rest of the test checks what a stored
        // screen does.
        var stored = ScreenSerialization.Deserialize(ScreenSerialization.Serialize(screen));
        var m = ScreenSerialization.Materialize(stored);
        Assert.True(m.CanRun);
        Assert.Equal(ChartRange.OneMonth, m.BarRange);

        // With closes 10, 11, 12, 13, 15: 15 is above 14; a P/E of 12 is not below 10; the last
        // three steps all rise, so RoseFor 3 holds and FellFor 3 fails; SMA(3) of 40/3 ≈ 13.33 is
        // above 0. One unmet criterion makes the screen NoMatch.
        var result = ScreenEvaluator.Evaluate(stored, Input(10, 11, 12, 13, 15));
        Assert.Equal(
            [CriterionOutcome.Met, CriterionOutcome.NotMet, CriterionOutcome.Met, CriterionOutcome.NotMet, CriterionOutcome.Met],
            result.Criteria.Select(c => c.Outcome));
        Assert.Equal(ScreenOutcome.NoMatch, result.Outcome);

        // Too few bars for a three-step run: undecidable, so the whole screen is Neutral.
        var shortRun = ScreenEvaluator.Evaluate(stored, Input(15, 16));
        // Two bars give only one step. The P/E criterion still fails, yet the undecidable run
        // makes the screen Neutral rather than NoMatch.
        Assert.Equal(CriterionOutcome.InsufficientData, shortRun.Criteria[2].Outcome);
        Assert.Equal(ScreenOutcome.Neutral, shortRun.Outcome);

        // A run length of zero is unreadable; an unknown operator too, and neither is evaluated.
        stored.Root.Children.Add(Criterion("Sideways", Close, 1));
        // Index 2 is the RoseFor criterion, and the added Sideways criterion becomes index 5.
        stored.Root.Children[2].Right.Value = 0;
        var bad = ScreenSerialization.Materialize(stored);
        Assert.Equal(ScreenProblem.UnreadableCriterion, bad.Problem);
        Assert.Equal(CriterionProblem.InvalidRunLength, bad.Criteria[2].Problem);
        Assert.Equal(CriterionProblem.UnknownOperator, bad.Criteria[5].Problem);
        // Once the definition has a problem, every criterion reports InsufficientData, including
        // those that were met before.
        Assert.All(ScreenEvaluator.Evaluate(stored, Input(10, 11, 12, 13, 15)).Criteria,
            c => Assert.Equal(CriterionOutcome.InsufficientData, c.Outcome));
    }
}
