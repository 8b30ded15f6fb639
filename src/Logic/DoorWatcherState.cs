/*
 * Packs the watchers of one night into a versioned byte payload and reads it back. Encode writes
 * version, night and a count capped at the catalogue's door count, then one record per watcher:
 * door key, stage, body, variant, position and yaw. TryDecode reads the same order and refuses the
 * payload at the first field that fails to read or fails its range check. It then insists that the
 * payload ends right after the last record.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>The watchers of one night, in a compact form that can be sent and stored.</summary>
public sealed class DoorWatcherState
{
    public const byte FormatVersion = 1;
    /// <summary>
    /// Payloads longer than this are refused by TryDecode before any read.
    /// </summary>
    public const int MaxBytes = 400;

    public DoorWatcherState(int night, IReadOnlyList<WatcherShown> watchers)
    {
        Night = night;
        Watchers = watchers ?? Array.Empty<WatcherShown>();
    }

    public int Night { get; }
    public IReadOnlyList<WatcherShown> Watchers { get; }

    public byte[] Encode()
    {
        // Watchers past the catalogue's door count are not written, so the count byte always
        // matches the number of records the loop writes.
        int doors = DoorCatalogue.All.Count;
        WireWriter writer = new WireWriter()
            .WriteByte(FormatVersion)
            .WriteInt32(Night)
            .WriteByte((byte)Math.Min(Watchers.Count, doors));
        for (int i = 0; i < Watchers.Count && i < doors; i++)
        {
            WatcherShown watcher = Watchers[i];
            writer.WriteString(watcher.Door)
                .WriteByte((byte)Math.Max(0, Math.Min(3, watcher.Stage)))
                .WriteByte((byte)watcher.Body)
                .WriteByte((byte)Math.Max(0, Math.Min(255, watcher.Variant)))
                .WriteSingle(watcher.At.X)
                .WriteSingle(watcher.At.Y)
                .WriteSingle(watcher.At.Z)
                .WriteSingle(watcher.Yaw);
        }
        return writer.ToArray();
    }

    public static bool TryDecode(byte[] payload, out DoorWatcherState state)
    {
        state = null;
        if (payload == null || payload.Length == 0 || payload.Length > MaxBytes)
        {
            return false;
        }
        WireReader reader = new WireReader(payload);
        if (!reader.TryReadByte(out byte version) || version != FormatVersion
            || !reader.TryReadInt32(out int night)
            || !reader.TryReadByte(out byte count) || count > DoorCatalogue.All.Count)
        {
            return false;
        }
        List<WatcherShown> watchers = new List<WatcherShown>(count);
        for (int i = 0; i < count; i++)
        {
            if (!reader.TryReadString(out string door) || DoorCatalogue.Find(door) == null)
            {
                return false;
            }
            // Only stages 1 to 3 are accepted.
            if (!reader.TryReadByte(out byte stage) || stage < 1 || stage > 3)
            {
                return false;
            }
            // The value 0 is refused, and so is any byte WatcherBody does not define.
            if (!reader.TryReadByte(out byte body) || body == 0 || !Enum.IsDefined(typeof(WatcherBody), body))
            {
                return false;
            }
            // Any variant byte is accepted; each of the four numbers must pass TryReadNumber.
            if (!reader.TryReadByte(out byte variant)
                || !TryReadNumber(reader, out float x)
                || !TryReadNumber(reader, out float y)
                || !TryReadNumber(reader, out float z)
                || !TryReadNumber(reader, out float yaw))
            {
                return false;
            }
            watchers.Add(new WatcherShown(door, stage, (WatcherBody)body, variant, new DoorPoint(x, y, z), yaw));
        }
        // Trailing bytes after the last record make the whole payload fail.
        if (!reader.AtEnd)
        {
            return false;
        }
        state = new DoorWatcherState(night, watchers);
        return true;
    }

    /// <summary>
    /// Each coordinate and the yaw must be finite and under 10000 in magnitude: 9999.5 passes,
    /// while 10000 and NaN do not.
    /// </summary>
    private static bool TryReadNumber(WireReader reader, out float value) =>
        reader.TryReadSingle(out value) && !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 10000f;
}
