/*
 * Byte-backed message ids with explicit values that leave gaps; a new id must avoid every value
 * already taken, since C# accepts duplicate enum values without complaint.
 */
namespace Overtime.Logic;

public enum WireMessageId : byte
{
    None = 0,
    Hello = 1,
    ResyncRequest = 2,
    ShiftState = 3,
    HuntState = 4,
    SceneToggles = 5,
    Settings = 6,
    Say = 7,
    ChatLine = 8,
    PingRequest = 9,
    Ping = 10,
    CustomerIdentity = 11,
    TutorialHistory = 12,
    CutIdentity = 13,
    PhoneRing = 14,
    PhoneEnd = 15,
    NightSummary = 16,
    CheckoutInProgress = 17,
    /// <summary>
    /// The declaration order does not follow the values: SetPiece is 40 but is listed before
    /// PatienceBars at 29.
    /// </summary>
    SetPiece = 40,
    PatienceBars = 29,
    Roadside = 31,
    ArcText = 41,
    StoreLife = 52,
    CowSighting = 53,
    Doors = 61,
    DoorReport = 64,
    DoorPoses = 66,
    RevealAsk = 80,
    Reveal = 81,
    DoorWatcher = 100,
    HarmlessTurn = 101,
    WaitNotice = 104,
    StillHere = 105,
    Stalker = 106,
    IdCheckTicks = 110,
    SprayAsk = 112,
    Spray = 113,
    Chaos = 114,
}
