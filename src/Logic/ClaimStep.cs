/*
 * Three claim steps; Nothing is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum ClaimStep
{
    Nothing,
    Claimed,
    Shut,
}
