using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The pure half of planning reprises into a night's script tokens: where
    /// an added EVENT goes.
    /// </summary>
    public static class EventTokens
    {
        public const string Event = "EVENT";
        public const string EndDay = "END DAY";

        /// <summary>
        /// The 1-based ordinal among EVENT tokens of the token at the given
        /// position; 0 if that token is not an EVENT.
        /// </summary>
        public static int OrdinalAt(IReadOnlyList<string> tokens, int index)
        {
            if (tokens == null || index < 0 || index >= tokens.Count || !Is(tokens[index], Event))
            {
                return 0;
            }
            int ordinal = 0;
            // Counting runs up to and including the index, so the first EVENT is 1.
            for (int i = 0; i <= index; i++)
            {
                if (Is(tokens[i], Event))
                {
                    ordinal++;
                }
            }
            return ordinal;
        }

        /// <summary>
        /// The index of the first EVENT token `placed` does not claim; -1 when
        /// every EVENT is taken or there is none.
        /// </summary>
        public static int OwnEventIndex(IReadOnlyList<string> tokens, Func<int, bool> placed)
        {
            if (tokens == null)
            {
                return -1;
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                if (Is(tokens[i], Event) && (placed == null || !placed(i)))
                {
                    return i;
                }
            }
            return -1;
        }

        public static int Count(IReadOnlyList<string> tokens)
        {
            int count = 0;
            if (tokens == null)
            {
                return 0;
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                if (Is(tokens[i], Event))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Place a reprise in a draft: insert EVENT before END DAY at a double
        /// drawn in [0, 1), restricted to the first third of the legal span
        /// when early. Returns the insert index, -1 when no END DAY exists or
        /// no legal position does (earliest past the end day).
        /// </summary>
        public static int PlaceReprise(IList<string> tokens, bool early, double place, int earliest)
        {
            int endDay = EndOf(tokens);
            if (endDay < 0)
            {
                return -1;
            }
            // Index 0 is never used, so an EVENT never lands before the first token.
            int lowest = Math.Max(1, earliest);
            if (lowest > endDay)
            {
                return -1;
            }
            // Early restricts the range to the first third. For example, lowest 1 and endDay 10
            // give positions 1..4.
            int span = early ? (lowest + (endDay - lowest) / 3) : endDay;
            int size = span - lowest + 1;
            // Place is clamped into [0, 0.999999], so the offset stays below size and the insert
            // index never passes endDay, which keeps the EVENT before END DAY.
            int offset = (int)(Math.Max(0, Math.Min(0.999999, place)) * size);
            int at = lowest + offset;
            tokens.Insert(at, Event);
            return at;
        }

        /// <summary>
        /// A reprise is available when it was never spent or was spent on
        /// this very night.
        /// </summary>
        public static bool Available(int spentOnNight, int night)
        {
            // A spent night of zero or below counts as never spent. Re-entering the spending night
            // keeps the reprise available.
            return spentOnNight <= 0 || spentOnNight == night;
        }

        private static int EndOf(IList<string> tokens)
        {
            if (tokens == null)
            {
                return -1;
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                if (Is(tokens[i], EndDay))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool Is(string token, string name)
        {
            return string.Equals(token, name, StringComparison.Ordinal);
        }
    }
}
