namespace GarvaZo.Web.Services;

/// <summary>
/// Three states, deliberately: a criterion that could not be decided is not the same as one
/// that was not met.
/// </summary>
public enum CriterionOutcome
{
    /// <summary>
    /// Only Met counts toward a match; InsufficientData must not be treated as NotMet.
    /// </summary>
    Met,
    NotMet,

    /// <summary>The comparison could not be decided for this symbol, e.g. its history spans
    /// too few bars.</summary>
    InsufficientData
}

/// <summary>Why a criterion could not be evaluated at all, as distinct from one that was not met.</summary>
public enum CriterionProblem
{
    None,
    UnknownOperator,
    UnknownOperandType,
    UnknownField,
    InvalidValue,
    /// <summary>
    /// A FellFor or RoseFor window that cannot be used.
    /// </summary>
    InvalidRunLength
}

/// <summary>Outcome of a whole screen for one security.</summary>
public enum ScreenOutcome
{
    Match,
    NoMatch,
    /// <summary>
    /// Neutral is a screen that could not be decided, kept apart from NoMatch.
    /// </summary>
    Neutral
}

/// <summary>Why a screen definition could not be evaluated at all.</summary>
public enum ScreenProblem
{
    None,
    UnsupportedVersion,
    UnsupportedNode,
    UnknownBarRange,
    NoCriteria,
    /// <summary>
    /// An upper limit on criteria per screen; the limit is enforced by the evaluator.
    /// </summary>
    TooManyCriteria,
    UnreadableCriterion
}
