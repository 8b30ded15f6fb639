using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Overtime.Logic
{
    /// <summary>
    /// What the shop's doors remember between nights: the incidents each night left behind and the
    /// nights whose email has already been shown. Committing a night again replaces what it recorded.
    ///
    /// A save made before this existed has no book at all, and it is read as an empty one. A book that
    /// cannot be read is flagged as corrupt rather than silently accepted.
    /// </summary>
    public sealed class DoorBook
    {
        /// <summary>
        /// Written after the header and a tab on the first line; Decode only checks that the header
        /// and tab are there, so the number itself is never compared on read.
        /// </summary>
        public const int FormatVersion = 1;

        private const string Header = "overtime doors";

        private readonly List<DoorIncident> _incidents = new List<DoorIncident>();
        /// <summary>
        /// Keyed by the night an incident happened; the value is the night its email was shown on.
        /// </summary>
        private readonly Dictionary<int, int> _shown = new Dictionary<int, int>();

        private DoorBook(int saveSeed)
        {
            SaveSeed = saveSeed;
        }

        /// <summary>The seed the book was recorded against. Incidents are only recovered while this matches.</summary>
        public int SaveSeed { get; }

        /// <summary>True when a book was present but could not be read.</summary>
        public bool WasCorrupt { get; private set; }

        public IReadOnlyList<DoorIncident> Incidents => _incidents;

        public static DoorBook Empty(int saveSeed) => new DoorBook(saveSeed);

        // ------------------------------------------------------------- read

        public static DoorBook Decode(string text, int saveSeed)
        {
            DoorBook book = new DoorBook(saveSeed);
            // A null or blank save is a save from before the book, so it reads as empty and is not
            // flagged corrupt.
            if (string.IsNullOrWhiteSpace(text)) return book;

            // Carriage returns are dropped first so a book saved with CRLF endings splits into the
            // same lines.
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            if (!lines[0].StartsWith(Header + "\t", StringComparison.Ordinal))
            {
                book.WasCorrupt = true;
                return book;
            }
            // Any line that fails its own checks, or has an unknown first cell, marks the whole
            // book corrupt and stops, keeping only what was read before it.
            foreach (string line in lines.Skip(1))
            {
                string[] cells = line.Split('\t');
                switch (cells[0])
                {
                    case "seed":
                        if (cells.Length == 2 && Int(cells[1], out int seed))
                        {
                            // Incidents read before the seed line are thrown away with the rest;
                            // Encode always writes the seed line second, so this only matters for
                            // hand-edited text.
                            if (seed != saveSeed)
                            {
                                // A book that names another save describes somebody else's shop.
                                return new DoorBook(saveSeed);
                            }
                            continue;
                        }
                        break;
                    case "incident":
                        // An incident is kept only for a door the catalogue knows and a defined
                        // non-zero penalty, so "None" never comes back from a save.
                        if (cells.Length == 5
                            && Int(cells[1], out int night)
                            && Int(cells[3], out int penaltyCode)
                            && Int(cells[4], out int seconds)
                            && DoorCatalogue.Find(cells[2]) != null && Enum.IsDefined(typeof(DoorPenalty), (byte)penaltyCode)
                            && penaltyCode != 0)
                        {
                            book._incidents.Add(new DoorIncident(night, cells[2], (DoorPenalty)(byte)penaltyCode, seconds));
                            continue;
                        }
                        break;
                    case "emailed":
                        if (cells.Length == 3 && Int(cells[1], out int of) && Int(cells[2], out int shown))
                        {
                            // A repeated night keeps the last value read.
                            book._shown[of] = shown;
                            continue;
                        }
                        break;
                    // Blank lines, such as the one after the trailing newline, are skipped.
                    case "":
                        continue;
                }
                book.WasCorrupt = true;
                return book;
            }
            return book;
        }

        // ------------------------------------------------------------- write

        public string Encode()
        {
            StringBuilder text = new StringBuilder();
            text.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("seed\t").Append(SaveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (DoorIncident incident in _incidents)
            {
                text.Append("incident\t").Append(incident.Night.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(incident.Door)
                    .Append('\t').Append(((byte)incident.Penalty).ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(incident.Seconds.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            // Sorted by night so the same book always encodes to the same text.
            foreach (KeyValuePair<int, int> shown in _shown.OrderBy(p => p.Key))
            {
                text.Append("emailed\t").Append(shown.Key.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(shown.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return text.ToString();
        }

        // --------------------------------------------------------- recording

        /// <summary>
        /// Replaces whatever is recorded for the night that was just finished, and forgets whether its
        /// email was shown. Replaying a night overwrites what it recorded before.
        /// </summary>
        public void Commit(int night, IEnumerable<DoorIncident> tonight)
        {
            // Removing the night's incidents and its shown mark first is what makes a replayed
            // night replace, not add to, what it recorded.
            _incidents.RemoveAll(i => i.Night == night);
            _shown.Remove(night);
            foreach (DoorIncident incident in tonight ?? Enumerable.Empty<DoorIncident>())
            {
                // Null entries and "None" penalties are dropped, matching what Decode will accept.
                if (incident != null && incident.Penalty != DoorPenalty.None)
                {
                    // Copied with the committed night, so an incident carrying another night
                    // number is filed under this one.
                    _incidents.Add(new DoorIncident(night, incident.Door, incident.Penalty, incident.Seconds));
                }
            }
        }

        /// <summary>How many slams were recorded on nights before the given one.</summary>
        public int SlamsBefore(int night)
        {
            return _incidents.Count(i => i.Night < night && i.Penalty == DoorPenalty.Slam);
        }

        /// <summary>
        /// The incident whose email should open the given night, if one is owed.
        ///
        /// The two nights before it are looked at, nearest first. A night whose email was already shown
        /// on an earlier night is skipped. Among a night's incidents that have an email, a door left open
        /// comes first, then the one that stood open longest.
        /// </summary>
        public DoorIncident EmailOwed(int night)
        {
            // Looks back one night, then two; nothing older than two nights is ever owed.
            for (int of = 1; of <= 2; of++)
            {
                int last = night - of;
                // Skipped only when shown on an earlier night; if it was marked on this same
                // night, it is offered again, so reopening the same night shows the same email.
                if (_shown.TryGetValue(last, out int shown) && shown < night) continue;

                DoorIncident owed = _incidents
                    .Where(i => i.Night == last && DoorAftermath.EmailFor(i) != null)
                    .OrderByDescending(i => i.Penalty == DoorPenalty.LeftOpen)
                    .ThenByDescending(i => i.Seconds)
                    .FirstOrDefault();
                if (owed != null) return owed;
            }
            return null;
        }

        /// <summary>
        /// Records that the email for incidentNight was shown on night, so later nights skip it.
        /// </summary>
        public void MarkEmailed(int incidentNight, int night)
        {
            _shown[incidentNight] = night;
        }

        private static bool Int(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
