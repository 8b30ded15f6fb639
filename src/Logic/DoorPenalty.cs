namespace Overtime.Logic;

/// <summary>
/// Saved and sent as a byte (DoorBook, DoorState), so every value is fixed; None is zero.
/// </summary>
public enum DoorPenalty : byte
{
    None = 0,
    Slam = 1,
    ShelfRaid = 2,
    ExtraCustomer = 3,
    LeftOpen = 4,
}
