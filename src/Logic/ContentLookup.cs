using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The game's tables by category, indexed by entry name.
    /// </summary>
    public sealed class ContentLookup
    {
        /// <summary>
        /// Both maps are replaced together, so entries and the name index always describe the same
        /// table.
        /// </summary>
        private readonly Dictionary<string, ContentTable> _tables = new Dictionary<string, ContentTable>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, ContentEntry>> _index = new Dictionary<string, Dictionary<string, ContentEntry>>(StringComparer.Ordinal);

        public ContentLookup Add(string category, ContentTable table)
        {
            // A null category or table is skipped without error; the call still chains.
            if (category == null || table == null)
                return this;
            Dictionary<string, ContentEntry> byName = new Dictionary<string, ContentEntry>(StringComparer.Ordinal);
            // When names repeat, the first entry wins the name, matching a first-match search.
            foreach (ContentEntry entry in table.Entries)
                if (entry?.Name != null && !byName.ContainsKey(entry.Name))
                    byName[entry.Name] = entry;
            // Adding the same category again replaces the earlier table.
            _tables[category] = table;
            _index[category] = byName;
            return this;
        }

        public IReadOnlyList<ContentEntry> Entries(string category)
        {
            // An unknown or null category reads as empty, never null.
            return category != null && _tables.TryGetValue(category, out ContentTable table) ? table.Entries : Array.Empty<ContentEntry>();
        }

        public ContentEntry Entry(string category, string name)
        {
            return category != null && name != null
                && _index.TryGetValue(category, out Dictionary<string, ContentEntry> byName)
                && byName.TryGetValue(name, out ContentEntry entry)
                ? entry
                : null;
        }

        public string Text(string category, string name, string key)
        {
            return Entry(category, name)?.Find(key)?.Value;
        }

        /// <summary>
        /// True if the row holds a real word. A merged row that still reads as the game's own marker is
        /// the same as a row that is not there, because that is what shows on screen.
        /// </summary>
        public bool Has(string category, string name, string key)
        {
            string value = Text(category, name, key);
            // Blank or whitespace text also counts as absent.
            return !string.IsNullOrWhiteSpace(value) && !MissingText.IsMissing(value);
        }
    }
}
