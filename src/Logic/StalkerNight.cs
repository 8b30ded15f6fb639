/*
 * Declares four enums that each include a 0 member; three are byte-backed with explicit values,
 * while StalkerEnd numbers implicitly from None.
 */
namespace Overtime.Logic;

public enum StalkerBody : byte
{
    None = 0,
    Dentist = 1,
}

public enum StalkerEnd
{
    None,
    TimeUp,
    ShotOff,
    LostThem,
    HuntDue,
    HuntCame,
    NightOver,
}

public enum StalkerPhase : byte
{
    None = 0,
    Seen = 1,
    Comes = 2,
    Gone = 3,
    Cut = 4,
}

public enum StalkerSpotKind : byte
{
    Outside = 0,
    Aisle = 1,
    BehindCounter = 2,
    Hall = 3,
}
