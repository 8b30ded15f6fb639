using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The arc customers' pins against time, as one pure function about inputs. A customer
    /// enters the day open or is turned away; an open one whose night has come takes the
    /// day's first seats and the random pool fills the rest.
    /// </summary>
    public static class ArcGate
    {
        public static IReadOnlyList<CustomerSpec> Open(
            IEnumerable<CustomerSpec> candidates,
            int night,
            bool endless,
            Func<string, bool> happened)
        {
            var open = new List<CustomerSpec>();
            if (candidates == null)
            {
                return open;
            }

            foreach (var spec in candidates)
            {
                if (spec != null && IsOpen(spec, night, endless, happened))
                {
                    open.Add(spec);
                }
            }

            return open;
        }

        /// <summary>
        /// LastNight of zero or less means no end night; an empty Nights list means any night
        /// within the range.
        /// </summary>
        public static bool IsOpen(CustomerSpec spec, int night, bool endless, Func<string, bool> happened)
        {
            if (spec == null || night < spec.FromNight || (spec.LastNight > 0 && night > spec.LastNight))
            {
                return false;
            }

            // Arc customers never open in endless mode, whatever their night range.
            if (spec.IsArc && endless)
            {
                return false;
            }

            if (spec.Nights.Count > 0 && !Contains(spec.Nights, night))
            {
                return false;
            }

            // Every AfterIds entry must have happened; an empty list passes, a null or empty entry
            // fails.
            foreach (var needed in spec.AfterIds)
            {
                if (!Happened(needed, happened))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The open arcs that pin this very night to themselves, one a person.</summary>
        public static IReadOnlyList<CustomerSpec> Pinned(IEnumerable<CustomerSpec> open, int night)
        {
            var pinned = new List<CustomerSpec>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (open == null)
            {
                return pinned;
            }

            // Only the first spec per person is kept, in input order, so a later duplicate for the
            // same person is dropped.
            foreach (var spec in open)
            {
                if (spec != null && Contains(spec.Nights, night) && seen.Add(spec.Person))
                {
                    pinned.Add(spec);
                }
            }

            return pinned;
        }

        /// <summary>"a|b" is a OR b; an empty side is skipped.</summary>
        public static bool Happened(string needed, Func<string, bool> happened)
        {
            // A null predicate makes every requirement unmet, so the spec stays closed.
            if (string.IsNullOrEmpty(needed) || happened == null)
            {
                return false;
            }

            // "a||b" or a leading "|" leaves empty parts, which are skipped rather than asked
            // about.
            var parts = needed.Split('|');
            foreach (var part in parts)
            {
                if (part.Length > 0 && happened(part))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pinned arcs take the day's first seats, up to the wanted count, and the rest is the
        /// random deal's; the guard keeps the day at one seat per person and per donor dialogue.
        /// </summary>
        public static IReadOnlyList<CustomerSpec> WithPinned(
            IReadOnlyList<CustomerSpec> chosen,
            IReadOnlyList<CustomerSpec> pinned,
            int wanted)
        {
            var taken = new List<CustomerSpec>();
            if (pinned != null)
            {
                // Pinned specs are not deduplicated against each other here; they are taken as
                // given, in order, until wanted is reached.
                foreach (var spec in pinned)
                {
                    if (spec != null && taken.Count < wanted)
                    {
                        taken.Add(spec);
                    }
                }
            }

            var people = new HashSet<string>(StringComparer.Ordinal);
            var donors = new HashSet<string>(StringComparer.Ordinal);
            foreach (var spec in taken)
            {
                people.Add(spec.Person);
                donors.Add(spec.DonorDialogueId);
            }

            if (chosen != null)
            {
                foreach (var spec in chosen)
                {
                    // A random pick is dropped if its person or donor dialogue is already seated,
                    // e.g. wanted 3 with two pinned leaves one seat for the first distinct pick.
                    if (spec != null && taken.Count < wanted && !people.Contains(spec.Person) && !donors.Contains(spec.DonorDialogueId))
                    {
                        taken.Add(spec);
                        people.Add(spec.Person);
                        donors.Add(spec.DonorDialogueId);
                    }
                }
            }

            return taken;
        }

        private static bool Contains(IReadOnlyList<int> nights, int night)
        {
            foreach (var value in nights)
            {
                if (value == night)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
