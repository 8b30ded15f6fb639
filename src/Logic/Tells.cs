namespace Overtime.Logic;

public enum TellKind
{
    BirthYear,
    Occupation,
    DeniedFeature,
}

/// <summary>
/// Byte-backed, with Nowhere at 0 as its default.
/// </summary>
public enum TellPlace : byte
{
    Nowhere = 0,
    Unprompted = 1,
    Card = 2,
    Appearance = 3,
    EmotiScope = 4,
    Searched = 5,
}
