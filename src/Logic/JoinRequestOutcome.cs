/*
 * Lists three outcomes, with Proceed as 0, so an unset outcome reads as Proceed.
 */
namespace Overtime.Logic;

public enum JoinRequestOutcome
{
    Proceed,
    Refresh,
    RejectFull,
}
