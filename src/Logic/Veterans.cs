/*
 * Declares three enums and one class of two camelCase string constants; each enum numbers from
 * zero, so Quiet is the default VeteranOutcome and Off the default VeteranRarity.
 */
namespace Overtime.Logic;

public enum VeteranKind
{
    ReturnVisit,
    SecondTell,
    FamilyOfTheDead,
    CutReturn,
    ReviewEcho,
}

public static class VeteranProps
{
    public const string Ambulance = "ambulance";
    public const string CreepyPainting = "creepyPainting";
}

public enum VeteranRarity
{
    Off,
    Rare,
    Often,
}

public enum VeteranOutcome
{
    Quiet,
    Chosen,
    Disabled,
    Endless,
    NotStory,
    TooEarly,
    CeilingReached,
    TooSoon,
    NothingEligible,
}
