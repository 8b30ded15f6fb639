/*
 * Three ways a door works, and Hinged is zero, the default for an unset field.
 */
namespace Overtime.Logic;

public enum DoorWorks
{
    Hinged,
    Swing,
    Gate,
}
