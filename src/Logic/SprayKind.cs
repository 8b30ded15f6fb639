/*
 * Byte-backed spray kinds with explicit values 0 to 10, where None is 0 and so the default.
 */
namespace Overtime.Logic;

public enum SprayKind : byte
{
    None = 0,
    FireField = 1,
    BurningPerson = 2,
    BurningPlayer = 3,
    SpunCobweb = 4,
    StoreCobweb = 5,
    OvertimeMess = 6,
    Scorch = 7,
    Graffiti = 8,
    StunMine = 9,
    Person = 10,
}
