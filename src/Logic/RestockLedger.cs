namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Follows a shelf being stocked, slot by slot: how many products each slot had, so each reading
/// says how many were placed since the last one.
/// </summary>
public sealed class RestockLedger
{
    private readonly List<int> _counts = new();
    private bool _following;

    /// <summary>Starts following, from every slot's count now.</summary>
    public void Begin(List<int> counts)
    {
        _counts.Clear();
        if (counts != null) _counts.AddRange(counts);
        _following = counts != null;
    }

    public void Close()
    {
        _counts.Clear();
        _following = false;
    }

    /// <summary>
    /// How many products went onto a slot since the last reading; 0 when none did, when some were
    /// taken off, or when the slot is not followed. The reading becomes the new count either way.
    /// </summary>
    public int Observe(int slot, int now)
    {
        if (!_following || slot < 0 || slot >= _counts.Count) return 0;
        int placed = Math.Max(0, now - _counts[slot]);
        _counts[slot] = now;
        return placed;
    }

    /// <summary>
    /// How many to add to the stocking queue after <paramref name="placed"/> went onto a slot: as
    /// many as were placed, but never more than the slot still has room for once the items already
    /// queued for it go on.
    /// </summary>
    public static int Owed(int limit, int now, int queued, int placed)
    {
        int room = limit - now - queued;
        return Math.Max(0, Math.Min(placed, room));
    }
}
