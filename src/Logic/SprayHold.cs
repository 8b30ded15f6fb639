namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Whether this read of the gun is part of a burst already counted, and how long each
/// spot has been held.
/// </summary>
public sealed class SprayHold
{
    /// <summary>How many presses there have been.</summary>
    public int Burst { get; private set; }

    /// <summary>Counted time, or 0 when this read is the first of a burst.</summary>
    public double Tick(double now)
    {
        // A negative gap, such as a clock going back, is treated as a new burst rather than as
        // counted time.
        double elapsed = now - _lastTick;
        _lastTick = now;
        if (elapsed > SprayRules.BurstGap || elapsed < 0)
        {
            // A new burst drops every held spot, so holds never carry between presses.
            Burst++;
            Forget(now, all: true);
            return 0;
        }
        Forget(now, all: false);
        // One long frame counts for at most 0.15 seconds, so a stall cannot complete a hold by
        // itself.
        return Math.Min(elapsed, SprayRules.LongestTick);
    }

    /// <summary>
    /// Adds counted time to this spot's hold, and says whether it is now long enough to ask
    /// the host about.
    /// </summary>
    public bool InStream(SprayKind kind, uint id, int spot, double need, double counted, double now)
    {
        (SprayKind, uint, int) key = (kind, id, spot);
        if (!_entries.TryGetValue(key, out Entry entry))
        {
            entry = new Entry();
            _entries[key] = entry;
        }

        entry.Held += counted;
        entry.LastSeen = now;
        // Once a spot is asked about, it is not asked again for 2 seconds, even while its hold
        // keeps growing.
        if (entry.Held < need || now - entry.AskedAt < SprayRules.AskAgainAfter)
            return false;

        entry.AskedAt = now;
        return true;
    }

    /// <summary>How long this spot has been held, if at all.</summary>
    public double Held(SprayKind kind, uint id, int spot)
    {
        return _entries.TryGetValue((kind, id, spot), out Entry entry) ? entry.Held : 0;
    }

    private readonly Dictionary<(SprayKind, uint, int), Entry> _entries = new();
    private readonly List<(SprayKind, uint, int)> _stale = new();
    private double _lastTick = double.NegativeInfinity;

    private void Forget(double now, bool all)
    {
        _stale.Clear();
        foreach ((var key, Entry entry) in _entries)
        {
            // How long a gap each one's spray is forgiven, by its own kind.
            if (all || now - entry.LastSeen > SprayRules.HoldGapFor(key.Item1))
                _stale.Add(key);
        }

        // Removal is done after the loop because a dictionary cannot be changed while it is
        // enumerated.
        foreach (var key in _stale)
            _entries.Remove(key);
    }

    private sealed class Entry
    {
        public double Held;
        public double LastSeen;
        public double AskedAt = double.NegativeInfinity;
    }

    /// <summary>
    /// The spot a spray landed at, in whole quarter metres, hashed to one number.
    /// </summary>
    public static int Spot(Vec3 at)
    {
        const float Quarter = 4f;
        // Positions are rounded to the nearest quarter metre, so points within about 0.125 metres
        // share a spot.
        long x = (int)Math.Round(at.X * Quarter);
        long y = (int)Math.Round(at.Y * Quarter);
        long z = (int)Math.Round(at.Z * Quarter);
        // The low bit is always set, so a spot is never zero and is always odd.
        return unchecked((int)(x * 73856093 ^ y * 19349663 ^ z * 83492791)) | 1;
    }

}
