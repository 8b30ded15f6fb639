using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// How many entries and values one database is expected to carry, as declared in the header.
    /// </summary>
    public struct ContentCounts
    {
        /// <summary>
        /// Counts from the header; a missing count reads as zero.
        /// </summary>
        public ContentCounts(int entries, int values)
        {
            Entries = entries;
            Values = values;
        }

        public int Entries { get; }
        public int Values { get; }

        /// <summary>False for a table the manifest says nothing about, or says empty.</summary>
        public bool IsDeclared => Entries > 0 || Values > 0;
    }

    /// <summary>
    /// The header at the top of the pack: its name, content version, game version, fallback language,
    /// languages, tables and the counts for each table.
    /// </summary>
    public sealed class ContentManifest
    {
        /// <summary>The content version this mod knows how to merge. Anything else is refused whole.</summary>
        public const int SupportedContentVersion = 1;

        /// <summary>
        /// Counts are kept only for declared tables whose count is a JSON object.
        /// </summary>
        private readonly Dictionary<string, ContentCounts> _counts = new Dictionary<string, ContentCounts>(StringComparer.Ordinal);
        private readonly List<string> _languages = new List<string>();
        private readonly List<string> _tables = new List<string>();

        private ContentManifest()
        {
        }

        public string Name { get; private set; } = string.Empty;
        public int ContentVersion { get; private set; }
        public string GameVersion { get; private set; } = string.Empty;

        /// <summary>The language the build falls back to.</summary>
        public string FallbackLanguage { get; private set; } = "ENGLISH";

        public IReadOnlyList<string> Languages => _languages;
        public IReadOnlyList<string> Tables => _tables;

        /// <summary>True if this build knows the pack's content layout.</summary>
        public bool IsSupported => ContentVersion > 0 && ContentVersion <= SupportedContentVersion;

        /// <summary>What the header says the table carries, or nothing declared.</summary>
        public ContentCounts CountsFor(string table)
        {
            // A table with no counts gets zero and zero, which IsDeclared reads as false.
            return _counts.TryGetValue(table, out ContentCounts counts) ? counts : default(ContentCounts);
        }

        public bool Declares(string table) => _tables.Contains(table);

        public bool Carries(string language) => _languages.Contains(language);

        public static ContentManifest Parse(string json)
        {
            // The manifest is only built by Parse.
            JsonValue root = JsonValue.Parse(json);
            ContentManifest result = new ContentManifest
            {
                Name = root["pack"].AsText(string.Empty),
                ContentVersion = root["contentVersion"].AsInt(),
                GameVersion = root["gameVersion"].AsText(string.Empty),
                FallbackLanguage = root["fallbackLanguage"].AsText("ENGLISH"),
            };
            // Null and empty names are dropped. Duplicates are kept, so a table named twice is
            // seeded once but listed twice.
            foreach (JsonValue language in root["languages"].Items)
            {
                string name = language.AsText(null);
                if (!string.IsNullOrEmpty(name))
                    result._languages.Add(name);
            }
            foreach (JsonValue table in root["tables"].Items)
            {
                string name = table.AsText(null);
                if (!string.IsNullOrEmpty(name))
                    result._tables.Add(name);
            }
            foreach (string name in result._tables)
            {
                JsonValue counts = root["counts"][name];
                if (counts.Kind == JsonKind.Object)
                    result._counts[name] = new ContentCounts(counts["entries"].AsInt(), counts["values"].AsInt());
            }
            return result;
        }
    }
}
