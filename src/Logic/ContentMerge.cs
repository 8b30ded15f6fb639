using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// One thing the merge did to a database, so what it changed can be shown without reading a file back.
    /// </summary>
    public struct ContentMergeOp
    {
        /// <summary>
        /// A record only; building one changes no database.
        /// </summary>
        public ContentMergeOp(string entry, string key, string value, bool startsANewEntry)
        {
            Entry = entry;
            Key = key;
            Value = value;
            StartsANewEntry = startsANewEntry;
        }

        /// <summary>The entry the change is made to, or the one gained.</summary>
        public string Entry { get; }

        /// <summary>The key written, or null for a new entry that carries no key of its own.</summary>
        public string Key { get; }

        /// <summary>What was written, or null for a new entry with no keys.</summary>
        public string Value { get; }

        /// <summary>True on the first change of a new entry.</summary>
        public bool StartsANewEntry { get; }
    }

    /// <summary>
    /// What merging a pack into a database changed, and what it could not touch. A key that already
    /// holds text is never overwritten, and it is listed as a collision.
    /// </summary>
    public sealed class ContentMergeReport
    {
        /// <summary>Entries added, each with all of its keys.</summary>
        public int EntriesAdded { get; internal set; }

        /// <summary>Keys added, including the keys of the entries added above.</summary>
        public int ValuesAdded { get; internal set; }

        /// <summary>Rows that were blank and are now carried.</summary>
        public int BlanksFilled { get; internal set; }

        /// <summary>Entries whose declared photo id has no card art behind it, and so were set to none.</summary>
        public int PhotoIdsDropped { get; internal set; }

        /// <summary>Entries whose photo id without art was replaced by their portrait's.</summary>
        public int PortraitsBorrowed { get; internal set; }

        /// <summary>Shipped entries whose photo id was set to their portrait's.</summary>
        public int CardsSwapped { get; internal set; }

        /// <summary>Shipped entries with a Movement1 line and no Movements1 line, recorded for revival.</summary>
        public int MovementLinesRevived { get; internal set; }

        /// <summary>Entries and keys that were left alone.</summary>
        public List<string> Collisions { get; } = new List<string>();

        /// <summary>
        /// What the merge changed, in order.
        /// </summary>
        public List<ContentMergeOp> Operations { get; } = new List<ContentMergeOp>();

        /// <summary>
        /// Revived, borrowed and swapped counts are named only when above zero. Dropped photo ids
        /// are not named.
        /// </summary>
        public override string ToString()
        {
            return EntriesAdded + " entries, " + ValuesAdded + " lines, "
                + BlanksFilled + " reserved rows filled, " + Collisions.Count + " skipped"
                + (MovementLinesRevived > 0 ? ", " + MovementLinesRevived + " walking lines revived" : "")
                + (PortraitsBorrowed > 0 ? ", " + PortraitsBorrowed + " cards from the body worn" : "")
                + (CardsSwapped > 0 ? ", " + CardsSwapped + " shipped cards moved to the body worn" : "");
        }
    }

    public static class ContentMerge
    {
        /// <summary>The highest photo id the ship has art for.</summary>
        public const int LastShippedPhotoId = 114;

        /// <summary>The photo id that shows no picture.</summary>
        public const int NoPhotoId = -1;

        /// <summary>
        /// Must match the card key ContentIntegrity checks.
        /// </summary>
        private const string PhotoIdKey = "PHOTO ID";

        /// <summary>
        /// Shipped cards whose description is rewritten when they are given their portrait's photo.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, ValueTuple<string, string>> Redescribed =
            new Dictionary<string, ValueTuple<string, string>>(StringComparer.Ordinal)
            {
                ["Greta Darling"] = new ValueTuple<string, string>("DESC2", "- Hair dyed black"),
            };

        public const string MovementsKey = "Movements1";
        public const string DeadMovementKey = "Movement1";

        /// <summary>
        /// Records a Movements1 line, carrying the Movement1 value, for each shipped entry that has the
        /// latter but not the former.
        /// </summary>
        public static void ReviveMovementLines(ContentTable shipped, ContentMergeReport report)
        {
            // Only records the change in the report; the shipped table is left as it is.
            if (shipped == null)
                throw new ArgumentNullException(nameof(shipped));
            if (report == null)
                throw new ArgumentNullException(nameof(report));
            foreach (ContentEntry entry in shipped.Entries)
            {
                string dead = null;
                bool carried = false;
                foreach (ContentValue value in entry.Values)
                {
                    if (value.Key == MovementsKey)
                        carried = true;
                    else if (value.Key == DeadMovementKey)
                        dead = value.Value;
                }
                // An entry that already carries Movements1 is left alone even if Movement1
                // differs. An empty Movement1 is not revived.
                if (carried || string.IsNullOrEmpty(dead))
                    continue;
                report.Operations.Add(new ContentMergeOp(entry.Name, MovementsKey, dead, false));
                report.MovementLinesRevived++;
            }
        }

        /// <summary>
        /// Merges the pack's words into a shipped database. Per-entry mode adds entries the shipped
        /// database does not have; per-key mode adds keys and fills keys the shipped entry leaves blank.
        /// </summary>
        /// <param name="shipped">The game's own table, which receives the pack's words.</param>
        /// <param name="pack">The pack's table for the same database and language.</param>
        /// <param name="mode">How much of the pack's table to use.</param>
        /// <param name="lastPhotoIdWithArt">
        /// The highest photo id the client installs art for. A carried entry declaring a higher id
        /// would name a photo that does not exist, so it is given its portrait's or held at -1.
        /// </param>
        public static ContentMergeReport Apply(ContentTable shipped, ContentTable pack, ContentMergeMode mode,
            int lastPhotoIdWithArt = ContentMerge.LastShippedPhotoId, IReadOnlyDictionary<string, int> portraits = null)
        {
            if (shipped == null)
                throw new ArgumentNullException(nameof(shipped));
            if (pack == null)
                throw new ArgumentNullException(nameof(pack));

            ContentMergeReport report = new ContentMergeReport();

            // The entries the ship built, and nothing copied in beside them.
            HashSet<ContentEntry> notCopied = new HashSet<ContentEntry>(shipped.Entries);

            // Ordered, so the same pack always merges the same way.
            foreach (ContentEntry packEntry in pack.Entries)
            {
                // Per-entry mode only adds whole entries; the other mode only adds to entries the
                // ship already has.
                if (mode == ContentMergeMode.PerEntry)
                    MergeWholeEntry(shipped, packEntry, lastPhotoIdWithArt, portraits, report);
                else
                    MergeKeys(shipped, packEntry, report);
            }

            // Only per-entry mode swaps shipped cards; per-key mode never touches photo ids.
            if (mode == ContentMergeMode.PerEntry)
                SwapShippedCards(shipped, notCopied, lastPhotoIdWithArt, portraits, report);
            return report;
        }

        /// <summary>
        /// Gives each shipped entry named in the portraits the photo id of its portrait, where that id has art.
        /// </summary>
        public static void SwapShippedCards(ContentTable shipped, ICollection<ContentEntry> shippedEntries,
            int lastPhotoIdWithArt, IReadOnlyDictionary<string, int> portraits, ContentMergeReport report)
        {
            if (shipped == null || portraits == null || report == null)
                return;
            // Sorted by ordinal name so the operations come out in the same order each run,
            // whatever the dictionary's order.
            List<string> names = new List<string>(portraits.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                int photo = portraits[name];
                ContentEntry entry = shipped.Find(name);
                if (entry == null)
                    continue;
                // Only an entry that came out of the ship's own database. An entry the pack added is
                // already carrying its own card.
                if (shippedEntries != null && !shippedEntries.Contains(entry))
                    continue;
                // A photo id outside the art names no one.
                if (photo < 0 || photo > lastPhotoIdWithArt)
                    continue;
                // The description is rewritten even when the card already matches, so a swap done
                // earlier still leaves the matching text.
                Describe(entry, report);
                ContentValue value = entry.Find(PhotoIdKey);
                string wanted = photo.ToString(CultureInfo.InvariantCulture);
                // An entry already wearing the card is not counted as changed.
                if (value == null || string.Equals(value.Value, wanted, StringComparison.Ordinal))
                    continue;
                value.Value = wanted;
                report.CardsSwapped++;
                report.Operations.Add(new ContentMergeOp(entry.Name, PhotoIdKey, wanted, false));
            }
        }

        /// <summary>
        /// Rewrites the description line of an entry listed in Redescribed.
        /// </summary>
        private static void Describe(ContentEntry entry, ContentMergeReport report)
        {
            // Runs only for names in Redescribed, and only when its line exists and differs.
            if (!Redescribed.TryGetValue(entry.Name, out (string Key, string Text) line))
                return;
            ContentValue value = entry.Find(line.Key);
            if (value == null || string.Equals(value.Value, line.Text, StringComparison.Ordinal))
                return;
            value.Value = line.Text;
            report.Operations.Add(new ContentMergeOp(entry.Name, line.Key, line.Text, false));
        }

        /// <summary>
        /// Adds a copy of the pack's entry, unless the shipped database already has one by that name.
        /// </summary>
        private static void MergeWholeEntry(ContentTable shipped, ContentEntry packEntry,
            int lastPhotoIdWithArt, IReadOnlyDictionary<string, int> portraits, ContentMergeReport report)
        {
            // Found by name, so a pack entry whose name is already shipped adds nothing, not even
            // the keys the shipped one lacks.
            if (shipped.Find(packEntry.Name) != null)
            {
                // Never overwrite a shipped entry. The collision is reported so the log says what was
                // left alone.
                report.Collisions.Add(packEntry.Name);
                return;
            }
            // A copy is fixed and stored, so the pack's own table is left as it is.
            ContentEntry copy = packEntry.Clone();
            PhotoFix fix = FixPhotoIdWithoutArt(copy, lastPhotoIdWithArt, portraits);
            if (fix == PhotoFix.Dropped)
                report.PhotoIdsDropped++;
            else if (fix == PhotoFix.Borrowed)
                report.PortraitsBorrowed++;
            shipped.Entries.Add(copy);
            report.EntriesAdded++;
            // Every key of a new entry counts as a value added.
            report.ValuesAdded += copy.Values.Count;
            // The first operation is the one that creates the entry.
            bool first = true;
            foreach (ContentValue value in copy.Values)
            {
                report.Operations.Add(new ContentMergeOp(copy.Name, value.Key, value.Value, first));
                // Only the first key's operation starts the entry; the rest add to it.
                first = false;
            }
            // An entry with nothing to carry is still an operation of its own.
            if (copy.Values.Count == 0)
                report.Operations.Add(new ContentMergeOp(copy.Name, null, null, true));
        }

        private static void MergeKeys(ContentTable shipped, ContentEntry packEntry, ContentMergeReport report)
        {
            ContentEntry target = shipped.Find(packEntry.Name);
            // In per-key mode a pack entry the ship lacks is not added; it is listed as a
            // collision.
            if (target == null)
            {
                report.Collisions.Add(packEntry.Name);
                return;
            }
            foreach (ContentValue packValue in packEntry.Values)
            {
                ContentValue existing = target.Find(packValue.Key);
                if (existing == null)
                {
                    target.Values.Add(new ContentValue(packValue.Key, packValue.Value));
                    report.ValuesAdded++;
                    report.Operations.Add(new ContentMergeOp(target.Name, packValue.Key, packValue.Value, false));
                    continue;
                }
                // A key holding only whitespace counts as blank and is filled.
                if (string.IsNullOrWhiteSpace(existing.Value))
                {
                    existing.Value = packValue.Value;
                    report.BlanksFilled++;
                    report.Operations.Add(new ContentMergeOp(target.Name, packValue.Key, packValue.Value, false));
                    continue;
                }
                // A key that holds text is kept and listed as "entry / key".
                report.Collisions.Add(packEntry.Name + " / " + packValue.Key);
            }
        }

        private enum PhotoFix { None, Dropped, Borrowed }

        private static PhotoFix FixPhotoIdWithoutArt(ContentEntry entry, int lastPhotoIdWithArt,
            IReadOnlyDictionary<string, int> portraits)
        {
            ContentValue value = entry.Find(PhotoIdKey);
            // A missing or unreadable photo id, or one at or below the last id with art, is left
            // as it is. Ids below zero are kept too.
            if (value == null || !int.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                || id <= lastPhotoIdWithArt)
                return PhotoFix.None;
            // A portrait id is taken only if it has art, 0 through lastPhotoIdWithArt; otherwise
            // the card shows no picture.
            if (portraits != null && portraits.TryGetValue(entry.Name, out int instead)
                && instead >= 0 && instead <= lastPhotoIdWithArt)
            {
                value.Value = instead.ToString(CultureInfo.InvariantCulture);
                return PhotoFix.Borrowed;
            }
            value.Value = NoPhotoId.ToString(CultureInfo.InvariantCulture);
            return PhotoFix.Dropped;
        }
    }
}
