/*
 * Holds a parsed content table as named entries of keyed string values, and builds one from JSON
 * text. Parse turns the file's entries array into ContentEntry objects in file order, each holding
 * ContentValue pairs. Find on a table or entry returns the first ordinal match, so a repeated name
 * or key is shadowed by its first occurrence. Clone copies entries and values into new objects, so
 * a copy can be edited without touching the original.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// A keyed value inside an entry. A `null` key or value is stored as an
    /// empty string.
    /// </summary>
    public sealed class ContentValue
    {
        public ContentValue(string key, string value)
        {
            Key = key ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Key { get; }
        /// <summary>
        /// Value is settable while Key is not, so text can be replaced in place without changing
        /// how the value is found.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// An entry in a content table, its values kept in file order.
    /// </summary>
    public sealed class ContentEntry
    {
        public ContentEntry(string name) => Name = name ?? string.Empty;

        public string Name { get; }

        public List<ContentValue> Values { get; } = new();

        /// <summary>The first value filed under this key.</summary>
        public ContentValue Find(string key)
        {
            foreach (var value in Values)
                if (string.Equals(value.Key, key, StringComparison.Ordinal)) return value;

            return null;
        }

        public ContentEntry Clone()
        {
            var copy = new ContentEntry(Name);
            foreach (var value in Values) copy.Values.Add(new ContentValue(value.Key, value.Value));
            return copy;
        }
    }

    /// <summary>
    /// One table's worth of content, already read into names and values.
    /// </summary>
    public sealed class ContentTable
    {
        public List<ContentEntry> Entries { get; } = new();

        /// <summary>The first entry with this name.</summary>
        public ContentEntry Find(string name)
        {
            foreach (var entry in Entries)
                if (string.Equals(entry.Name, name, StringComparison.Ordinal)) return entry;

            return null;
        }

        public ContentTable Clone()
        {
            var copy = new ContentTable();
            foreach (var entry in Entries) copy.Entries.Add(entry.Clone());
            return copy;
        }

        public int ValueCount
        {
            get
            {
                var count = 0;
                // Counts values across all entries, so entries with three and four values give 7.
                foreach (var entry in Entries) count += entry.Values.Count;
                return count;
            }
        }

        public static ContentTable Parse(string json)
        {
            // A document whose entries does not read as an array is rejected with a
            // FormatException rather than read as an empty table.
            var entries = JsonValue.Parse(json)["entries"];
            if (entries.Kind != JsonKind.Array)
                throw new FormatException("the table has no entries array");

            var table = new ContentTable();

            foreach (var item in entries.Items)
            {
                var name = item["name"].AsText(null);
                // One nameless entry stops the whole parse, and no partial table is returned.
                if (string.IsNullOrEmpty(name))
                    throw new FormatException("an entry has no name");

                var entry = new ContentEntry(name);
                var values = item["values"];

                // Values are optional, so an entry without a values array is kept with none.
                if (values.Kind == JsonKind.Array)
                {
                    foreach (var value in values.Items)
                    {
                        var key = value["key"].AsText(null);
                        if (string.IsNullOrEmpty(key))
                            throw new FormatException($"entry {name} has a value with no key");

                        // Only the key is required, and a missing value becomes empty text.
                        entry.Values.Add(new ContentValue(key, value["value"].AsText(string.Empty)));
                    }
                }

                table.Entries.Add(entry);
            }

            return table;
        }
    }
}
