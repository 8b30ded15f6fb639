using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The three content switches, read together: extra end-of-day report
    /// lines, extra reviews and extra ID records.
    /// </summary>
    public readonly struct ContentSwitches
    {
        public ContentSwitches(bool eodLines, bool reviews, bool idRecords)
        {
            EodLines = eodLines;
            Reviews = reviews;
            IdRecords = idRecords;
        }

        /// <summary>All three switched on.</summary>
        public static ContentSwitches AllOn => new ContentSwitches(true, true, true);

        /// <summary>Whether the extra end-of-day report lines are offered.</summary>
        public bool EodLines { get; }

        /// <summary>Whether the extra reviews and reviewer names are offered.</summary>
        public bool Reviews { get; }

        /// <summary>Whether the ID table is offered.</summary>
        public bool IdRecords { get; }
    }

    /// <summary>
    /// Decides which parts of the pack the content switches hold back.
    /// </summary>
    public static class ContentSwitchGate
    {
        /// <summary>
        /// The title of the switch that holds a whole category back, or `null`
        /// when none does.
        /// </summary>
        public static string CategoryHeldBy(ContentSwitches switches, string category)
        {
            // Only the ID category is held back whole; the other switches act per entry through
            // Offer.
            return category == "ID_DB" && !switches.IdRecords
                ? "Extra ID Records"
                : null;
        }

        /// <summary>
        /// The misc table without the entries whose switch is off; each entry
        /// left out is noted in `leftOut` with the switch that held it.
        /// Any other category, or all switches on, gives the table as it is.
        /// </summary>
        public static ContentTable Offer(ContentSwitches switches, string category, ContentTable pack,
            List<string> leftOut)
        {
            // The table is returned as is, not copied, when nothing is held back.
            if (pack == null || category != "MISC") return pack;
            if (switches.EodLines && switches.Reviews) return pack;

            var offered = new ContentTable();
            foreach (var entry in pack.Entries)
            {
                var heldBy = HeldBy(switches, entry.Name);
                // Entries that are kept are shared with the pack's table, not cloned, so editing
                // the offered table changes the pack's.
                if (heldBy == null) offered.Entries.Add(entry);
                else leftOut?.Add(entry.Name + " (" + heldBy + " is off)");
            }

            return offered;
        }

        private static string HeldBy(ContentSwitches switches, string entryName)
        {
            if (!switches.EodLines && Array.IndexOf(EodEntries, entryName) >= 0)
                return "Extra EOD Lines";
            if (!switches.Reviews && Array.IndexOf(ReviewEntries, entryName) >= 0)
                return "Extra Reviews";
            return null;
        }

        private static readonly string[] EodEntries = { "EOD Report Names", "EOD Report Descs" };
        private static readonly string[] ReviewEntries = { "Reviews", "Reviewer Names" };
    }
}
