/*
 * Ten command kinds; None is first, so an unset command is None.
 */
namespace Overtime.Logic;

public enum CommandKind
{
    None,
    Unstuck,
    LateJoin,
    Scares,
    Cap,
    Night,
    Stalker,
    Respawn,
    Diag,
    Help,
}
