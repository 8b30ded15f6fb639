using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// The words, speakers, calls, emails and review rows the door feature uses, named once here and
    /// nowhere else.
    /// </summary>
    public static class DoorContent
    {
        public const int FirstDialogueId = 620;
        public const int LastDialogueId = 629;

        /// <summary>
        /// These ids sit inside the 620..629 range reserved above, and IsCopy treats them as this
        /// feature's own.
        /// </summary>
        public const string JoanHadley = "620";
        public const string CodyPruitt = "621";

        public const string NeighbourCall = "DoorNeighbour";

        public const string EmailCategory = "UI Text 5";

        /// <summary>The one mail that is not about a number of minutes.</summary>
        public const string ShutEmail = "OvertimeEmail DoorsShut";
        public const string RegionalEmailPrefix = "OvertimeEmail DoorRegional";

        public const int FewestMinutes = 2;
        public const int MostMinutes = 11;

        /// <summary>The first row of the perfect-review ladder: one row per door, then one for a door left open.</summary>
        public const int FirstPerfectReview = 230;

        /// <summary>The first row of the tier-review ladder, laid out like the perfect one.</summary>
        public const int FirstTierReview = 90;

        /// <summary>Everyone this feature puts a voice to.</summary>
        public static IEnumerable<CustomerSpec> Speakers()
        {
            return People;
        }

        public static CustomerSpec FindSpeaker(string dialogueId)
        {
            foreach (CustomerSpec person in People)
            {
                if (string.Equals(person.DialogueId, dialogueId, StringComparison.Ordinal)) return person;
            }
            return null;
        }

        public static bool IsCopy(string dialogueId) => FindSpeaker(dialogueId) != null;

        // ------------------------------------------------------- the outside voice

        /// <summary>Every phone call the feature adds.</summary>
        public static IEnumerable<PhoneScript> PhoneCalls()
        {
            foreach (KeyValuePair<string, int> line in Lines)
            {
                // Every call is built with the same fixed third argument of 2.
                yield return new PhoneScript(line.Key, line.Value, 2);
            }
        }

        public static PhoneScript FindCall(string id)
        {
            if (id != null && Lines.TryGetValue(id, out int lineIndex))
            {
                return new PhoneScript(id, lineIndex, 2);
            }
            return null;
        }

        // ------------------------------------------------------------ the motive

        /// <summary>The regional email for a door that has been open this many minutes, clamped to 2..11.</summary>
        public static string RegionalEmail(DoorSpot door, int minutes)
        {
            if (door == null) return null;
            int minute = Math.Max(FewestMinutes, Math.Min(MostMinutes, minutes));
            // Example: the side door open 14 minutes gives "OvertimeEmail DoorRegional side 11".
            return RegionalEmailPrefix + " " + door.Key + " " + minute.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Every email the feature needs to exist.</summary>
        public static IEnumerable<string> EmailKeys()
        {
            // ShutEmail must stay the same text that EmailFor returns for an extra customer, or
            // that mail will not count as owned.
            yield return ShutEmail;
            foreach (DoorSpot door in DoorCatalogue.All)
            {
                // Ten mails per door, 2 through 11 inclusive, matching the clamp in RegionalEmail.
                for (int minutes = FewestMinutes; minutes <= MostMinutes; minutes++)
                {
                    yield return RegionalEmail(door, minutes);
                }
            }
        }

        public static bool OwnsEmail(string key)
        {
            if (key == null) return false;
            // Rebuilds the full list on each call; it is a linear search over 31 keys.
            foreach (string owned in EmailKeys())
            {
                if (string.Equals(owned, key, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // -------------------------------------------------------------- review

        /// <summary>
        /// The perfect-review row a penalty earns at a door: the door's own row for a slam, the row after
        /// the doors for a door left open, and -1 for anything else.
        /// </summary>
        public static int PerfectReviewFor(DoorPenalty penalty, DoorSpot door)
        {
            return Row(FirstPerfectReview, penalty, door);
        }

        /// <summary>The tier-review row for a penalty at a door, laid out the same way.</summary>
        public static int TierReviewFor(DoorPenalty penalty, DoorSpot door)
        {
            return Row(FirstTierReview, penalty, door);
        }

        public static int LastPerfectReview
        {
            // The left-open row is the one after the last door's, so with three doors the ladder
            // runs 230..233.
            get { return FirstPerfectReview + DoorCatalogue.All.Count; }
        }

        public static int LastTierReview
        {
            get { return FirstTierReview + DoorCatalogue.All.Count; }
        }

        private static int Row(int first, DoorPenalty penalty, DoorSpot door)
        {
            switch (penalty)
            {
                case DoorPenalty.Slam:
                    int d = IndexOf(door);
                    // Found by reference, so only the catalogue's own instances get a door row;
                    // any other DoorSpot gives -1.
                    return d >= 0 ? first + d : -1;
                case DoorPenalty.LeftOpen:
                    // Left open takes one shared row whichever door it was, so the door is ignored
                    // here.
                    return first + DoorCatalogue.All.Count;
                default:
                    return -1;
            }
        }

        private static int IndexOf(DoorSpot door)
        {
            for (int i = 0; i < DoorCatalogue.All.Count; i++)
            {
                if (ReferenceEquals(DoorCatalogue.All[i], door)) return i;
            }
            return -1;
        }

        // ------------------------------------------------------------- content

        /// <summary>The people whose voices this feature uses.</summary>
        private static readonly CustomerSpec[] People =
        {
            new CustomerSpec(JoanHadley, "87", 173, "Joan Hadley"),
            new CustomerSpec(CodyPruitt, "172", 174, "Cody Pruitt"),
        };

        /// <summary>The calls this feature adds, by id, with the line each one plays.</summary>
        private static readonly Dictionary<string, int> Lines = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            [NeighbourCall] = 3,
        };
    }
}
