using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// Replays a log of growable content onto a runtime table.
    /// The generic engine owns no Unity types or game fields.
    /// </summary>
    public static class ContentReplay
    {
        public static void Run<TEntry, TValue>(IReplayTable<TEntry, TValue> table,
            IEnumerable<ContentMergeOp> operations)
            where TEntry : class where TValue : class
        {
            if (table == null) throw new ArgumentNullException(nameof(table));
            if (operations == null) throw new ArgumentNullException(nameof(operations));

            var index = new Index<TEntry, TValue>(table);
            TEntry current = null;

            foreach (var operation in operations)
            {
                // An operation that starts an entry always adds a new one, even when the game
                // already has an entry of that name; the index keeps the game's entry for later
                // lookups by name.
                if (operation.StartsANewEntry)
                {
                    current = table.AddEntry(operation.Entry);
                    index.Added(operation.Entry, current);
                }

                // An operation that does not start an entry is applied to the entry found by name,
                // whether that is the game's own entry or one added earlier by the log.
                var entry = operation.StartsANewEntry ? current : index.Entry(operation.Entry);
                // An operation with no key only marks where an entry starts; a key on an entry
                // that is missing or cannot hold values is skipped without an error.
                if (entry == null || operation.Key == null || !table.HasValues(entry)) continue;

                var keys = index.KeysOf(entry);
                if (keys.TryGetValue(operation.Key, out var existing))
                {
                    // A key the entry already has is overwritten in place.
                    table.SetValue(existing, operation.Value);
                }
                else
                {
                    // The value added here is recorded so that a later operation with the same key
                    // overwrites it rather than adding it twice.
                    keys.Add(operation.Key,
                        table.AddValue(entry, operation.Key, operation.Value));
                }
            }
        }

        // Entries are keyed by reference, so duplicate game objects stay
        // distinct rather than reusing their own equality.
        private sealed class Index<TEntry, TValue>
            where TEntry : class where TValue : class
        {
            private readonly IReplayTable<TEntry, TValue> _table;
            private readonly Dictionary<TEntry, Dictionary<string, TValue>> _keys =
                new(ReferenceEqualityComparer.Instance);

            private Dictionary<string, TEntry> _names;

            public Index(IReplayTable<TEntry, TValue> table) => _table = table;

            public TEntry Entry(string name)
            {
                if (name == null) return null;
                return Names().TryGetValue(name, out var entry) ? entry : null;
            }

            public void Added(string name, TEntry entry)
            {
                // A table that has not been indexed will build the index on
                // its first lookup and include this entry then. A name
                // already present is the game's own doing and keeps its first.
                if (_names != null && name != null && entry != null)
                    _names.TryAdd(name, entry);
            }

            public Dictionary<string, TValue> KeysOf(TEntry entry)
            {
                // An entry's keys are read from the table only once; after that the index is kept
                // up to date by Run alone.
                if (_keys.TryGetValue(entry, out var keys)) return keys;

                keys = new Dictionary<string, TValue>(StringComparer.Ordinal);
                var count = _table.ValueCount(entry);
                for (var index = 0; index < count; index++)
                {
                    var value = _table.ValueAt(entry, index);
                    var key = value == null ? null : _table.KeyOf(value);
                    // The first occupant keeps a key the game shipped twice.
                    if (key != null) keys.TryAdd(key, value);
                }

                _keys.Add(entry, keys);
                return keys;
            }

            private Dictionary<string, TEntry> Names()
            {
                if (_names != null) return _names;

                _names = new Dictionary<string, TEntry>(StringComparer.Ordinal);
                var count = _table.EntryCount;
                for (var index = 0; index < count; index++)
                {
                    var entry = _table.EntryAt(index);
                    var name = entry == null ? null : _table.NameOf(entry);
                    if (name != null) _names.TryAdd(name, entry);
                }

                return _names;
            }
        }
    }
}
