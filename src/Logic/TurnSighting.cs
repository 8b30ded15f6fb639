/*
 * Declares three enums; TurnPhase is byte-backed with explicit values from None at 0 to Cut at 4.
 */
namespace Overtime.Logic;

public enum TurnPhase : byte
{
    None = 0,
    Tell = 1,
    Comes = 2,
    Gone = 3,
    Cut = 4,
}

public enum TurnTell
{
    None,
    Faces,
    LightsFail,
}

public enum TurnHoldStep
{
    Come,
    Wait,
    GiveUp,
}
