/*
 * Lists nine set-piece kinds, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum SetPieceKind
{
    None,
    Blackout,
    TaskForce,
    Robbery,
    Inspection,
    Outnumbered,
    Homecoming,
    Rush,
    RoadClosed,
}
