/*
 * Eight door lines, and None is zero, the value a new field starts at.
 */
namespace Overtime.Logic;

public enum DoorLine
{
    None,
    Open,
    Shut,
    Quiet,
    Teach,
    CameIn,
    GotIn,
    Followed,
}
