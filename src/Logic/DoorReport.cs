namespace Overtime.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>Tonight's door trouble for the morning report: how many incidents came at the doors
    /// and, per door, its longest stretch in minutes. The caption comes from the phrase file:
    /// <list type="bullet"><item>
    /// <c>Doors Report One</c>, <c>Doors Report Many</c> and <c>Doors Report Many Doors</c> carry
    /// <c>&lt;COUNT&gt;</c> (the number of incidents) and <c>&lt;DOORS&gt;</c> (the per-door clauses
    /// joined with ", ");
    /// </item><item>
    /// the per-door <c>Doors Report Back Door</c>, <c>Doors Report Side Door</c> and
    /// <c>Doors Report Loading Bay</c> carry <c>&lt;MINUTES&gt;</c>.
    /// </item></list>
    /// Pure function of its inputs.</summary>
    public sealed class DoorReport
    {
        /// <summary>The wire-format version this build encodes and accepts.</summary>
        public const byte FormatVersion = 1;

        /// <summary>The game's text category the phrases sit in.</summary>
        public const string Category = "UI Text 4";

        /// <summary>The caption keys.</summary>
        public const string OneKey = "Doors Report One";
        public const string ManyKey = "Doors Report Many";
        public const string ManyDoorsKey = "Doors Report Many Doors";

        /// <summary>The placeholders the phrase file carries.</summary>
        public const string CountToken = "<COUNT>";
        public const string DoorsToken = "<DOORS>";
        public const string MinutesToken = "<MINUTES>";

        /// <summary>How many doors the wire carries at most.</summary>
        private const int MostDoors = 8;

        public DoorReport(int night, int things, IReadOnlyList<(string door, int minutes)> doors)
        {
            Night = night;
            Things = things;
            // A null list becomes empty, so Doors is never null.
            Doors = doors ?? Array.Empty<(string, int)>();
        }

        /// <summary>Tonight's night number.</summary>
        public int Night { get; }

        /// <summary>How many incidents came at the doors.</summary>
        public int Things { get; }

        /// <summary>Each door that counted, with its longest stretch in minutes, in the order of its
        /// first incident.</summary>
        public IReadOnlyList<(string door, int minutes)> Doors { get; }

        /// <summary>The per-door clause's key: back, side and bay; null for any other door.</summary>
        public static string DoorKey(string door)
            => door switch
            {
                "back" => "Doors Report Back Door",
                "side" => "Doors Report Side Door",
                "bay" => "Doors Report Loading Bay",
                _ => null,
            };

        /// <summary>Every key the feature uses: the three captions, then the per-door clause of each
        /// door in the catalogue.</summary>
        public static IEnumerable<string> Keys()
        {
            yield return OneKey;
            yield return ManyKey;
            yield return ManyDoorsKey;
            foreach (DoorSpot spot in DoorCatalogue.All)
                yield return DoorKey(spot.Key);
        }

        /// <summary>Tonight's incidents folded into a report: the incidents of this night with a
        /// penalty at a catalogued door, grouped per door. <c>null</c> when nothing counted.</summary>
        public static DoorReport From(int night, IEnumerable<DoorIncident> incidents)
        {
            List<DoorIncident> tonight = (incidents ?? Enumerable.Empty<DoorIncident>())
                .Where(i => i != null && i.Night == night && i.Penalty != DoorPenalty.None && DoorCatalogue.Find(i.Door) != null)
                .ToList();
            if (tonight.Count == 0)
                return null;

            // one clause per door with its longest stretch, ordered by the door's first incident
            List<(string, int)> stretches = tonight
                .GroupBy(i => i.Door, StringComparer.Ordinal)
                .OrderBy(g => g.Min(i => tonight.IndexOf(i)))
                .Select(g => (g.Key, Minutes(g.Max(i => i.Seconds))))
                .ToList();

            return new DoorReport(night, tonight.Count, stretches);
        }

        /// <summary>Whether the report is still to be shown: true unless the same report was
        /// already shown for this night.</summary>
        public static bool ShouldShow(int shownNight, long shownOn, long report, int night)
            => shownOn != report || shownNight != night;

        /// <summary>Minutes a stretch reads as: rounded to the nearest whole minute, floored at
        /// one.</summary>
        public static int Minutes(int seconds)
            => Math.Max(1, (int)Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero));

        /// <summary>The caption for this report, read through <paramref name="read"/> and filled in.
        /// <c>null</c> when there is nothing to speak or a text could not be read.</summary>
        public string Compose(Func<string, string> read)
        {
            if (read == null || Things <= 0 || Doors.Count == 0)
                return null;

            // A single incident uses One, several at one door use Many, and otherwise ManyDoors.
            string key = Things == 1 ? OneKey
                : Doors.Count == 1 ? ManyKey
                : ManyDoorsKey;
            string template = read(key);
            List<string> clauses = new List<string>();
            foreach ((string door, int minutes) in Doors)
            {
                string clauseKey = DoorKey(door);
                string clause = clauseKey == null ? null : read(clauseKey);
                // One unreadable door clause drops the whole caption, so a partial list is never
                // shown.
                if (string.IsNullOrEmpty(clause))
                    return null;
                clauses.Add(clause.Replace(MinutesToken, minutes.ToString(CultureInfo.InvariantCulture)));
            }
            return string.IsNullOrEmpty(template) ? null : template
                .Replace(CountToken, Things.ToString(CultureInfo.InvariantCulture))
                .Replace(DoorsToken, string.Join(", ", clauses));
        }

        /// <summary>The report as bytes on the wire: the format version, the night, the incident
        /// count and the door count (each clamped to a byte, at most <see cref="MostDoors"/> doors),
        /// then each door's key and minutes (clamped too).</summary>
        public byte[] Encode()
        {
            // Things and minutes are clamped to 255 and doors are capped at 8. A decoded report
            // can differ from the one that was encoded.
            WireWriter writer = new WireWriter()
                .WriteByte(FormatVersion)
                .WriteInt32(Night)
                .WriteByte((byte)Math.Clamp(Things, 0, byte.MaxValue))
                .WriteByte((byte)Math.Min(Doors.Count, MostDoors));
            foreach ((string door, int minutes) in Doors.Take(MostDoors))
            {
                writer.WriteString(door)
                    .WriteByte((byte)Math.Clamp(minutes, 0, byte.MaxValue));
            }
            return writer.ToArray();
        }

        /// <summary>The report the bytes name, or <c>false</c> with nothing decoded: a wrong version,
        /// a negative night, no incidents, no or too many doors, a door the catalogue does not know,
        /// or trailing bytes.</summary>
        public static bool TryDecode(byte[] payload, out DoorReport report)
        {
            report = null;
            if (payload == null)
                return false;
            WireReader reader = new WireReader(payload);
            if (!reader.TryReadByte(out byte version) || version != FormatVersion ||
                !reader.TryReadInt32(out int night) || night < 0 ||
                !reader.TryReadByte(out byte things) || things == 0 ||
                !reader.TryReadByte(out byte count) || count == 0 || count > MostDoors)
            {
                return false;
            }

            List<(string door, int minutes)> doors = new List<(string, int)>();
            for (int i = 0; i < count; i++)
            {
                // An unknown door rejects the whole report, matching the catalogue filter in From.
                if (!reader.TryReadString(out string door) || DoorCatalogue.Find(door) == null ||
                    !reader.TryReadByte(out byte minutes))
                {
                    return false;
                }
                doors.Add((door, minutes));
            }

            // Trailing bytes are rejected so that any extra data shows up as a failure.
            if (!reader.AtEnd)
                return false;
            report = new DoorReport(night, things, doors);
            return true;
        }
    }
}
