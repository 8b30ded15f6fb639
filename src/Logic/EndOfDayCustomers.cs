/*
 * Adds extra customers to a day's token sequence, where "NPC" marks a customer and "END DAY"
 * closes the day, kept in step with a parallel list of NPC objects. Choose makes a weighted pick
 * of specs, and Plan gives each pick a position no later than the end-of-day token. Apply inserts
 * tokens and caller-built donors back to front and reports which NPC index carries which spec. All
 * randomness comes through a draw delegate, and RemoveOrphanTokens removes NPC tokens counting
 * from the end.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic {
    /// <summary>
    /// Plan measures both indexes against the sequence as it is before any insertion from the same
    /// plan.
    /// </summary>
    public readonly struct CustomerInsertion {
        public CustomerInsertion(int occurrenceIndex, int npcIndex, CustomerSpec spec) {
            OccurrenceIndex = occurrenceIndex;
            NpcIndex = npcIndex;
            Spec = spec;
        }

        // Position in the occurrence sequence where the new NPC token is placed.
        public int OccurrenceIndex { get; }

        // Index in the parallel NPC list where the donor is placed: the count of NPC tokens
        // preceding the insertion point.
        public int NpcIndex { get; }

        public CustomerSpec Spec { get; }

        public override string ToString() { return Spec + " at occurrence " + OccurrenceIndex + ", customer " + NpcIndex; }
    }

    public static class CustomerScheduler {
        public const string NpcToken = "NPC";
        public const string EndDayToken = "END DAY";

        /// <summary>Weighted draw without replacement. <c>draw</c> receives the pool's total weight
        /// and returns a value in [0, total - 1]; randomness stays outside this type.</summary>
        public static IReadOnlyList<CustomerSpec> Choose(IReadOnlyList<CustomerSpec> candidates, int count, Func<int, int> draw) {
            if (draw == null) throw new ArgumentNullException("draw");

            List<CustomerSpec> result = new List<CustomerSpec>();
            if (candidates == null || count <= 0) return result;

            List<CustomerSpec> pool = new List<CustomerSpec>();
            foreach (CustomerSpec spec in candidates) {
                // Null specs and specs with weight 0 or less never enter the pool, so while the
                // pool has entries its total weight is positive and Pick lands on one.
                if (spec != null && spec.Weight > 0) pool.Add(spec);
            }

            while (result.Count < count && pool.Count > 0) {
                int total = 0;
                foreach (CustomerSpec spec in pool) total += spec.Weight;

                // The total passed to draw shrinks as candidates are removed, so the caller's
                // value range changes between iterations.
                CustomerSpec picked = Pick(pool, draw(total));
                if (picked == null) break;

                result.Add(picked);

                // One person per day: drop candidates sharing the person, the donor, or the
                // donor's face.
                string picked_face = BodyOwners.Of(picked.DonorDialogueId);
                // The picked spec matches its own person, so this also takes it out of the pool.
                // For example, if the pick has donor "29", every other candidate with donor "29"
                // goes too, even under a different person.
                pool.RemoveAll(delegate (CustomerSpec spec) {
                    return string.Equals(spec.Person, picked.Person, StringComparison.Ordinal)
                        || string.Equals(spec.DonorDialogueId, picked.DonorDialogueId, StringComparison.Ordinal)
                        || (picked_face != null && string.Equals(
                            BodyOwners.Of(spec.DonorDialogueId), picked_face, StringComparison.Ordinal));
                });
            }

            return result;
        }

        /// <summary>
        /// Walks cumulative weights after clamping the roll into range. With weights 3, 1 and 2
        /// (total 6), rolls 0 to 2 give the first spec, 3 the second and 4 to 5 the third; a roll
        /// of 9 is clamped to 5.
        /// </summary>
        private static CustomerSpec Pick(IReadOnlyList<CustomerSpec> pool, int roll) {
            int total = 0;
            foreach (CustomerSpec spec in pool) total += spec.Weight;
            if (total <= 0) return null;

            if (roll < 0) roll = 0;
            else if (roll >= total) roll = total - 1;

            foreach (CustomerSpec spec in pool) {
                if (roll < spec.Weight) return spec;
                roll -= spec.Weight;
            }

            return null;
        }

        /// <summary>Assigns each chosen spec a slot between <c>earliestSlot</c> and the end-of-day
        /// token, returned sorted for back-to-front insertion.</summary>
        public static IReadOnlyList<CustomerInsertion> Plan(IReadOnlyList<string> occurrences, IReadOnlyList<CustomerSpec> chosen, int earliestSlot, Func<int, int> draw) {
            if (draw == null) throw new ArgumentNullException("draw");

            List<CustomerInsertion> plan = new List<CustomerInsertion>();
            if (occurrences == null || chosen == null || chosen.Count == 0) return plan;

            // Without an END DAY token, the list's Count stands in as its position, so customers
            // may go at any index up to Count.
            int end_day_index = occurrences.Count;
            for (int slot = 0; slot < occurrences.Count; slot++) {
                if (string.Equals(occurrences[slot], EndDayToken, StringComparison.Ordinal)) { end_day_index = slot; break; }
            }

            int earliest = earliestSlot < 0 ? 0 : earliestSlot;
            if (earliest > end_day_index) return plan;

            // The +1 lets a customer land exactly at the end-of-day index, ahead of END DAY.
            // Example: with [NPC, A, NPC, END DAY] and earliestSlot 1, END DAY is at 3 and there
            // are 3 open slots, so draws 0 to 2 become occurrences 1 to 3. Occurrence 3 gets
            // NpcIndex 2 from the two NPC tokens before it.
            int open_slots = end_day_index - earliest + 1;
            foreach (CustomerSpec spec in chosen) {
                // A null spec is skipped without calling draw.
                if (spec == null) continue;

                int draw_value = draw(open_slots);
                if (draw_value < 0) draw_value = 0;
                else if (draw_value >= open_slots) draw_value = open_slots - 1;

                int occurrence = earliest + draw_value;
                plan.Add(new CustomerInsertion(occurrence, CustomersBefore(occurrences, occurrence), spec));
            }

            // Descending occurrence order: inserting back to front leaves earlier indices intact.
            plan.Sort(delegate (CustomerInsertion left, CustomerInsertion right) {
                // List.Sort is not stable, so entries sharing an occurrence index come out in no
                // set order.
                return right.OccurrenceIndex.CompareTo(left.OccurrenceIndex);
            });

            return plan;
        }

        /// <summary>Removes up to <c>count</c> NPC tokens from the end, returning how many were removed.</summary>
        public static int RemoveOrphanTokens(IList<string> occurrences, int count) {
            if (occurrences == null || count <= 0) return 0;

            int removed = 0;
            // Scans from the end, so the last NPC tokens go first. [NPC, A, NPC, END DAY, NPC]
            // with count 2 loses the tokens at 4 and 2 and keeps the first one.
            for (int slot = occurrences.Count - 1; slot >= 0 && removed < count; slot--) {
                if (string.Equals(occurrences[slot], NpcToken, StringComparison.Ordinal)) {
                    occurrences.RemoveAt(slot);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>Inserts <c>NPC</c> tokens and donors at the planned positions. Returns the NPC
        /// indexes mapped to their specs.</summary>
        public static IReadOnlyDictionary<int, CustomerSpec> Apply<T>(IList<string> occurrences, IList<T> npcs, IReadOnlyList<CustomerInsertion> plan, Func<CustomerSpec, T> donor) {
            // Wraps each list in a ListTarget; a null list becomes a null target, for which the
            // other overload returns an empty map.
            return Apply<T>(occurrences == null ? null : (IInsertionTarget<string>)new ListTarget<string>(occurrences), npcs == null ? null : (IInsertionTarget<T>)new ListTarget<T>(npcs), plan, donor);
        }

        /// <summary>Inserts each plan entry's token and donor, shifting the indexes already mapped
        /// past it up a slot.</summary>
        public static IReadOnlyDictionary<int, CustomerSpec> Apply<T>(IInsertionTarget<string> occurrences, IInsertionTarget<T> npcs, IReadOnlyList<CustomerInsertion> plan, Func<CustomerSpec, T> donor) {
            if (donor == null) throw new ArgumentNullException("donor");

            Dictionary<int, CustomerSpec> identities = new Dictionary<int, CustomerSpec>();
            if (occurrences == null || npcs == null || plan == null) return identities;

            foreach (CustomerInsertion entry in plan) {
                // Both range checks run before anything is inserted, so a skipped entry inserts
                // neither a token nor a donor.
                if (entry.OccurrenceIndex < 0 || entry.OccurrenceIndex > occurrences.Count) continue;
                if (entry.NpcIndex < 0 || entry.NpcIndex > npcs.Count) continue;

                occurrences.Insert(entry.OccurrenceIndex, NpcToken);
                npcs.Insert(entry.NpcIndex, donor(entry.Spec));

                // Every mapped index at or past the insertion point moves up by one. Example: a
                // first entry at NpcIndex 2 maps {2: A}, and a next entry at NpcIndex 1 yields {1:
                // B, 3: A}.
                Dictionary<int, CustomerSpec> moved = new Dictionary<int, CustomerSpec>();
                foreach (KeyValuePair<int, CustomerSpec> pair in identities) {
                    moved[pair.Key >= entry.NpcIndex ? pair.Key + 1 : pair.Key] = pair.Value;
                }
                moved[entry.NpcIndex] = entry.Spec;
                identities = moved;
            }

            return identities;
        }

        public static int CustomersBefore(IReadOnlyList<string> occurrences, int occurrenceIndex) {
            if (occurrences == null) return 0;

            int count = 0;
            // Counts NPC tokens strictly before occurrenceIndex. An index past the end counts the
            // whole list, and a negative one gives 0.
            int limit = occurrenceIndex < occurrences.Count ? occurrenceIndex : occurrences.Count;
            for (int slot = 0; slot < limit; slot++) {
                if (string.Equals(occurrences[slot], NpcToken, StringComparison.Ordinal)) count++;
            }

            return count;
        }

        private sealed class ListTarget<T> : IInsertionTarget<T> {
            private readonly IList<T> _list;
            public ListTarget(IList<T> list) { _list = list; }
            public int Count { get { return _list.Count; } }
            public void Insert(int index, T item) { _list.Insert(index, item); }
        }
    }
}
