namespace GarvaZo.Web.Models;

/// <summary>
/// A user's declared planning horizon — how long they expect to hold this holding.
/// </summary>
public enum ThesisHorizon
{
    Unspecified,
    Under1Yr,
    OneToThreeYr,
    ThreeToFiveYr,
    FivePlusYr,
}

/// <summary>
/// Pure computation of a holding's first quiet-nudge date from its declared horizon.
/// </summary>
public static class ThesisReview
{
    /// <summary>The longest the FIRST nudge can be pushed out for a declared horizon.</summary>
    public static readonly TimeSpan FirstNudgeCap = TimeSpan.FromDays(90);

    /// <summary>
    /// The first nudge's date for a declared horizon: a lead time that grows with how long the
    /// user said they expect to hold, capped at <see cref="FirstNudgeCap"/>.
    /// <see cref="ThesisHorizon.Unspecified"/> is <c>null</c> here.
    /// </summary>
    public static DateTime? ComputeReviewOn(ThesisHorizon horizon, DateTime capturedUtc)
    {
        // No horizon means no reminder at all, not a reminder after the cap.
        if (horizon == ThesisHorizon.Unspecified)
            return null;

        var lead = horizon switch
        {
            ThesisHorizon.Under1Yr => TimeSpan.FromDays(180),
            ThesisHorizon.OneToThreeYr => TimeSpan.FromDays(730),
            ThesisHorizon.ThreeToFiveYr => TimeSpan.FromDays(1460),
            ThesisHorizon.FivePlusYr => TimeSpan.FromDays(2190),
            _ => FirstNudgeCap,
        };
        // Every listed horizon is at least 180 days, so the cap always wins: each first nudge
        // lands 90 days after capture.
        var effective = lead < FirstNudgeCap ? lead : FirstNudgeCap;
        // Plain addition; Kind is copied from capturedUtc and is not converted.
        return capturedUtc + effective;
    }
}
