/*
 * Lists six stranger kinds, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum StrangerKind
{
    None,
    Thief,
    Nuisance,
    Crowd,
    SetPiece,
    StoreLife,
}
