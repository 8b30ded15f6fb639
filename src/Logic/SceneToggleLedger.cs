using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// The scene toggles that have fired so far, kept in order so a player joining later can have
/// them replayed. Encoded as a fixed layout: a count, then each entry's Id and the arguments its
/// catalog shape calls for.
/// </summary>
public sealed class SceneToggleLedger
{
    /// <summary>The most entries the ledger records, and the most a decoded ledger may declare.</summary>
    public const int MaxEntries = 512;

    /// <summary>
    /// _fired keeps the replay order and _seen holds the same entries so a repeat is found without
    /// scanning the list. Every change touches both, or the two drift apart.
    /// </summary>
    private readonly List<SceneToggleEntry> _fired = new();
    private readonly HashSet<SceneToggleEntry> _seen = new();

    /// <summary>In the order they were given, which is the order they are replayed.</summary>
    public IReadOnlyList<SceneToggleEntry> Fired => _fired;

    /// <summary>True once nothing more will be recorded.</summary>
    public bool AtCapacity => _fired.Count >= MaxEntries;

    /// <summary>
    /// Adds one toggle. False for anything that should not count: a toggle the catalog does not
    /// hold or marks as not replayable, one already recorded, or past the cap.
    /// </summary>
    public bool Record(SceneToggleEntry entry)
    {
        var toggle = SceneToggleCatalog.Find(entry.Id);
        // The cap is checked before superseded entries are removed, so once the ledger is full
        // nothing more is recorded, even an entry that would replace an earlier one.
        if (toggle == null || !toggle.Replayable || AtCapacity)
            return false;

        // A later run of the same step replaces the earlier one, and the step it supersedes.
        if (toggle.Supersedes != 0)
        {
            // Removing earlier copies of this same entry before the _seen.Add below lets a rerun
            // succeed and move to the end of the replay order.
            _fired.RemoveAll(fired => fired.Id == toggle.Supersedes || fired.Id == entry.Id);
            _seen.RemoveWhere(seen => seen.Id == toggle.Supersedes || seen.Id == entry.Id);
        }

        if (!_seen.Add(entry))
            return false;

        _fired.Add(entry);
        return true;
    }

    public void Clear()
    {
        _fired.Clear();
        _seen.Clear();
    }

    /// <summary>The ledger as the host will publish it.</summary>
    public byte[] Encode()
    {
        var writer = new WireWriter();
        // MaxEntries (512) fits in a ushort, and Record never goes past it.
        writer.WriteUInt16((ushort)_fired.Count);
        foreach (var entry in _fired)
        {
            writer.WriteByte(entry.Id);
            // Every recorded entry passed Find in Record, so the lookup here is never null. A None
            // shape writes only its Id byte.
            switch (SceneToggleCatalog.Find(entry.Id)!.Args)
            {
                case SceneToggleArgs.Index: writer.WriteInt32(entry.Index); break;
                case SceneToggleArgs.Flag: writer.WriteBool(entry.Flag); break;
                case SceneToggleArgs.IndexAndSpeed:
                    writer.WriteInt32(entry.Index);
                    writer.WriteSingle(entry.Speed);
                    break;
            }
        }

        return writer.ToArray();
    }

    /// <summary>
    /// Reads one back. A count over the cap, an Id the catalog does not hold or does not replay,
    /// a short read or trailing bytes make the whole ledger malformed.
    /// </summary>
    public static bool TryDecode(byte[] payload, out IReadOnlyList<SceneToggleEntry> entries)
    {
        // Set before any early return, so a failed decode still hands back an empty list, never
        // null.
        entries = Array.Empty<SceneToggleEntry>();
        if (payload is null) return false;

        var reader = new WireReader(payload);
        // The count is checked before it sizes the list, so a malformed count reserves at most
        // MaxEntries slots.
        if (!reader.TryReadUInt16(out var count) || count > MaxEntries) return false;

        var read = new List<SceneToggleEntry>(count);
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryReadByte(out var id)) return false;
            var toggle = SceneToggleCatalog.Find(id);
            if (toggle == null || !toggle.Replayable) return false;

            switch (toggle.Args)
            {
                case SceneToggleArgs.Index:
                    if (!reader.TryReadInt32(out var index)) return false;
                    read.Add(SceneToggleEntry.WithIndex(id, index));
                    break;
                case SceneToggleArgs.Flag:
                    if (!reader.TryReadBool(out var flag)) return false;
                    read.Add(SceneToggleEntry.WithFlag(id, flag));
                    break;
                case SceneToggleArgs.IndexAndSpeed:
                    if (!reader.TryReadInt32(out var pulled) || !reader.TryReadSingle(out var speed)) return false;
                    read.Add(SceneToggleEntry.WithIndexAndSpeed(id, pulled, speed));
                    break;
                default:
                    read.Add(SceneToggleEntry.WithoutArguments(id));
                    break;
            }
        }

        // Trailing bytes mean the payload has a shape this catalog does not describe. Entries are
        // only published when every byte was read.
        if (!reader.AtEnd) return false;
        entries = read;
        return true;
    }
}
