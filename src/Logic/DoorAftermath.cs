using System;

namespace Overtime.Logic
{
    /// <summary>
    /// What a door incident becomes once the night is over: the email that follows it, and the words
    /// used to describe it.
    /// </summary>
    public static class DoorAftermath
    {
        /// <summary>The mail for an incident's consequence, if there is one that says something.</summary>
        public static string EmailFor(DoorIncident incident)
        {
            // A null incident gives a null penalty and falls to the default, so it returns null.
            switch (incident?.Penalty)
            {
                case DoorPenalty.ExtraCustomer:
                    return "OvertimeEmail DoorsShut";
                case DoorPenalty.LeftOpen:
                    // The minutes are clamped again inside RegionalEmail to 2..11, so 10 seconds
                    // gives the 2-minute mail and 900 the 11-minute one.
                    return DoorContent.RegionalEmail(incident.Spot, Minutes(incident.Seconds));
                default:
                    return null;
            }
        }

        /// <summary>Whole minutes, rounded half away from zero, never fewer than two.</summary>
        public static int Minutes(int seconds)
        {
            // Example: 89 s is 1.48 and rounds to 1, raised to 2; 150 s is exactly 2.5 and rounds
            // to 3.
            return Math.Max(DoorContent.FewestMinutes, (int)Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// How long a door stood open, said the way a person would. Used by <see cref="Summary"/>.
        /// </summary>
        public static string Spoken(int seconds)
        {
            if (seconds < 45) return "half a minute";
            if (seconds < 75) return "a minute";
            if (seconds < 105) return "a minute and a half";
            // From 105 s up this is at least 2; 630 s rounds to 11, which is past the ten words
            // and reads as "over ten minutes".
            int minutes = (int)Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero);
            return minutes <= 10 ? Numbers[minutes] + " minutes" : "over ten minutes";
        }

        /// <summary>A recap line for an incident.</summary>
        public static string Summary(DoorIncident incident)
        {
            if (incident == null) return null;
            // A door the catalogue does not know is named by its raw key.
            string where = (incident.Spot?.Name ?? incident.Door) + " stood open " + Spoken(incident.Seconds);
            switch (incident.Penalty)
            {
                case DoorPenalty.ExtraCustomer: return where + " and somebody came in through it";
                case DoorPenalty.ShelfRaid: return where + " and something got at the shelves";
                case DoorPenalty.Slam: return where + " and slammed itself shut";
                case DoorPenalty.LeftOpen: return where + " and the hunt came in through it";
                default: return where;
            }
        }

        private static readonly string[] Numbers = { "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
    }
}
