using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// What becomes of one night: the customers it has and the order the doors open.
/// </summary>
public sealed class StoryNightOutcome
{
    public StoryNightOutcome(System.Collections.Generic.IReadOnlyList<int> slate, System.Collections.Generic.IReadOnlyList<string> notes)
        : this(slate, notes, new StoryNightReport()) { }

    public StoryNightOutcome(System.Collections.Generic.IReadOnlyList<int> slate,
                             System.Collections.Generic.IReadOnlyList<string> notes,
                             StoryNightReport report)
    { Slate = slate; Notes = notes; Report = report ?? new StoryNightReport(); }

    /// <summary>The report of the night's decisions.</summary>
    public StoryNightReport Report { get; }

    /// <summary>Pool indexes in the order the doors open.</summary>
    public System.Collections.Generic.IReadOnlyList<int> Slate { get; }

    /// <summary>What changed and why, for the log.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Notes { get; }

    /// <summary>Whether this night differs from the game's own answer.</summary>
    public bool Changed => Notes.Count > 0;
}
