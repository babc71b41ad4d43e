using System.Collections.Generic;
using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// A stored screen, with every recoverable shape problem already rebuilt.
/// </summary>
/// <param name="Screen">The screen to run.</param>
/// <param name="BarRange">The price-history window every symbol shares.</param>
/// <param name="Criteria">One entry per criterion, each carrying its shortfall.</param>
/// <param name="Problem">Whether the screen can run at all.</param>
public sealed record ScreenMaterializeResult(
    ScreenDefinition Screen,
    ChartRange BarRange,
    IReadOnlyList<CriterionReadability> Criteria,
    ScreenProblem Problem)
{
    /// <summary>
    /// True when <see cref="Problem"/> is <see cref="ScreenProblem.None"/> — the only
    /// case in which the screen is evaluated.
    /// </summary>
    public bool CanRun => Problem == ScreenProblem.None;
}
