using System.Collections.Generic;

namespace Overtime.Logic
{
    // What a night's plan did: how many customers moved, who told as somebody else,
    // who stood in, who was redealt, and what happened to the visitors.
    public sealed class StoryNightReport
    {
        /// <summary>
        /// Switches the summary's wording between the tutorial and story nights.
        /// </summary>
        public bool NightOne { get; set; }
        // The movable customers in the queue, and how many of them ended up in
        // another place than they started.
        public int Movable { get; set; }
        public int Moved { get; set; }
        public List<string> Tells { get; } = new List<string>();
        public List<string> StandIns { get; } = new List<string>();
        public List<string> Redealt { get; } = new List<string>();
        // Slots of story customers who ended where they started.
        public List<int> Kept { get; } = new List<int>();
        public List<string> StoryMoved { get; } = new List<string>();
        // The visitors on and off tonight's queue, and why.
        public List<string> Visitors { get; } = new List<string>();
    }

    // The account of a night, formatted once for every place it is shown.
    public static class StoryNightSummary
    {
        public static string Line(int night, string level, int saveSeed, StoryNightReport report,
                                  string eventNote = null)
        {
            // A null report prints as an empty night rather than failing.
            if (report == null) report = new StoryNightReport();
            var line = new System.Text.StringBuilder()
                .Append("night ").Append(night).Append(" (").Append(level)
                .Append(", seed ").Append(saveSeed).Append("): ")
                .Append(report.Moved).Append(" of ").Append(report.Movable)
                .Append(report.NightOne ? " after the tutorial moved, " : " everyday moved, ")
                .Append(Counted(report.Tells, "alternate tell", "alternate tells", true)).Append(", ")
                .Append(report.Redealt.Count).Append(" redealt; ");
            // On night 1 an empty Kept means no tutorial customer stayed in place.
            if (report.Kept.Count == 0)
                line.Append(report.NightOne ? "tutorial moved" : "no story customers");
            else
                line.Append(report.NightOne ? "tutorial kept at " : "story kept at ")
                    .Append(string.Join(",", report.Kept));
            if (report.StandIns.Count > 0)
                line.Append("; ").Append(Counted(report.StandIns, "stand-in", "stand-ins", false));
            if (report.StoryMoved.Count > 0)
                line.Append("; story moved: ").Append(string.Join(", ", report.StoryMoved));
            foreach (string reason in report.Visitors) line.Append("; ").Append(reason);
            if (!string.IsNullOrEmpty(eventNote)) line.Append("; ").Append(eventNote);
            return line.ToString();
        }

        public static string Turned(FlipNight flips)
        {
            // Null means nothing to show.
            if (flips == null || !flips.Changed) return null;
            var line = new System.Text.StringBuilder()
                .Append(flips.ToCopy).Append(" turned copy, ").Append(flips.ToHuman).Append(" turned human");
            if (flips.OtherTells > 0)
                line.Append(", ").Append(flips.OtherTells).Append(
                    flips.OtherTells == 1 ? " other tell" : " other tells");
            if (flips.Redrawn > 0)
                line.Append(", ").Append(flips.Redrawn).Append(" from the whole pool");
            return line.ToString();
        }

        public static string Skipped(int night, StoryNightDecision decision)
        {
            // A night below 1 prints only the reason.
            return (night >= 1 ? "night " + night + ": " : string.Empty) + decision.Reason;
        }

        private static string Counted(IReadOnlyList<string> names, string one, string many, bool zero)
        {
            // With zero set an empty list prints as "0" with the plural; otherwise it prints
            // nothing.
            if (names.Count == 0) return zero ? "0 " + many : string.Empty;
            return names.Count + " " + (names.Count == 1 ? one : many)
                + " (" + string.Join(", ", names) + ")";
        }
    }
}
