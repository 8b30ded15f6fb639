using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// How the save records that a shift was played in chaos mode.
/// </summary>
public static class ChaosSlot
{
    /// <summary>The mode the slot records, Endless.</summary>
    public const int EndlessMode = 1;

    /// <summary>What the slot holds where it carries a chaos run; anything else is a slot this mod did not write.</summary>
    public const int Marked = 1;

    /// <summary>The suffix on a slot's chaos key.</summary>
    public const string Suffix = "OvertimeChaos";

    /// <summary>The slot's own screen text key.</summary>
    public const string SlotLabelKey = "Chaos Mode Slot";

    /// <summary>The mode's own name as the slot sets carry it, suffix included.</summary>
    public static string Key(int slot) => slot.ToString(CultureInfo.InvariantCulture) + Suffix;

    /// <summary>Whether a slot reads back as a chaos run.</summary>
    public static bool IsChaos(int gameMode, int marker) => gameMode == EndlessMode && marker == Marked;

    /// <summary>True when this save should record itself as chaos.</summary>
    public static bool WritesMarker(bool pickedChaos, bool endlessMode) => pickedChaos && endlessMode;

    /// <summary>What a title's own read of a slot should say about it, or null where the row's Mode_N label stays.</summary>
    public static string? SlotLabel(int gameMode, int marker)
        => IsChaos(gameMode, marker) ? SlotLabelKey : null;
}
