using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// Where the event body lands in a night's queue on the nights it may move.
/// </summary>
public static class StoryEventTiming
{
    /// <summary>The token that marks the body's arrival in a night's queue.</summary>
    public const string EventToken = "EVENT";

    /// <summary>The nights whose event may move.</summary>
    public static readonly IReadOnlyList<int> MovableNights = new[] { 5, 6, 10 };

    /// <summary>
    /// The slot EVENT moves to for <paramref name="night"/>, or -1 for no move.
    ///
    /// Only outside endless, only on a movable night, and only when EVENT appears exactly once. The slot is drawn
    /// from its own stream of the night's seed, among the current slot and up to two either side of it.
    /// </summary>
    public static int Move(IReadOnlyList<string> tokens, int night, bool endless, ulong nightSeed)
    {
        if (endless || tokens == null || !MovableNights.Contains(night)) return -1;
        var at = -1;
        // A second EVENT cancels the move outright.
        for (var i = 0; i < tokens.Count; i++) if (tokens[i] == EventToken) { if (at >= 0) return -1; at = i; }
        if (at < 0) return -1;

        // Candidate slots stay off the first two and the last one.
        var slices = new List<int> { at };
        // Candidates run from at-2 to at+2, clipped to slot 2 through Count-2; e.g. at 3 in 8
        // tokens gives 3, 2, 4, 5. The current slot is always a candidate even outside that range.
        for (var slice = Math.Max(2, at - 2); slice <= Math.Min(tokens.Count - 2, at + 2); slice++)
            if (slice != at) slices.Add(slice);

        var choice = slices[new SeededRandom(StorySeed.Stream(nightSeed, "event timing")).Next(slices.Count)];
        // Drawing the current slot reports no move, so a move is never a no-op.
        return choice == at ? -1 : choice;
    }

    private static bool Contains(IReadOnlyList<int> list, int value)
    {
        foreach (var one in list) if (one == value) return true;
        return false;
    }
}
