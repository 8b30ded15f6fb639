/*
 * Byte-backed kinds numbered 1 to 4, so a default of 0 matches no member.
 */
namespace Overtime.Logic;

public enum WorldTextKind : byte
{
    Sign = 1,
    PetName = 2,
    PlayerName = 3,
    SpeakerName = 4,
}
