using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.Content
{
    /// <summary>
    /// Puts extra content beside the game's own: more EOD lines, more reviews, more
    /// ID records. It never edits the game's data on disk. It merges in the pack's
    /// table as the game opens each one, so the game's files stay exactly as they are.
    /// </summary>
    /// <remarks>
    /// See <see cref="ContentPack"/>. The pack is read as a whole and judged then. If
    /// the pack cannot be trusted, the tables are left as the game loaded them and the
    /// rest of the mod runs on as before.
    /// </remarks>
    internal sealed class ContentModule : ModuleBase
    {
        /// <summary>The folder the pack is read from, beside the plugin's files.</summary>
        public const string PackFolder = "Content/pack";

        /// <summary>
        /// The game's own record of which language it opened each table in.
        /// </summary>
        private const string LanguagePref = "Language";

        private const string DefaultLanguage = "ENGLISH";

        /// <summary>
        /// The instance the static patch reaches.
        /// </summary>
        private static ContentModule _live;

        private readonly OvertimeConfig _config;
        private readonly string _packRoot;

        /// <summary>
        /// The pack read ahead at startup. When it has none to give, the pack is read
        /// on the spot.
        /// </summary>
        private readonly ContentPackPreload _preload;

        /// <summary>
        /// The loaded pack and the language it came from, which is only worth keeping
        /// while the language is still the one it was read for.
        /// </summary>
        private ContentPack _pack;

        private string _packLanguage;

        /// <summary>Where the pack came from, for the change log. Null when nothing was read.</summary>
        private string _packJustLoaded;

        /// <summary>
        /// Problems already written to the log, so a table the game asks for again
        /// does not write the same message again.
        /// </summary>
        private readonly HashSet<string> _loggedProblems = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The merged view of each category, for the integrity check.</summary>
        private readonly Dictionary<string, ContentTable> _views = new Dictionary<string, ContentTable>(StringComparer.Ordinal);

        /// <summary>The rows the review rolls may draw from.</summary>
        public DrawableRows Rows { get; } = new DrawableRows();

        public ContentModule(OvertimeConfig config, string pluginDirectory)
            : base("Content")
        {
            _config = config;
            _packRoot = Path.Combine(pluginDirectory ?? string.Empty, PackFolder);
            _preload = new ContentPackPreload(language => ContentPack.Load(
                new FolderSource(_packRoot), language));
        }

        public override bool Enabled =>
            _config.GetBool("00 Overtime", "New Content");

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(CategoryLoadedPatch),
        };

        /// <summary>
        /// Checks that the pack is there and whole, then starts reading it for the
        /// language the game will open in.
        /// </summary>
        protected override void Apply()
        {
            // Health is reset before any check, so a failure from an earlier apply does not
            // linger, and every refusal below records its reason on a clean slate.
            ContentHealth health = ContentHealth.Current;
            string language = StartupLanguage();

            // Each refusal both marks the pack failed and throws, so nothing after a failed check
            // runs and the preload never starts on a pack judged unusable.
            health.Reset();

            if (!Directory.Exists(_packRoot))
            {
                Refuse(health, "the content pack is not beside the plugin, looked in " + _packRoot);
            }

            string manifestPath = Path.Combine(_packRoot, ContentPack.ManifestPath);
            if (!File.Exists(manifestPath))
            {
                Refuse(health, "there is no manifest.json, looked for " + manifestPath);
            }

            ContentManifest manifest = null;
            try
            {
                manifest = ContentManifest.Parse(File.ReadAllText(manifestPath));
            }
            catch (FormatException error)
            {
                Refuse(health, "manifest.json will not parse (" + error.Message + "), " + manifestPath);
            }

            // Reached only after a successful parse, since a parse failure has already thrown
            // through Refuse.
            if (!manifest.IsSupported)
            {
                Refuse(health, "the pack is content version " + manifest.ContentVersion
                    + " and this build reads up to " + 1
                    + ", " + manifestPath);
            }

            // Missing tables are judged for the startup language only; a language picked later is
            // checked again when its pack is read.
            List<string> missing = ContentPack.MissingFiles(manifest, language,
                relative => File.Exists(PathOf(relative)));
            if (missing.Count > 0)
            {
                Refuse(health, missing.Count + " of the pack's tables are missing for " + language
                    + ", first " + PathOf(missing[0]));
            }

            // The static hook is set last, so the patch does nothing until every check above has
            // passed.
            _preload.Start(language);
            _live = this;
        }

        private static void Refuse(ContentHealth health, string reason)
        {
            health.PackFailed(reason);
            throw new InvalidDataException(reason);
        }

        /// <summary>One relative table path, spelled the way this OS joins folders.</summary>
        private string PathOf(string relative)
        {
            return Path.Combine(_packRoot, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The language the player left the game in, before the game itself has
        /// chosen one.
        /// </summary>
        private static string StartupLanguage()
        {
            // Before the game picks a language, the saved preference is the best guess; an empty
            // or absent one falls back to the default.
            string language = UnityEngine.PlayerPrefs.GetString(LanguagePref);
            return string.IsNullOrEmpty(language) ? DefaultLanguage : language;
        }

        /// <summary>Takes the merge back off.</summary>
        protected override void Revert()
        {
            _live = null;
            _views.Clear();
            Rows.Reset();

            ContentHealth.Current.PackFailed("the content module was unloaded");
        }

        /// <summary>
        /// The language the game loaded this category in, or the saved language when
        /// the game has not recorded one.
        /// </summary>
        private static string LanguageOf(JSONAccess access, string category)
        {
            Il2CppSystem.Collections.Generic.Dictionary<string, string> languages = access._cachedLanguageByCategory;
            if (languages != null && languages.ContainsKey(category))
            {
                string language = languages[category];
                if (!string.IsNullOrEmpty(language))
                {
                    return language;
                }
            }

            // This fallback is not defaulted, so an empty preference reaches PackFor as an empty
            // language and caches a pack under it.
            return UnityEngine.PlayerPrefs.GetString(LanguagePref);
        }

        /// <summary>
        /// Merges the pack's table into the category the game has just loaded.
        /// </summary>
        private void OnCategoryLoaded(JSONAccess access, string category)
        {
            if (access == null || !ContentCategory.IsKnown(category))
            {
                return;
            }

            string language = LanguageOf(access, category);
            ContentPack pack = PackFor(language);
            ContentHealth health = ContentHealth.Current;
            string tableName = ContentCategory.TableName(category);

            // The old view is dropped first, so any early return below leaves no stale merged view
            // for the integrity check.
            _views.Remove(category);

            if (pack?.Manifest is null)
            {
                return;
            }

            ContentSwitches switches = Switches();

            // A switched-off table keeps the game's own data. ID records still get the
            // shipped cards swapped in.
            string toggle = ContentSwitchGate.CategoryHeldBy(switches, category);
            // The game's own table for this category, or null when the game has none; a held table
            // still snapshots it.
            JSONAccess.DialogueData untouched = access._cacheByCategory != null
                && access._cacheByCategory.ContainsKey(category)
                ? access._cacheByCategory[category] : null;
            if (toggle != null)
            {
                LogOnce(tableName + " was left alone: " + toggle + " is off");
                ContentTable kept = Snapshot(untouched);
                // Only the ID records change while held: the shipped cards are swapped in place
                // even with the pack's table switched off.
                if (untouched?.entries != null
                    && string.Equals(category, "ID_DB", StringComparison.Ordinal))
                {
                    ContentMergeReport notes = new ContentMergeReport();
                    ContentMerge.SwapShippedCards(kept, null, ContentMerge.LastShippedPhotoId,
                        DonorPortraits.ForRecords(), notes);
                    ContentReplay.Run(new GameTable(untouched.entries), notes.Operations);
                }
                _views[category] = kept;
                health.TableHeld(tableName, toggle + " is off");
                CheckWhenReady();
                return;
            }

            List<string> problems = new List<string>();
            ContentTable table = ContentSwitchGate.Offer(switches, category,
                pack.Table(category), problems);
            ContentGateDecision decision = ContentGate.ForTable(pack.Manifest, tableName, table);

            foreach (string problem in problems)
            {
                LogOnce(tableName + ": " + problem);
            }

            if (!decision.ShouldMerge)
            {
                LogOnce(tableName + " was left alone: " + decision.Reason);
                // An undeclared table is one the pack simply does not carry, so it is skipped
                // without counting against health.
                if (decision.Outcome != ContentGateOutcome.Undeclared)
                {
                    health.TableFailed(tableName, decision.Reason);
                }
                return;
            }

            if (untouched is null)
            {
                LogOnce(tableName + " was left alone: the game has no table for " + category
                    + " to add to");
                health.TableFailed(tableName, "the game has no table for " + category);
                return;
            }

            JSONAccess.DialogueData data = untouched;
            ContentTable merged = Snapshot(data);

            // The dialogue keeps a copy from before the merge, for reviving the
            // movement lines.
            bool isDialogue = string.Equals(category, "DIALOGUE", StringComparison.Ordinal);
            // The clone is taken before the merge, so the revive step sees the dialogue as the
            // game shipped it.
            ContentTable beforeRevive = isDialogue ? merged.Clone() : null;

            ContentMergeReport report = ContentMerge.Apply(merged, table,
                ContentCategory.ModeOf(category), ContentMerge.LastShippedPhotoId, DonorPortraits.ForRecords());

            if (isDialogue)
            {
                ContentMerge.ReviveMovementLines(beforeRevive, report);
            }

            // The merge works on a snapshot; only the replay of its operations writes to the
            // game's live entry list.
            if (data?.entries != null)
            {
                // Each operation carries the exact name and value to write.
                ContentReplay.Run(new GameTable(data.entries), report.Operations);
            }

            // Read back off the game's own table once the merge has written it.
            if (string.Equals(category, "MISC", StringComparison.Ordinal))
            {
                // The rows are read back from the live table after replay, so the ranges count
                // what the game will really hold.
                Rows.ReadFrom(Snapshot(data));
                Log.Info("review rolls now draw perfect " + Rows.Perfect + ", each tier "
                    + Rows.Tier + ", names " + Rows.ReviewerName);
            }

            foreach (string collision in report.Collisions)
            {
                LogOnce(tableName + ": " + collision + " was already taken, so it was skipped");
            }

            Log.Info(tableName + " in " + language + ": " + report);
            // The view is stored only after a full merge, so a table that threw never enters the
            // integrity check.
            _views[category] = merged;
            health.TableMerged(tableName);
            CheckWhenReady();
        }

        /// <summary>
        /// Once every table is in, checks the merged views together against the
        /// switches and records the result.
        /// </summary>
        private void CheckWhenReady()
        {
            // Nothing is checked until health says every table is in; an earlier call is a quiet
            // no-op.
            if (!ContentHealth.Current.ReadyToCheck)
            {
                return;
            }

            ContentLookup lookup = new ContentLookup();
            foreach (string category in ContentCategory.All)
            {
                if (_views.TryGetValue(category, out ContentTable table))
                {
                    lookup.Add(category, table);
                }
            }

            ContentIntegrityReport report = ContentIntegrity.Verify(lookup, Switches());
            ContentHealth.Current.Checked(report);

            if (report.Passed)
            {
                Log.Warning(report.Summary());
                return;
            }

            Log.Error(report.Summary() + ". Every feature that reads the pack sits this session out.");
        }

        /// <summary>
        /// The merge raised instead of finishing. The table is not to be trusted after
        /// that, so it is marked failed, unless health already holds a problem.
        /// </summary>
        private void MergeThrew(string category, Exception error)
        {
            string tableName = ContentCategory.TableName(category);
            // A problem already held is kept as the first cause rather than overwritten by this
            // exception.
            if (tableName != null && ContentHealth.Current.Problem == null)
            {
                _views.Remove(category);
                ContentHealth.Current.TableFailed(tableName, error.Message);
            }
        }

        /// <summary>Which switches are on.</summary>
        private ContentSwitches Switches()
        {
            return new ContentSwitches(
                _config.GetBool("60 Content", "Extra EOD Lines"),
                _config.GetBool("60 Content", "Extra Reviews"),
                _config.GetBool("60 Content", "Extra ID Records"));
        }

        /// <summary>
        /// The pack for a language, loaded the first time it is asked for and again
        /// only when the language changes under it. Problems found on the way are
        /// written once each.
        /// </summary>
        private ContentPack PackFor(string language)
        {
            // The cache is keyed on the exact language string, so a change of language, even in
            // case, reloads the pack.
            if (_pack is not null && string.Equals(_packLanguage, language, StringComparison.Ordinal))
            {
                return _pack;
            }

            // The preload is asked first; it reads on the spot when it has nothing ready, and the
            // origin says which happened.
            _pack = _preload.Get(language, out ContentPackOrigin origin);
            _packLanguage = language;

            foreach (string problem in _pack.Problems)
            {
                LogOnce(problem);
            }

            ContentHealth health = ContentHealth.Current;

            // A pack with no manifest, or one of an unsupported version, is still cached and
            // returned; OnCategoryLoaded then leaves every table alone.
            if (_pack.Manifest is null || !_pack.Manifest.IsSupported)
            {
                string reason = _pack.Manifest is null
                    ? (_pack.Problems.Count > 0 ? _pack.Problems[0] : "the content pack did not load")
                    : "the pack is content version " + _pack.Manifest.ContentVersion
                      + " and this build reads up to " + 1;
                health.PackFailed(reason);
                _packJustLoaded = "no usable pack, " + reason;
                return _pack;
            }

            string originName;
            if (origin == ContentPackOrigin.Preloaded)
            {
                originName = "pack from the preload";
            }
            else
            {
                originName = "pack read on the spot";
            }
            _packJustLoaded = originName;

            // The cast index is rebuilt from the pack's own dialogue each time a usable pack is
            // loaded, before any merge uses it.
            GeneratedCastIndex.Current = GeneratedCastIndex.From(_pack.Table("DIALOGUE"));

            // Recorded again only when health holds a problem or the pack changed.
            if (health.Problem != null
                || !string.Equals(health.PackHash, _pack.Fingerprint, StringComparison.Ordinal))
            {
                health.PackRead(_pack.Manifest, _pack.Fingerprint);
            }

            string gameVersion = ContentGate.GameVersionNote(
                _pack.Manifest, UnityEngine.Application.version);
            if (gameVersion is not null)
            {
                LogOnce(gameVersion);
            }

            Log.Info(ContentGate.Stamp(_pack.Manifest) + " loaded for " + language
                + ", fingerprint " + _pack.Fingerprint);

            return _pack;
        }

        /// <summary>
        /// A copy of the game's table, as the merge wants it.
        /// </summary>
        private static ContentTable Snapshot(JSONAccess.DialogueData data)
        {
            ContentTable table = new ContentTable();
            if (data?.entries == null)
            {
                return table;
            }

            for (int e = 0; e < data.entries.Count; e++)
            {
                JSONAccess.DialogueEntry raw = data.entries[e];
                // Null entries and null values are skipped, so the snapshot may hold fewer items
                // than the game's list.
                if (raw == null)
                {
                    continue;
                }

                ContentEntry entry = new ContentEntry(raw.name);
                if (raw.values != null)
                {
                    for (int v = 0; v < raw.values.Count; v++)
                    {
                        JSONAccess.ValueEntry value = raw.values[v];
                        if (value != null)
                        {
                            entry.Values.Add(new ContentValue(value.key, value.value));
                        }
                    }
                }
                table.Entries.Add(entry);
            }

            return table;
        }

        /// <summary>Writes a problem once, however often the game is shown it.</summary>
        private void LogOnce(string message)
        {
            // HashSet.Add returns false for a message already seen, so each exact text is logged
            // once per module lifetime.
            if (_loggedProblems.Add(message))
            {
                Log.Warning(message);
            }
        }

        /// <summary>
        /// The game's own entry list, as the replay writes to it.
        /// </summary>
        private sealed class GameTable : IReplayTable<JSONAccess.DialogueEntry, JSONAccess.ValueEntry>
        {
            private readonly Il2CppSystem.Collections.Generic.List<JSONAccess.DialogueEntry> _entries;

            public GameTable(Il2CppSystem.Collections.Generic.List<JSONAccess.DialogueEntry> entries)
            {
                _entries = entries;
            }

            public int EntryCount => _entries.Count;

            public JSONAccess.DialogueEntry EntryAt(int index) => _entries[index];

            public string NameOf(JSONAccess.DialogueEntry entry) => entry.name;

            public JSONAccess.DialogueEntry AddEntry(string name)
            {
                JSONAccess.DialogueEntry entry = new JSONAccess.DialogueEntry
                {
                    name = name,
                    values = new Il2CppSystem.Collections.Generic.List<JSONAccess.ValueEntry>(),
                };
                _entries.Add(entry);
                return entry;
            }

            public bool HasValues(JSONAccess.DialogueEntry entry) => entry.values != null;

            /// <summary>
            /// Calls this only after HasValues, since a null values list would throw here.
            /// </summary>
            public int ValueCount(JSONAccess.DialogueEntry entry) => entry.values.Count;

            public JSONAccess.ValueEntry ValueAt(JSONAccess.DialogueEntry entry, int index) =>
                entry.values[index];

            public string KeyOf(JSONAccess.ValueEntry value) => value.key;

            public void SetValue(JSONAccess.ValueEntry value, string text) => value.value = text;

            public JSONAccess.ValueEntry AddValue(JSONAccess.DialogueEntry entry, string key, string text)
            {
                JSONAccess.ValueEntry value = new JSONAccess.ValueEntry { key = key, value = text };
                entry.values.Add(value);
                return value;
            }
        }

        /// <summary>
        /// Pack files read as they sit on disk.
        /// </summary>
        private sealed class FolderSource : IContentSource
        {
            private readonly string _root;

            public FolderSource(string root)
            {
                _root = root;
            }

            public bool TryRead(string relativePath, out string text)
            {
                // Pack paths use forward slashes; they are turned into this OS's separator before
                // joining to the root.
                string path = Path.Combine(_root, relativePath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    text = null;
                    return false;
                }

                text = File.ReadAllText(path);
                return true;
            }
        }

        /// <summary>
        /// After the game has loaded a category, merges the pack into it.
        /// </summary>
        [HarmonyPatch(typeof(JSONAccess), nameof(JSONAccess.LoadCategoryFromText))]
        internal static class CategoryLoadedPatch
        {
            private static void Postfix(JSONAccess __instance, string category)
            {
                ContentModule module = _live;
                if (module is null)
                {
                    return;
                }

                long start = Stopwatch.GetTimestamp();
                // Cleared per call, so the timing line names a pack load only when this very
                // category caused one.
                module._packJustLoaded = null;
                try
                {
                    module.OnCategoryLoaded(__instance, category);
                }
                catch (Exception error)
                {
                    // A merge that falls over costs the extra content, never the game.
                    module.LogOnce("the content merge failed on " + category
                        + " and that table was left as the game loaded it: " + error.Message);
                    // The exception is swallowed here, so the game's own loader carries on with
                    // the unmerged table.
                    module.MergeThrew(category, error);
                }
                double millis = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                module.Log.Verbose(category + " took " + millis.ToString("0.0", CultureInfo.InvariantCulture)
                    + " ms in the loader postfix" + (module._packJustLoaded == null ? "" : ", " + module._packJustLoaded));
            }
        }
    }
}
