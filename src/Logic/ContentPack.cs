using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Overtime.Logic
{
    /// <summary>
    /// The game's writing, as the pack has it on disk.
    ///
    /// A pack is a manifest naming its tables and languages, and one file per
    /// table in each language's directory. Where a translation runs short, the
    /// manifest's fallback language fills the gap:
    ///
    /// <code>
    ///   manifest.json
    ///   english/ui.json
    ///   french/ui.json
    /// </code>
    /// </summary>
    public sealed class ContentPack
    {
        private readonly Dictionary<string, ContentTable> _tables =
            new(StringComparer.Ordinal);

        private readonly List<string> _problems = new();

        /// <summary>
        /// A short digest of the manifest and the fallback language's tables,
        /// empty when the pack could not be read.
        /// </summary>
        public string Fingerprint { get; private set; } = string.Empty;

        private ContentPack(ContentManifest manifest) => Manifest = manifest;

        public ContentManifest Manifest { get; }

        /// <summary>Things that went wrong while the pack was read. Empty when it read cleanly.</summary>
        public IReadOnlyList<string> Problems => _problems;

        public static string ManifestPath => "manifest.json";

        public static string TablePath(string language, string table) => language + "/" + table + ".json";

        /// <summary>
        /// Reads the pack from a source.
        ///
        /// A missing or unreadable manifest gives a pack with no manifest and the
        /// reason among its problems. A missing or unreadable table is noted as a
        /// problem and left out, so that thing stays in the game's own words.
        /// </summary>
        public static ContentPack Load(IContentSource source, string language)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            if (!source.TryRead(ManifestPath, out var manifest))
                return Broken("there is no manifest.json next to the plugin");

            ContentManifest parsedManifest;
            try
            {
                parsedManifest = ContentManifest.Parse(manifest);
            }
            catch (FormatException ex)
            {
                return Broken("manifest.json will not parse: " + ex.Message);
            }

            var pack = new ContentPack(parsedManifest);

            var fallback = parsedManifest.FallbackLanguage;
            // A language the manifest does not carry reads as the fallback alone, so an unknown
            // language still gives a full pack rather than an empty one.
            var primary = parsedManifest.Carries(language) ? language : fallback;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(Encoding.UTF8.GetBytes(manifest));
            foreach (var table in parsedManifest.Tables)
            {
                // Only the fallback's tables go into the digest, so switching language leaves the
                // fingerprint unchanged; the fallback is read even when a translation follows,
                // since it fills the gaps.
                var english = pack.ReadTable(source, fallback, table, hash);
                // When the asked language is the fallback, each table is read once and stored as
                // is, with no filling pass.
                if (string.Equals(primary, fallback, StringComparison.Ordinal))
                {
                    pack.Store(table, english);
                }
                else
                {
                    // A translated table that is missing or will not parse comes back null, and
                    // FillFrom then hands back the fallback's table whole.
                    pack.Store(table, FillFrom(pack.ReadTable(source, primary, table), english));
                }
            }

            // The fingerprint is the first 8 bytes of the SHA-256 digest as lowercase hex, so
            // always 16 characters, for example "3f9a0c..." cut to 16.
            pack.Fingerprint = Convert.ToHexString(hash.GetHashAndReset(), 0, 8).ToLowerInvariant();

            return pack;
        }

        /// <summary>
        /// What a language's directory is missing against its manifest, named by
        /// file rather than collapsed to a count.
        ///
        /// The fallback language is checked too, whatever language is asked for,
        /// since it is read first and fills what the other lacks.
        /// </summary>
        public static List<string> MissingFiles(ContentManifest manifest, string language, Func<string, bool> exists)
        {
            if (manifest == null) throw new ArgumentNullException(nameof(manifest));
            if (exists == null) throw new ArgumentNullException(nameof(exists));

            var missing = new List<string>();
            // The fallback is always listed first, so its missing files come before the requested
            // language's.
            var checkedLanguages = new List<string> { manifest.FallbackLanguage };
            // A language the manifest does not carry is not checked, matching Load, which reads
            // only the fallback then.
            if (!string.IsNullOrEmpty(language) && manifest.Carries(language) && !checkedLanguages.Contains(language))
                checkedLanguages.Add(language);

            foreach (var checkedLanguage in checkedLanguages)
            {
                foreach (var table in manifest.Tables)
                {
                    var needed = TablePath(checkedLanguage, table);
                    if (!exists(needed)) missing.Add(needed);
                }
            }

            return missing;
        }

        /// <summary>
        /// The table a category maps to, or `null` when the pack holds none for it.
        /// </summary>
        public ContentTable Table(string category)
        {
            var name = ContentCategory.TableName(category);
            return name != null && _tables.TryGetValue(name, out var table) ? table : null;
        }

        /// <summary>
        /// Writes what is missing in one language from what another carries.
        ///
        /// A table that exists in the requested language is never replaced
        /// whole - that would let English overwrite what the translation has a
        /// right to. Only the entries and values the translation does not say
        /// or leaves blank come from the other; a table the translation omits
        /// entirely is taken from the other whole rather than left to read as if
        /// it carried nothing.
        /// </summary>
        public static ContentTable FillFrom(ContentTable translated, ContentTable english)
        {
            // With only one side present, that side is returned itself, not a copy, so changes to
            // the result reach the table passed in.
            if (english == null) return translated;
            if (translated == null) return english;

            var filled = new ContentTable();

            // The result follows the fallback's entry order first; entries only the translation
            // has are appended after.
            foreach (var source in english.Entries)
            {
                var candidate = translated.Find(source.Name);
                if (candidate == null)
                {
                    filled.Entries.Add(source.Clone());
                    continue;
                }

                // Within a matched entry, the fallback's keys keep their order, and a blank or
                // whitespace-only translated value counts as missing.
                var entry = new ContentEntry(source.Name);
                foreach (var fallback in source.Values)
                {
                    var value = candidate.Find(fallback.Key);
                    entry.Values.Add(new ContentValue(fallback.Key,
                        value == null || string.IsNullOrWhiteSpace(value.Value) ? fallback.Value : value.Value));
                }

                // The translation's own values the fallback had no word for
                // are its own still - filling is for what is missing, not a
                // reason to throw away what it did write.
                foreach (var value in candidate.Values)
                    if (entry.Find(value.Key) == null)
                        entry.Values.Add(new ContentValue(value.Key, value.Value));

                filled.Entries.Add(entry);
            }

            // Names are matched by ordinal comparison, and only the first entry of a name is
            // matched, so a duplicate name in the translation is appended after the fallback's
            // entries.
            foreach (var entry in translated.Entries)
                if (filled.Find(entry.Name) == null) filled.Entries.Add(entry.Clone());

            return filled;
        }

        private static ContentPack Broken(string problem)
        {
            // A broken pack has a null Manifest and no tables, so every Table call on it returns
            // null.
            var pack = new ContentPack(null);
            pack._problems.Add(problem);
            return pack;
        }

        private ContentTable ReadTable(IContentSource source, string language, string table,
            IncrementalHash hash = null)
        {
            if (!source.TryRead(TablePath(language, table), out var json))
            {
                _problems.Add(language + "/" + table + ".json is missing");
                return null;
            }

            // Text is hashed before it is parsed, so a table that will not parse still counts
            // towards the fingerprint.
            hash?.AppendData(Encoding.UTF8.GetBytes(json ?? string.Empty));

            try
            {
                return ContentTable.Parse(json);
            }
            catch (FormatException ex)
            {
                _problems.Add(language + "/" + table + ".json will not parse: " + ex.Message);
                return null;
            }
        }

        private void Store(string table, ContentTable parsed)
        {
            // A null table is left out rather than stored, which is what makes Table return null
            // for it.
            if (parsed != null) _tables[table] = parsed;
        }
    }
}
