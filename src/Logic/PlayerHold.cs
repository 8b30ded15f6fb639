namespace Overtime.Logic;

/// <summary>What holds the local player at one moment, read off the player for the typing box and the watchdog.</summary>
public readonly record struct PlayerHold(
    bool InGame,
    bool Live,
    bool Paused,
    bool Dead,
    bool Downed,
    bool LookingAtShelf,
    bool LookingAtComputer,
    bool CameraLocked,
    bool CustomizeOpen,
    bool PlacingPoster,
    bool Stuck,
    bool VoiceOpen,
    string? ActionMap)
{
    /// <summary>A live local player was read.</summary>
    public bool HasPlayer => Live;

    public bool MenuOpen => CustomizeOpen;

    /// <summary>The camera is locked with no shelf, computer, menu or poster to lock it: a conversation.</summary>
    public bool InDialogue => CameraLocked && !LookingAtShelf && !LookingAtComputer && !CustomizeOpen && !PlacingPoster;
}
