/*
 * Keeps a user's plan as an immutable PlanState, folds billing events into new states, and
 * supplies text formatters for money, percentages and gain/loss styling. Reduce returns current or
 * a with-copy and never mutates its input, so callers must keep the returned value. The formatters
 * pin their culture (en-US, or invariant for percentages), so output does not depend on the
 * server's culture.
 */
namespace GarvaZo.Web;

public sealed record PlanState(
    PlanTier Tier,
    PlanAcquisition Acquisition,
    PlanStatus Status,
    DateTime? CurrentPeriodEndUtc,
    string? CustomerId,
    string? SubscriptionId,
    string? LastPaymentId)
{
    public static PlanState Free { get; } = new(PlanTier.Free, PlanAcquisition.None, PlanStatus.None, null, null, null, null);
}

public static class BillingStateReducer
{
    /// <summary>
    /// Identifiers and period end use ??, so an event that omits a field keeps the stored value.
    /// Checkout maps Annual to SubscriptionAnnual and any other option, null included, to
    /// SubscriptionMonthly, while renewal keeps the existing Acquisition. Cancel and past-due
    /// change only Status and period end and leave Tier as it is. OneTimeImported and unlisted
    /// types return current unchanged.
    /// </summary>
    public static PlanState Reduce(PlanState current, BillingEvent e) => e.Type switch
    {
        BillingEventType.CheckoutCompleted => current with
        {
            Tier = PlanTier.Investor,
            Acquisition = e.Option == BillingOption.Annual ? PlanAcquisition.SubscriptionAnnual : PlanAcquisition.SubscriptionMonthly,
            Status = PlanStatus.Active,
            CurrentPeriodEndUtc = e.CurrentPeriodEndUtc ?? current.CurrentPeriodEndUtc,
            CustomerId = e.CustomerId ?? current.CustomerId,
            SubscriptionId = e.SubscriptionId ?? current.SubscriptionId,
            LastPaymentId = e.PaymentId ?? current.LastPaymentId,
        },
        BillingEventType.SubscriptionRenewed => current with
        {
            Tier = PlanTier.Investor,
            Status = PlanStatus.Active,
            CurrentPeriodEndUtc = e.CurrentPeriodEndUtc ?? current.CurrentPeriodEndUtc,
            CustomerId = e.CustomerId ?? current.CustomerId,
            SubscriptionId = e.SubscriptionId ?? current.SubscriptionId,
            LastPaymentId = e.PaymentId ?? current.LastPaymentId,
        },
        BillingEventType.SubscriptionCanceled => current with
        {
            Status = PlanStatus.Canceled,
            CurrentPeriodEndUtc = e.CurrentPeriodEndUtc ?? current.CurrentPeriodEndUtc,
        },
        BillingEventType.SubscriptionPastDue => current with
        {
            Status = PlanStatus.PastDue,
            CurrentPeriodEndUtc = e.CurrentPeriodEndUtc ?? current.CurrentPeriodEndUtc,
        },
        BillingEventType.OneTimeImported => current,

        _ => current,
    };
};

public static class Format
{
    private static readonly System.Globalization.CultureInfo Usd =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    public static string Money(decimal value) => value.ToString("C2", Usd);

    /// <summary>
    /// Tests the absolute value but divides the signed one, so -2_500_000_000 gives "-2.5B". Below
    /// 1,000 it prints up to two decimals with no suffix.
    /// </summary>
    public static string MoneyShort(decimal value)
    {
        var abs = Math.Abs(value);
        if (abs >= 1_000_000_000_000m) return (value / 1_000_000_000_000m).ToString("0.0", Usd) + "T";
        if (abs >= 1_000_000_000m) return (value / 1_000_000_000m).ToString("0.0", Usd) + "B";
        if (abs >= 1_000_000m) return (value / 1_000_000m).ToString("0.0", Usd) + "M";
        if (abs >= 1_000m) return (value / 1_000m).ToString("0.0", Usd) + "K";
        return value.ToString("0.##", Usd);
    }

    /// <summary>
    /// Adds "+" for zero and positive values, while negatives take their sign from the en-US
    /// currency format.
    /// </summary>
    public static string Signed(decimal value) => (value >= 0 ? "+" : "") + value.ToString("C2", Usd);

    public static string Pct(decimal fraction) =>
        (fraction * 100m).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Takes a fraction, so -0.0523 gives "-5.2%" and 0 gives "+0.0%".
    /// </summary>
    public static string SignedPct(decimal fraction) =>
        (fraction >= 0 ? "+" : "") + (fraction * 100m).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    public static string GainClass(decimal value) => value >= 0 ? "pi-gain" : "pi-loss";

    public static string Ratio(decimal? v) => v is null ? "Not available" : v.Value.ToString("0.0", Usd) + "×";

    public static string MoneyShortOrNa(decimal? v) => v is null ? "Not available" : MoneyShort(v.Value);

    public static string PctOrNa(decimal? fraction) => fraction is null ? "Not available" : Pct(fraction.Value);

    public static string MoneyOrNa(decimal? v) => v is null ? "Not available" : Money(v.Value);

    public static string SignedOrNa(decimal? v) => v is null ? "Not available" : Signed(v.Value);

    public static string SignedPctOrNa(decimal? fraction) => fraction is null ? "Not available" : SignedPct(fraction.Value);

    /// <summary>
    /// Null yields an empty class string, so no gain or loss colour is applied.
    /// </summary>
    public static string GainClass(decimal? value) => value is null ? "" : GainClass(value.Value);
}
