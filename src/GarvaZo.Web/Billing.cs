namespace GarvaZo.Web;

/// <summary>Kinds of billing events received from the payment provider.</summary>
public enum BillingEventType
{
    /// <summary>
    /// Provider events not recognised are mapped to Ignored rather than rejected.
    /// </summary>
    CheckoutCompleted,
    SubscriptionRenewed,
    SubscriptionCanceled,
    SubscriptionPastDue,
    Ignored,
    OneTimeImported
}

/// <summary>Billing cadence offered at checkout.</summary>
public enum BillingOption
{
    Monthly,
    Annual
}

/// <summary>How the current plan was acquired.</summary>
public enum PlanAcquisition
{
    /// <summary>
    /// Unlike BillingOption, this has None for users who never checked out.
    /// </summary>
    None,
    SubscriptionMonthly,
    SubscriptionAnnual
}

/// <summary>State of a paid plan.</summary>
public enum PlanStatus
{
    /// <summary>
    /// A Canceled or PastDue status still records a prior plan, unlike None.
    /// </summary>
    None,
    Active,
    Canceled,
    PastDue
}

/// <summary>Subscription tier.</summary>
public enum PlanTier
{
    Free,
    Investor
}
