using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// Reads tonight's queue of occurrences for the hunt token and for story beats that are still close.
    /// </summary>
    public static class DoorQueue
    {
        public const string HuntToken = "HUNT";

        /// <summary>
        /// Whether one of tonight's story beats is no more than two occurrences behind the current one.
        /// Endless nights have none.
        /// </summary>
        public static bool BeatsStillAhead(int night, bool endless, int curOccurrence)
        {
            if (endless) return false;
            foreach (OccurrenceBeat beat in OccurrenceBeats.On(night))
            {
                // Example: with a beat at occurrence 5, this holds up to occurrence 7 and lets go
                // at 8.
                if (beat.Occurrence + 2 >= curOccurrence) return true;
            }
            return false;
        }

        /// <summary>Whether a customer may be added at the current occurrence.</summary>
        public static bool CanAddCustomer(int night, bool endless, IReadOnlyList<string> tokens, int curOccurrence)
        {
            // An occurrence past the end of the queue never allows a customer.
            return tokens != null
                && curOccurrence >= 0 && curOccurrence < tokens.Count
                && !BeatsStillAhead(night, endless, curOccurrence);
        }

        /// <summary>The index of the first hunt token at or after the current occurrence, or -1.</summary>
        public static int HuntAhead(IReadOnlyList<string> tokens, int curOccurrence)
        {
            if (tokens == null) return -1;
            // A negative current occurrence searches from the start.
            for (int index = Math.Max(0, curOccurrence); index < tokens.Count; index++)
            {
                if (string.Equals(tokens[index], HuntToken, StringComparison.Ordinal)) return index;
            }
            return -1;
        }

        /// <summary>Whether the current occurrence is the hunt.</summary>
        public static bool HuntIsNext(IReadOnlyList<string> tokens, int curOccurrence)
        {
            return tokens != null
                && curOccurrence >= 0 && curOccurrence < tokens.Count
                && string.Equals(tokens[curOccurrence], HuntToken, StringComparison.Ordinal);
        }

        /// <summary>A copy of the queue with the next hunt moved up to the current occurrence.</summary>
        public static List<string> HuntNext(IReadOnlyList<string> tokens, int curOccurrence)
        {
            List<string> queue = tokens == null ? new List<string>() : new List<string>(tokens);
            int hunt = HuntAhead(queue, curOccurrence);
            // Only a hunt strictly later is moved; one already at the current occurrence, or none
            // at all, leaves the copy as it was.
            if (hunt > curOccurrence)
            {
                queue.RemoveAt(hunt);
                // Removed before inserting, so the later index is still right and the queue keeps
                // its length.
                queue.Insert(Math.Max(0, curOccurrence), HuntToken);
            }
            return queue;
        }
    }
}
