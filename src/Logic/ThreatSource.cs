/*
 * Lists five threat sources, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum ThreatSource
{
    None,
    TurnedSighting,
    DoorIntruder,
    CarTrap,
    Stalker,
}
