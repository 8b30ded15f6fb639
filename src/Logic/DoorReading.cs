/*
 * Three door readings, and Unknown is zero, the value a new or unset field holds.
 */
namespace Overtime.Logic;

public enum DoorReading
{
    Unknown,
    Open,
    Shut,
}
