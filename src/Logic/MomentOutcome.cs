/*
 * Lists nine outcomes with Fired as 0, so an unset value reads as Fired.
 */
namespace Overtime.Logic;

public enum MomentOutcome
{
    Fired,
    Disabled,
    NightNotRunning,
    ReportShowing,
    HuntActive,
    BudgetSpent,
    InWarmup,
    GapNotElapsed,
    NothingEligible,
}
