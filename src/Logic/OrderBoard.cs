namespace Overtime.Logic;

/// <summary>
/// Byte-backed and numbered from 1, so zero names no kind and values cannot exceed 255.
/// </summary>
public enum OrderKind : byte
{
    StockItems = 1,
    ServeCustomers = 2,
    FuelCars = 3,
    NobodyShot = 4,
    NoCopyThrough = 5,
    NobodyWalksOut = 6,
    ShelvesAtClose = 7,
    CleanAtClose = 8,
    RatingAtClose = 9,
    DecorAtClose = 10,
    OneShelfAtClose = 11,
}

public enum OrderMoment : byte
{
    Nightly,
    Rush,
    Inspection,
}

/// <summary>
/// Shares numbers 1 to 6 with the first six OrderKind members, for example Stocked and StockItems
/// are both 1.
/// </summary>
public enum OrderSignal : byte
{
    Stocked = 1,
    Served = 2,
    CarFuelled = 3,
    HumanShot = 4,
    CopyThrough = 5,
    WalkedOut = 6,
}

public enum OrderShape : byte
{
    Count,
    Forbid,
    AtClose,
}

public enum OrderStatus : byte
{
    Open,
    Done,
    Failed,
}
