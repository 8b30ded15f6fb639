using Overtime.Logic;
using Steamworks;

namespace Overtime.Core;

/// <summary>
/// The host's own Steam record, read through `VeteranHost`.
/// </summary>
internal static class SteamStory
{
    // Only the positive answer is cached, so a host who earns it mid-session stops being asked.
    private static bool _seenAnEnding;

    public static bool HostHasSeenAnEnding()
    {
        // Without Steam a false is returned without asking, and it is not cached, so a later call
        // can still find it true.
        if (_seenAnEnding || GameRefs.Steam == null) return _seenAnEnding;
        _seenAnEnding = VeteranHost.IsVeteran(name =>
            SteamUserStats.GetAchievement(name, out bool unlocked) && unlocked);
        return _seenAnEnding;
    }

    /// <summary>
    /// Whether the host has seen an ending on Steam or has endless mode unlocked in the game itself.
    /// </summary>
    public static bool HostFinishedStory() => HostHasSeenAnEnding() || SaveManager.EndlessModeUnlocked > 0;
}
