/*
 * Four door fixes, and None is zero, the value an unset field holds.
 */
namespace Overtime.Logic;

public enum DoorFix
{
    None,
    LeaveAlone,
    SnapOpen,
    SnapShut,
}
