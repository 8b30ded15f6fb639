using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// One record of how the pack fared: whether it was read, what each declared table did with it,
    /// and what the integrity check found. Every new read, failure or table change throws away the
    /// last check.
    /// </summary>
    public sealed class ContentHealth
    {
        // What a build says when nothing has been read yet.
        private const string NotRead = "the content pack has not been read";
        /// <summary>
        /// Table name to its last state. Only the tables the manifest declares are seeded, but any
        /// table named to Set is added.
        /// </summary>
        private readonly Dictionary<string, ContentTableState> _tables = new Dictionary<string, ContentTableState>(StringComparer.Ordinal);
        /// <summary>
        /// Held and failed tables keep their reason here. Waiting and merged tables never have one.
        /// </summary>
        private readonly Dictionary<string, string> _reasons = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The content version of the pack last read. Zero before any read.</summary>
        public int ManifestVersion { get; private set; }

        /// <summary>What went wrong with the pack. Null once it has been read.</summary>
        public string Problem { get; private set; } = NotRead;

        /// <summary>The installed pack's hash. Empty when no pack is installed, or before any read.</summary>
        public string PackHash { get; private set; } = string.Empty;

        /// <summary>What the build last ran against the loaded words. Null before the pack has been read,
        /// or when the pack could not be read at all.</summary>
        public ContentIntegrityReport Check { get; private set; }

        /// <summary>The pack was read and every content integrity check came back whole.</summary>
        public bool Healthy =>
            Problem == null && Check != null && Check.Passed && _tables.Count > 0 && CheckedEvery();

        /// <summary>The pack was read and handed to each table that declares it, so the integrity
        /// check can be run.</summary>
        public bool ReadyToCheck => Problem == null && Check == null && _tables.Count > 0 && CheckedEvery();

        /// <summary>Whatever the given table last reported, or waiting if it has never run.</summary>
        public ContentTableState StateOf(string table)
        {
            // A null or unknown table reads as waiting, so asking about a table that never ran can
            // never look merged.
            return table != null && _tables.TryGetValue(table, out ContentTableState state) ? state : ContentTableState.Waiting;
        }

        /// <summary>Whether the pack's words for this table are what the game is wearing.</summary>
        public bool Merged(string table)
        {
            return StateOf(table) == ContentTableState.Merged;
        }

        /// <summary>Returns to the state a build is in before anything has run against it.</summary>
        public void Reset()
        {
            // Everything is cleared, Problem included, so the record again reads as not read.
            _tables.Clear();
            _reasons.Clear();
            Problem = NotRead;
            ManifestVersion = 0;
            PackHash = string.Empty;
            Check = null;
        }

        /// <summary>The pack was read and its header accepted. The tables have not run yet.</summary>
        public void PackRead(ContentManifest manifest, string hash)
        {
            if (manifest == null)
                throw new ArgumentNullException(nameof(manifest));
            // A fresh read starts over: states, reasons and the old check from an earlier pack
            // must not carry into this one.
            _tables.Clear();
            _reasons.Clear();
            Check = null;
            // Null Problem is what marks the pack as read; Healthy, ReadyToCheck and WhyNot all
            // test it first.
            Problem = null;
            ManifestVersion = manifest.ContentVersion;
            PackHash = hash ?? string.Empty;
            // Each declared table starts waiting, so ReadyToCheck stays false until every one has
            // reported merged or held.
            foreach (string table in manifest.Tables)
                _tables[table] = ContentTableState.Waiting;
        }

        /// <summary>The pack is installed but could not be read.</summary>
        public void PackFailed(string problem)
        {
            // ManifestVersion and PackHash are kept on purpose, so the record still names the pack
            // that failed.
            _tables.Clear();
            _reasons.Clear();
            Check = null;
            // A blank problem is replaced, because a null Problem would read as a pack that
            // loaded.
            Problem = string.IsNullOrWhiteSpace(problem) ? "the content pack did not load" : problem;
        }

        /// <summary>The game has loaded this table, and the pack still has to get to it.</summary>
        public void TableWaiting(string table) => Set(table, ContentTableState.Waiting, null);

        /// <summary>
        /// Any table report goes through Set, which discards the last check, so the check has to be
        /// run again on the new words.
        /// </summary>
        public void TableMerged(string table) => Set(table, ContentTableState.Merged, null);

        public void TableHeld(string table, string reason) => Set(table, ContentTableState.Held, reason);

        public void TableFailed(string table, string reason) => Set(table, ContentTableState.Failed, reason);

        /// <summary>
        /// A null report leaves the record ready to be checked again rather than healthy.
        /// </summary>
        public void Checked(ContentIntegrityReport report) => Check = report;

        /// <summary>What to say when a system was asked to use the pack and did not. None when it may.</summary>
        public string WhyNot(params string[] tables)
        {
            // The order of tests sets which reason is given: a pack problem first, then a failed
            // check, then the first named table that is not merged.
            if (Problem != null)
                return Problem;
            if (Check != null && !Check.Passed)
                return "the content check found " + Check.Missing.Count + " lines missing";
            if (tables != null)
                foreach (string table in tables)
                {
                    // A table that never reported has no reason; reason stays null and only the
                    // bare message is given.
                    _reasons.TryGetValue(table, out string reason);
                    switch (StateOf(table))
                    {
                        case ContentTableState.Waiting:
                            return table + " has not been merged yet";
                        case ContentTableState.Held:
                            return table + " was left alone" + (reason == null ? string.Empty : ": " + reason);
                        case ContentTableState.Failed:
                            return table + " did not merge" + (reason == null ? string.Empty : ": " + reason);
                    }
                }
            // Null also when tables is null or empty and the pack is read and not failing its
            // check.
            return null;
        }

        /// <summary>
        /// Held counts as done: a table that was left alone on purpose does not block the check. An
        /// empty record is true here, so callers also test the table count.
        /// </summary>
        private bool CheckedEvery()
        {
            foreach (ContentTableState state in _tables.Values)
                if (state != ContentTableState.Merged && state != ContentTableState.Held)
                    return false;
            return true;
        }

        private void Set(string table, ContentTableState state, string reason)
        {
            // A null or empty table name is ignored rather than stored.
            if (string.IsNullOrEmpty(table))
                return;
            _tables[table] = state;
            if (reason == null)
                _reasons.Remove(table);
            else
                _reasons[table] = reason;
            Check = null;
        }

        /// <summary>The process-wide record. There is one game and one pack.</summary>
        public static ContentHealth Current { get; } = new ContentHealth();
    }
}
