/*
 * Declares three enums; the first two set values 0 to 2 explicitly, while RoadsideOutcome numbers
 * implicitly.
 */
namespace Overtime.Logic;

public enum RoadsideCalls
{
    NightOneOnly = 0,
    Sometimes = 1,
    Often = 2,
}

public enum RoadsideLights
{
    Headlights = 0,
    Dark = 1,
    Hazards = 2,
}

public enum RoadsideOutcome
{
    Trap,
    Stranded,
    Copy,
}
