/*
 * Uses explicit values 0 to 2, so Off is the default and the stored numbers stay fixed.
 */
namespace Overtime.Logic;

public enum LateJoinMode
{
    Off = 0,
    Invites = 1,
    Open = 2,
}
