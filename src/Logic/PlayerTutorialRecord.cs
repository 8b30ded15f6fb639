namespace Overtime.Logic;

/// <summary>
/// One connected player as a tutorial decision sees them: what their machine says it has been
/// through (null when it never said), and how far the host has heard from them.
/// </summary>
public sealed class PlayerTutorialRecord
{
    public PlayerTutorialRecord(int playerId, TutorialHistory? history, PeerReach reach)
    {
        PlayerId = playerId;
        History = history;
        Reach = reach;
    }

    public int PlayerId { get; }

    public TutorialHistory? History { get; }

    public PeerReach Reach { get; }

    /// <summary>Known to have finished this tutorial: a player who never said counts as new.</summary>
    public bool HasFinished(TutorialKind kind) => History.HasValue && History.Value.HasFinished(kind);

    /// <summary>Known to be new to it: they said, and what they said shows it unfinished.</summary>
    public bool KnownNew(TutorialKind kind) => History.HasValue && !History.Value.HasFinished(kind);
}
