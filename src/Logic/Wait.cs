/*
 * Declares three enums; in the two byte-backed ones None is 0 and later members count up
 * implicitly, so Truck is 1 and Lobby is 6.
 */
namespace Overtime.Logic;

public enum WaitKind : byte
{
    None = 0,
    Truck,
    Bus,
    Report,
    Dialogue,
    Paper,
    Other,
}

public enum WaitVerdict
{
    Idle,
    Counting,
    Push,
}

public enum WaitGateId : byte
{
    None = 0,
    Bus,
    Report,
    Paper,
    IdCheck,
    Generator,
    Lobby,
}
