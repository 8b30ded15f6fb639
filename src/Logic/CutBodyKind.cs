namespace Overtime.Logic;

public enum CutBodyKind
{
    Thief,
    CarThief,
    CarDriver,
}
