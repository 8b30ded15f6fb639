namespace Overtime.Logic;

/// <summary>
/// Sent and saved as a byte in StoreLifeState, so every value is fixed.
/// </summary>
public enum DressingKind : byte
{
    MissingPoster = 0,
    Memorial = 1,
    Cobweb = 2,
    DoorMud = 3,
    AisleMud = 4,
    ParkedCar = 5,
    PinnedReview = 6,
    ThankYouCard = 7,
    EmployeeNote = 8,
    ManagerNote = 9,
}
