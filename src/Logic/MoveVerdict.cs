/*
 * Lists five verdicts with Move as 0, so an unset verdict reads as Move.
 */
namespace Overtime.Logic;

public enum MoveVerdict
{
    Move,
    NotInStore,
    NotAlive,
    HuntRunning,
    NoGround,
}
