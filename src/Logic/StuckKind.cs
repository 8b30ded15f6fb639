/*
 * Lists eight stuck kinds, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum StuckKind
{
    None,
    ComputerView,
    ShelfView,
    CardHold,
    CustomiseMenu,
    ComputerControls,
    BlindBody,
    FrozenBody,
}
