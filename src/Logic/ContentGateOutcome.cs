/*
 * Five content gate outcomes; Merge is first, so an unset outcome reads Merge.
 */
namespace Overtime.Logic;

public enum ContentGateOutcome
{
    Merge,
    Undeclared,
    Malformed,
    CountsDoNotMatch,
    PackTooNew,
}
