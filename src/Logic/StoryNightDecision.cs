namespace Overtime.Logic;

/// <summary>How tonight is being built, and why, for the menu to show and the log to record.</summary>
public readonly struct StoryNightDecision
{
    public StoryNightDecision(StoryNightKind kind, string reason)
    {
        Kind = kind;
        Reason = reason;
    }

    public StoryNightKind Kind { get; }

    /// <summary>The reason, in plain words.</summary>
    public string Reason { get; }

    /// <summary>Whether the night was, or would be, built rather than left alone.</summary>
    public bool Varies => Kind is StoryNightKind.NightOne or StoryNightKind.StoryNight;
}

public static class StoryNightGate
{
    /// <summary>
    /// The one question the night hook asks: may tonight be built? Who is asking,
    /// whether the run is a campaign, which night it is, how much variety was asked
    /// for, and which switches are on, in that order.
    /// </summary>
    public static StoryNightDecision Decide(bool isHost, int gameMode, int night,
                                            StoryVarietyLevel level, StoryLevers levers)
    {
        // Checks run in this order and the first match wins, so a guest in endless mode reads as a
        // guest.
        if (!isHost)
            return new StoryNightDecision(StoryNightKind.Guest, "guest, the host decides");
        // Any mode number of one or more is treated as endless; only zero is a campaign.
        if (gameMode >= 1)
            return new StoryNightDecision(StoryNightKind.Endless,
                "endless, the game draws every night at random already");
        if (night < 1)
            return new StoryNightDecision(StoryNightKind.NoNight, "no night is set up yet");
        if (level == StoryVarietyLevel.Off)
            return new StoryNightDecision(StoryNightKind.Off,
                "Story Variety is Off, the game's own night");
        // Variety may be on while every switch is off; that still leaves the game's night alone.
        if (!levers.Any)
            return new StoryNightDecision(StoryNightKind.Off,
                "every Story Variety switch is off, the game's own night");
        // Night one varies but under tighter rules, so it has its own kind.
        if (night == 1)
            return new StoryNightDecision(StoryNightKind.NightOne,
                "the tutorial night: Clyde keeps the first slot and the doppelgangers keep their order");
        return new StoryNightDecision(StoryNightKind.StoryNight,
            levers.Beats
                ? "story beats may move, the ones the story needs stay"
                : "story customers keep their nights and slots");
    }
}
