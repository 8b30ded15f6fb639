using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// How far this player has seen the story played, hosting or as a guest: one night number that
/// only ever rises, held in memory and in the store. Before anything was stored it is worked out
/// once from the local save slots.
/// </summary>
public sealed class PlayedToMark
{
    private readonly IPlayedToStore? _store;
    private int _mark = -1;

    public PlayedToMark(IPlayedToStore? store)
    {
        _store = store;
    }

    /// <summary>
    /// The mark: read from the store the first time, and where the store has none, from
    /// <paramref name="fallback"/>, which is then kept.
    /// </summary>
    public int Read(Func<int>? fallback)
    {
        int current = Known();
        if (current >= 0) return current;

        _mark = Clamp(fallback == null ? 0 : fallback());
        _store?.Write(_mark);
        return _mark;
    }

    /// <summary>Raises the mark to this night; false when it is already there or past it.</summary>
    public bool Raise(int night)
    {
        night = Clamp(night);
        // With nothing known yet, any night played is a rise.
        if (night <= Math.Max(0, Known())) return false;
        _mark = night;
        _store?.Write(night);
        return true;
    }

    /// <summary>The night a finished night counts as played to: a story night itself, an endless night none.</summary>
    public static int Counted(int night, bool endless) => endless ? 0 : Clamp(night);

    /// <summary>
    /// What the local story slots show: a slot on day N has played the nights before it.
    /// Endless slots and unreadable ones count for nothing.
    /// </summary>
    public static int FromSlots(IReadOnlyList<SlotDay>? slots)
    {
        int best = 0;
        if (slots == null) return best;
        foreach (SlotDay slot in slots)
            if (slot.GameMode == 0 && slot.Day - 1 > best) best = slot.Day - 1;
        return Clamp(best);
    }

    /// <summary>The mark held in memory or in the store, or -1 when neither has one.</summary>
    private int Known()
    {
        if (_mark < 0 && _store != null && _store.TryRead(out int stored)) _mark = Clamp(stored);
        return _mark;
    }

    private static int Clamp(int night) => Math.Clamp(night, 0, StoryVariety.LastNight);
}
