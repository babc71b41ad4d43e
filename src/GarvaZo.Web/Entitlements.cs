/*
 * Defines the billing event record that the plan reducer consumes, and decides whether a plan
 * grants investor limits at a given moment.
 */
using GarvaZo.Web.Models;

namespace GarvaZo.Web;

public sealed record BillingEvent(
    BillingEventType Type,
    string? ClientReferenceUserId,
    string? CustomerId,
    string? SubscriptionId,
    string? PaymentId,
    BillingOption? Option,
    DateTime? CurrentPeriodEndUtc);

public static class PlanEntitlement
{
    /// <summary>
    /// Tier is not consulted. Only a subscription with status Active, PastDue or Canceled and a
    /// known period end counts, and access lasts through end plus grace inclusive.
    /// </summary>
    public static bool IsInvestorNow(PlanAcquisition acq, PlanStatus status,
                                     DateTime? periodEndUtc, DateTime nowUtc, TimeSpan grace)
    {
        if (acq is not (PlanAcquisition.SubscriptionMonthly or PlanAcquisition.SubscriptionAnnual)) return false;
        if (status is not (PlanStatus.Active or PlanStatus.PastDue or PlanStatus.Canceled)) return false;
        if (periodEndUtc is not { } end) return false;
        return nowUtc <= end + grace;
    }

    public static int Limit(PlanTier tier, PlanAcquisition acq, PlanStatus status,
                            DateTime? periodEndUtc, DateTime nowUtc,
                            int freeLimit, int investorLimit, TimeSpan grace) =>
        IsInvestorNow(acq, status, periodEndUtc, nowUtc, grace) ? investorLimit : freeLimit;
}
