namespace Overtime.Logic;

using System;

/// <summary>
/// Whether the host has run the story through, which is what Veteran Moments are for: a host who
/// has not gets none, whatever the setting says.
/// </summary>
public static class VeteranHost
{
    /// <summary>
    /// The Steam achievements an ending unlocks; any one of them makes the host a veteran. The
    /// names are this plugin's own placeholders for the ending achievements' API names.
    /// </summary>
    public static readonly string[] EndingAchievements = { "ENDING_1", "ENDING_2", "ENDING_3" };

    /// <summary>True when <paramref name="unlocked"/> says any ending achievement is unlocked.</summary>
    public static bool IsVeteran(Func<string, bool> unlocked)
    {
        if (unlocked == null) return false;
        foreach (string name in EndingAchievements)
        {
            if (unlocked(name)) return true;
        }
        return false;
    }

    /// <summary>The rarity that applies: the chosen one for a veteran host, Off for anyone else.</summary>
    public static VeteranRarity Effective(VeteranRarity chosen, bool hostFinishedStory) =>
        hostFinishedStory ? chosen : VeteranRarity.Off;
}
