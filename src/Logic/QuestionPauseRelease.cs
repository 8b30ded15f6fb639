namespace Overtime.Logic;

/// <summary>Whether pause is given back after leaving the questions while they were still fading in.</summary>
public static class QuestionPauseRelease
{
    /// <summary>
    /// Only when a hold was queued and pause is still off, for a player who is not paused, dead,
    /// downed or in a cutscene; any of those keeps pause as it is.
    /// </summary>
    public static bool ShouldRelease(bool holdQueued, bool canPause, bool paused, bool dead, bool downed, bool inCutscene) =>
        holdQueued && !canPause && !paused && !dead && !downed && !inCutscene;
}
