/*
 * Declares two byte-backed enums numbered from 1 (RevealSource to 13, RevealStatus to 3), so a
 * default of 0 matches no member of either.
 */
namespace Overtime.Logic;

public enum RevealSource : byte
{
    Game = 1,
    GameTurned = 2,
    Pack = 3,
    StoryArc = 4,
    Generated = 5,
    OtherTell = 6,
    TaskForce = 7,
    Veteran = 8,
    Returning = 9,
    Consequence = 10,
    SetPiece = 11,
    OpenDoor = 12,
    Endgame = 13,
}

public enum RevealStatus : byte
{
    Answered = 1,
    NotTonight = 2,
    HostOff = 3,
}
