namespace Overtime.Logic;

/// <summary>
/// When the typing box may open over the player, when something else has taken hold of them
/// since, and which action map to put back when it closes.
/// </summary>
public static class TypingBoxRules
{
    /// <summary>The map the box puts the player on while typing.</summary>
    public const string DialogueMap = "Dialogue";

    /// <summary>
    /// Open in the game scene over a live player who is not busy with something else. A dead
    /// player may still type; a command box also opens over a locked camera, since the commands
    /// are what gets a stuck player out.
    /// </summary>
    public static OpenVerdict CanOpen(BoxKind kind, PlayerHold hold)
    {
        if (!hold.InGame || !hold.Live) return OpenVerdict.NotInGame;
        if (hold.Paused) return OpenVerdict.Paused;
        if (hold.LookingAtShelf || hold.LookingAtComputer || hold.CustomizeOpen || hold.PlacingPoster || hold.VoiceOpen)
            return OpenVerdict.Busy;
        if (hold.CameraLocked && kind != BoxKind.Command) return OpenVerdict.Busy;
        return OpenVerdict.Open;
    }

    /// <summary>True when the player was taken by something that was not there when the box opened.</summary>
    public static bool InteractionStarted(PlayerHold atOpen, PlayerHold now)
    {
        return Began(atOpen.LookingAtShelf, now.LookingAtShelf)
            || Began(atOpen.LookingAtComputer, now.LookingAtComputer)
            || Began(atOpen.CameraLocked, now.CameraLocked)
            || Began(atOpen.CustomizeOpen, now.CustomizeOpen)
            || Began(atOpen.PlacingPoster, now.PlacingPoster)
            || Began(atOpen.VoiceOpen, now.VoiceOpen)
            || Began(atOpen.Paused, now.Paused)
            || Began(atOpen.Dead, now.Dead)
            || Began(atOpen.Downed, now.Downed)
            || (atOpen.Live && !now.Live)
            || (atOpen.InGame && !now.InGame);
    }

    /// <summary>
    /// The map to put back, or null to leave the player as they are: only when a map was
    /// recorded, no command took over, the player is still on the box's map, and nothing else
    /// has taken hold of them since.
    /// </summary>
    public static string? MapToRestore(PlayerHold atOpen, PlayerHold now, string? recordedMap, bool commandTookOver)
    {
        if (recordedMap == null || commandTookOver) return null;
        if (recordedMap == DialogueMap) return null;
        if (now.ActionMap != DialogueMap) return null;
        if (InteractionStarted(atOpen, now)) return null;
        return recordedMap;
    }

    private static bool Began(bool before, bool after) => !before && after;
}
