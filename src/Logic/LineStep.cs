/*
 * Declares four enums; LineSource is byte-backed and starts at 1, so its default of 0 matches no
 * member.
 */
namespace Overtime.Logic;

public enum LineStep
{
    Wait,
    Show,
    TakeDown,
}

public enum LineSide
{
    Hidden,
    Below,
    Above,
}

public enum LineAlign
{
    Left,
    Center,
    Right,
}

public enum LineSource : byte
{
    Order = 1,
    SetPiece = 2,
}
