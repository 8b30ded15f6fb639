using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// What "the pack is carrying every word it could need" means, said once, so that the build, the
    /// mod's own check, a test, and any outside check all count the same thing the same way.
    /// </summary>
    public sealed class ContentIntegrityReport
    {
        /// <summary>How many hole keys to put by name in a summary.</summary>
        public const int Named = 10;

        /// <summary>
        /// A null list counts as nothing missing, so Passed is then true.
        /// </summary>
        public ContentIntegrityReport(int people, IReadOnlyList<string> missing)
        {
            People = people;
            Missing = missing ?? Array.Empty<string>();
        }

        /// <summary>How many people were checked.</summary>
        public int People { get; }

        /// <summary>"entry/key" for each absent entry and key, in the order first seen. A hole is
        /// reported once, however many checks reach it.</summary>
        public IReadOnlyList<string> Missing { get; }

        /// <summary>Everything checked is there.</summary>
        public bool Passed => Missing.Count == 0;

        public string Summary()
        {
            if (Passed)
                return "content check: " + People + " people, all resolve";

            List<string> named = new List<string>();
            // Only the first Named holes go into the text; the full count is still given. With 25
            // holes the summary reads "25 lines missing, first 10: ...".
            for (int i = 0; i < Missing.Count && i < Named; i++)
                named.Add(Missing[i]);
            return "content check: " + People + " people, " + Missing.Count + " lines missing, first " + named.Count + ": " + string.Join(", ", named);
        }
    }

    /// <summary>
    /// The integrity check on its own. Nothing here reads a file. It is handed the words the game is
    /// running with.
    /// </summary>
    public static class ContentIntegrity
    {
        /// <summary>The last generic perfect review row that is checked.</summary>
        public const int PerfectReach = 58;

        /// <summary>The last generic tiered review row that is checked.</summary>
        public const int TierReach = 19;

        /// <summary>The last reviewer name that is checked.</summary>
        public const int ReviewerNameReach = 72;

        /// <summary>The entry whose name and interaction line must be carried.</summary>
        public const string NorbertReturns = "NorbertReturns";

        private const string PhotoIdKey = "PHOTO ID";
        private const string EodNames = "EOD Report Names";
        private const string EodDescs = "EOD Report Descs";

        /// <summary>The generic rows a perfect or a tiered review can be drawn on.</summary>
        public static bool IsOrdinaryReview(bool perfectReview, int row)
        {
            // Row 0 and below are never ordinary. A perfect review reaches row 58, a tiered one
            // row 19.
            return row >= 1 && row <= (perfectReview ? PerfectReach : TierReach);
        }

        /// <summary>The roster, plus the veteran speakers whose dialogue ids fall in 250-259.</summary>
        public static IReadOnlyList<CustomerSpec> People()
        {
            // A copy, so the veteran speakers are added without changing the roster list.
            List<CustomerSpec> result = new List<CustomerSpec>(CustomerRoster.All);
            // Only speakers whose dialogue id parses as an integer from 250 to 259 join; a speaker
            // with any other id, or none, is left out.
            foreach (VeteranMoment moment in VeteranRoster.All)
                if (moment.Speaker != null
                    && int.TryParse(moment.Speaker.DialogueId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int surplusId)
                    && surplusId >= 250 && surplusId <= 259)
                    result.Add(moment.Speaker);
            return result;
        }

        public static ContentIntegrityReport Verify(ContentLookup lookup)
        {
            return Verify(lookup, ContentSwitches.AllOn);
        }

        /// <summary>With some systems off, the words for those systems are not looked for.</summary>
        public static ContentIntegrityReport Verify(ContentLookup lookup, ContentSwitches switches)
        {
            // The report lists every hole, deduplicated, in the order the checks below reach them,
            // so changing this order changes the summary.
            if (lookup == null)
                throw new ArgumentNullException(nameof(lookup));

            Holes missing = new Holes();
            IReadOnlyList<CustomerSpec> people = People();

            foreach (CustomerSpec person in people)
                CheckPerson(lookup, switches, person, missing);

            // Generated copies need a name and a greeting, and their end-of-day lines.
            foreach (ContentEntry entry in lookup.Entries("DIALOGUE"))
            {
                // Only generated copies are checked here; other DIALOGUE entries are covered by
                // their own rosters.
                if (!GeneratedCast.IsCopy(entry.Name))
                    continue;
                Need(lookup, "DIALOGUE", entry.Name, "Name", missing);
                Need(lookup, "DIALOGUE", entry.Name, "Greeting1", missing);
                // With end-of-day lines off, a copy still needs its name and greeting.
                if (!switches.EodLines)
                    continue;
                Need(lookup, "MISC", EodNames, entry.Name, missing);
                Need(lookup, "MISC", EodDescs, entry.Name, missing);
            }

            if (switches.Reviews)
                CheckReviews(lookup, missing);

            // Only hints that did not ship are looked for; the shipped ones are the game's own.
            foreach (CutHint hint in CutHints.All)
                if (!hint.Shipped)
                    Need(lookup, "MISC", "Hints", hint.Key, missing);

            // Checked whatever the switches say.
            Need(lookup, "DIALOGUE", NorbertReturns, "Name", missing);
            Need(lookup, "DIALOGUE", NorbertReturns, "Interaction1", missing);

            foreach (PhoneScript call in PhoneScripts.All)
            {
                Need(lookup, "DIALOGUE", call.Id, "Name", missing);
                for (int line = 1; line <= call.Lines; line++)
                    Need(lookup, "DIALOGUE", call.Id, "ChatDialogue" + line.ToString(CultureInfo.InvariantCulture), missing);
            }

            foreach (CutBodySpec spec in CutRoster.All)
            {
                // Thieves and drivers need different line sets; any kind other than thief takes
                // the driver keys.
                foreach (string key in spec.Kind == CutBodyKind.CarThief ? ThiefKeys : DriverKeys)
                    Need(lookup, "DIALOGUE", spec.DialogueId, key, missing);
                if (spec.Kind == CutBodyKind.CarDriver)
                {
                    // Only a driver has a car record, keyed by plate.
                    Need(lookup, "CAR_DB", spec.Plate, "DESC1", missing);
                    if (switches.EodLines)
                    {
                        Need(lookup, "MISC", EodNames, spec.DialogueId, missing);
                        Need(lookup, "MISC", EodDescs, spec.DialogueId, missing);
                    }
                }
            }

            CheckSetPieces(lookup, switches, missing);
            CheckDoors(lookup, switches, missing);

            return new ContentIntegrityReport(people.Count, missing.InOrder);
        }

        /// <summary>The set pieces' calls, speakers, e-mails and reviews.</summary>
        private static void CheckSetPieces(ContentLookup lookup, ContentSwitches switches, Holes missing)
        {
            foreach (PhoneScript call in SetPieceContent.PhoneCalls())
            {
                Need(lookup, "DIALOGUE", call.Id, "Name", missing);
                for (int line = 1; line <= call.Lines; line++)
                    Need(lookup, "DIALOGUE", call.Id, "ChatDialogue" + line.ToString(CultureInfo.InvariantCulture), missing);
            }
            foreach (CustomerSpec person in SetPieceContent.Speakers())
                CheckPerson(lookup, switches, person, missing);
            foreach (string key in SetPieceContent.EmailKeys())
                Need(lookup, "MISC", "UI Text 5", key, missing);
            // Checked even when reviews are switched off.
            Need(lookup, "MISC", "Revenue Changes", "Regional Bonus", missing);

            // The reviews ride in the "Reviews" table, and go unread if it was switched off.
            if (!switches.Reviews)
                return;
            // Set piece perfect reviews start at row 130 and tiered ones at 80. If the last row is
            // below the start, nothing is looked for.
            for (int row = 130; row <= SetPieceContent.LastPerfectReview; row++)
                Need(lookup, "MISC", "Reviews", "Perfect Review " + row.ToString(CultureInfo.InvariantCulture), missing);
            foreach (string prefix in ReviewRanges.TierRuns)
                for (int row = 80; row <= SetPieceContent.LastTierReview; row++)
                    Need(lookup, "MISC", "Reviews", prefix + " " + row.ToString(CultureInfo.InvariantCulture), missing);
        }

        /// <summary>The door content's calls, speakers, e-mails and reviews.</summary>
        private static void CheckDoors(ContentLookup lookup, ContentSwitches switches, Holes missing)
        {
            foreach (PhoneScript call in DoorContent.PhoneCalls())
            {
                Need(lookup, "DIALOGUE", call.Id, "Name", missing);
                for (int line = 1; line <= call.Lines; line++)
                    Need(lookup, "DIALOGUE", call.Id, "ChatDialogue" + line.ToString(CultureInfo.InvariantCulture), missing);
            }
            foreach (CustomerSpec person in DoorContent.Speakers())
                CheckPerson(lookup, switches, person, missing);
            foreach (string key in DoorContent.EmailKeys())
                Need(lookup, "MISC", "UI Text 5", key, missing);

            if (!switches.Reviews)
                return;
            // Door perfect reviews start at row 230 and tiered ones at 90.
            for (int row = 230; row <= DoorContent.LastPerfectReview; row++)
                Need(lookup, "MISC", "Reviews", "Perfect Review " + row.ToString(CultureInfo.InvariantCulture), missing);
            foreach (string prefix in ReviewRanges.TierRuns)
                for (int row = 90; row <= DoorContent.LastTierReview; row++)
                    Need(lookup, "MISC", "Reviews", prefix + " " + row.ToString(CultureInfo.InvariantCulture), missing);
        }

        /// <summary>The dialogue lines every checked person must carry.</summary>
        public static readonly string[] PersonKeys =
        {
            "Name", "Greeting1", "Forced Greeting1", "Head1", "Injured", "Unknown1", "MoodValue"
        };

        private static readonly string[] ThiefKeys = { "Name", "Allow1", "Reject1", "Injured" };
        private static readonly string[] DriverKeys = { "Name", "Petrol1", "License1", "CarDesc1", "Leave1" };

        private static void CheckPerson(ContentLookup lookup, ContentSwitches switches, CustomerSpec person, Holes missing)
        {
            // DIALOGUE and EOD lines are keyed by the dialogue id, ID_DB lines by the database
            // name.
            string entry = person.DialogueId;
            foreach (string key in PersonKeys)
                Need(lookup, "DIALOGUE", entry, key, missing);
            if (switches.EodLines)
            {
                Need(lookup, "MISC", EodNames, entry, missing);
                Need(lookup, "MISC", EodDescs, entry, missing);
            }
            if (switches.IdRecords)
            {
                Need(lookup, "ID_DB", person.DatabaseName, "Name", missing);
                Need(lookup, "ID_DB", person.DatabaseName, PhotoIdKey, missing);
            }

            // Each field of the card needs the line that answers about it.
            ContentEntry card = lookup.Entry("ID_DB", person.DatabaseName);
            // Without a card there are no field lines to ask for. The card's absence is reported
            // above only when ID records are on.
            if (card == null)
                return;
            foreach (ContentValue field in card.Values)
            {
                string dialogueKey = CardLine(person.Person, field);
                // A card line missing in the pack is forgiven when speakers outside the pack
                // answer about this person but never with this key.
                if (dialogueKey != null && !lookup.Has("DIALOGUE", entry, dialogueKey) && !StudioLeftOut(lookup, person.Person, dialogueKey))
                    missing.Add(entry + "/" + dialogueKey);
            }
        }

        /// <summary>The dialogue key that answers about a field of the person's card, or null for none.</summary>
        private static string CardLine(string person, ContentValue field)
        {
            switch (field.Key)
            {
                case "DOB":
                    return person + " DOB1";
                case "STATUS":
                    return person + " STATUS1";
                // A photo id that does not parse, is below zero or is past the last shipped id
                // asks for no line. So "-1" or "200" ask for none, "7" asks for "<person> Photo1".
                case PhotoIdKey:
                    // Only a photo id with art behind it is answered about.
                    return !int.TryParse(field.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int photo)
                        || photo < 0 || photo > ContentMerge.LastShippedPhotoId
                        ? null
                        : person + " Photo1";
            }
            // "DESC" alone is not a description field; "DESC2" asks for "<person> DESC21".
            return field.Key.StartsWith("DESC", StringComparison.Ordinal) && field.Key.Length > 4
                ? person + " " + field.Key + "1"
                : null;
        }

        /// <summary>True if speakers outside the pack answer about this person, but none with this key.</summary>
        private static bool StudioLeftOut(ContentLookup lookup, string person, string key)
        {
            // The trailing space keeps one person's keys from matching another whose name starts
            // the same.
            string prefix = person + " ";
            bool spoken = false;
            foreach (ContentEntry entry in lookup.Entries("DIALOGUE"))
            {
                if (IsPackSpeaker(entry.Name))
                    continue;
                foreach (ContentValue value in entry.Values)
                {
                    if (value.Key == null || !value.Key.StartsWith(prefix, StringComparison.Ordinal))
                        continue;
                    // An outside speaker does carry this key, so its absence from the pack entry
                    // is a real hole.
                    if (string.Equals(value.Key, key, StringComparison.Ordinal))
                        return false;
                    spoken = true;
                }
            }
            // False when no outside speaker says anything about this person.
            return spoken;
        }

        /// <summary>The roster, the veteran speakers other than "30", and the set piece and door speakers.</summary>
        private static bool IsPackSpeaker(string dialogueId)
        {
            // "30" is a veteran speaker that is still treated as outside the pack.
            return CustomerRoster.Find(dialogueId) != null
                || VeteranRoster.FindSpeaker(dialogueId) != null && dialogueId != "30"
                || SetPieceContent.FindSpeaker(dialogueId) != null
                || DoorContent.FindSpeaker(dialogueId) != null;
        }

        private static void CheckReviews(ContentLookup lookup, Holes missing)
        {
            // The generic lines a perfect review and the tiers draw from.
            for (int row = 1; row <= PerfectReach; row++)
                Need(lookup, "MISC", "Reviews", "Perfect Review " + row.ToString(CultureInfo.InvariantCulture), missing);
            // Every tier prefix runs rows 1 to 19; a veteran or named row already reported is not
            // added twice.
            foreach (string prefix in ReviewRanges.TierRuns)
                for (int row = 1; row <= TierReach; row++)
                    Need(lookup, "MISC", "Reviews", prefix + " " + row.ToString(CultureInfo.InvariantCulture), missing);
            // One perfect review a body's own.
            foreach (int row in VeteranRoster.ReviewRows())
                Need(lookup, "MISC", "Reviews", "Perfect Review " + row.ToString(CultureInfo.InvariantCulture), missing);
            // And the named reviews.
            foreach (NamedReview named in NamedReviews.All)
                Need(lookup, "MISC", "Reviews", "Perfect Review " + named.Row.ToString(CultureInfo.InvariantCulture), missing);
            // Reviewer names Name1 to Name72.
            for (int number = 1; number <= ReviewerNameReach; number++)
                Need(lookup, "MISC", "Reviewer Names", "Name" + number.ToString(CultureInfo.InvariantCulture), missing);
        }

        private static void Need(ContentLookup lookup, string category, string entry, string key, Holes missing)
        {
            // A merged row that still reads as the game's own marker is the same as a row that is not
            // there.
            if (!lookup.Has(category, entry, key))
                missing.Add(entry + "/" + key);
        }

        /// <summary>Records each missing line at most once, in the order they are first seen.</summary>
        private sealed class Holes
        {
            private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);

            public List<string> InOrder { get; } = new List<string>();

            public void Add(string hole)
            {
                // The HashSet drops repeats, and the list keeps the first-seen order.
                if (_seen.Add(hole))
                    InOrder.Add(hole);
            }
        }
    }
}
