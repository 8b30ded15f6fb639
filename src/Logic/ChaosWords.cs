namespace Overtime.Logic;

/// <summary>
/// The words chaos mode puts on screen, each keyed the way the game renders them.
/// </summary>
public static class ChaosWords
{
    /// <summary>The set the chaos text lives in.</summary>
    public const string Category = "UI Text 3";

    /// <summary>The button's caption.</summary>
    public const string ButtonKey = "Chaos Mode";

    /// <summary>The tag line under it.</summary>
    public const string SubKey = "Chaos Mode Sub";

    /// <summary>The button's hover text.</summary>
    public const string TooltipKey = "Chaos Mode Tooltip";

    /// <summary>The tonight line's key.</summary>
    public const string TonightKey = "Chaos Tonight";

    /// <summary>The English for each chaos key, or null for a key that is not one.</summary>
    public static string? English(string key) => key switch
    {
        ButtonKey or "Chaos Mode Slot" => "CHAOS MODE",
        SubKey => "(OVERTIME)",
        TooltipKey => "CHAOS MODE<br><br>Endless from the first shift, with everything turned up. Every event, every troublemaker, every scare, all night.<br><br>Removing Overtime leaves it an ordinary endless save.",
        TonightKey => "Chaos. Everything is on tonight, and it builds.",
        _ => null,
    };

    /// <summary>Every key <see cref="English"/> answers, for the self-check that the set carries them.</summary>
    public static readonly string[] Keys =
    {
        ButtonKey, SubKey, ChaosSlot.SlotLabelKey, TooltipKey, TonightKey,
    };
}
