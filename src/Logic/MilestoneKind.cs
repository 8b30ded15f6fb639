/*
 * Lists five milestone kinds, numbered 0 to 4 in declaration order.
 */
namespace Overtime.Logic;

public enum MilestoneKind
{
    Returning,
    Call,
    SetPiece,
    StoreLife,
    Review,
}
