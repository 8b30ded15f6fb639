/*
 * Lists three stamp outcomes, with Applied as 0 and so the default.
 */
namespace Overtime.Logic;

public enum StampOutcome
{
    Applied,
    Deferred,
    AlreadyApplied,
}
