using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The pure random event roller: build the eligible subset (night in its
    /// night range, unspent one-time), then one weighted pick by a supplied
    /// roll.
    /// </summary>
    public static class EventRoller
    {
        /// <summary>
        /// The eligible subset, in authoring order: fits the night and, when
        /// it is one-time, is not spent in the ledger.
        /// </summary>
        public static IReadOnlyList<RandomEventSpec> Eligible(
            IEnumerable<RandomEventSpec> catalogue, int day, IEventLedger ledger)
        {
            var eligible = new List<RandomEventSpec>();
            if (catalogue == null)
            {
                return eligible;
            }
            foreach (var spec in catalogue)
            {
                // Zero or negative weights are dropped here and skipped again in TotalWeight and
                // Pick.
                if (spec == null || spec.Weight <= 0 || !spec.FitsDay(day))
                {
                    continue;
                }
                // With no ledger, one-time events are always eligible and are never marked spent.
                if (spec.OneTimeEvent && ledger != null && ledger.IsSpent(spec.Id))
                {
                    continue;
                }
                eligible.Add(spec);
            }
            return eligible;
        }

        public static int TotalWeight(IEnumerable<RandomEventSpec> eligible)
        {
            int total = 0;
            if (eligible == null)
            {
                return 0;
            }
            foreach (var spec in eligible)
            {
                if (spec != null && spec.Weight > 0)
                {
                    // There is no overflow check. Very large weights would wrap.
                    total += spec.Weight;
                }
            }
            return total;
        }

        /// <summary>
        /// Weighted pick from a roll already drawn against TotalWeight, walked
        /// in authoring order; null for an empty list. An out-of-range roll
        /// clamps rather than wrapping.
        /// </summary>
        public static RandomEventSpec Pick(IReadOnlyList<RandomEventSpec> eligible, int roll)
        {
            if (eligible == null || eligible.Count == 0)
            {
                return null;
            }
            int total = TotalWeight(eligible);
            if (total <= 0)
            {
                return null;
            }
            if (roll < 0)
            {
                roll = 0;
            }
            else if (roll >= total)
            {
                // A roll past the end clamps onto the last weighted spec instead of wrapping to
                // the first.
                roll = total - 1;
            }
            foreach (var spec in eligible)
            {
                if (spec == null || spec.Weight <= 0)
                {
                    continue;
                }
                if (roll < spec.Weight)
                {
                    return spec;
                }
                roll -= spec.Weight;
            }
            return null;
        }

        /// <summary>
        /// The whole midnight roll: filter, draw, pick, and mark a one-time
        /// pick spent. The drawer is the run's rng; this consumes no
        /// randomness of its own for the empty and all-ineligible cases.
        /// </summary>
        public static RandomEventSpec RollForNight(
            IEnumerable<RandomEventSpec> catalogue,
            int day,
            IEventLedger ledger,
            Func<int, int> draw)
        {
            if (draw == null)
            {
                throw new ArgumentNullException(nameof(draw));
            }
            var eligible = Eligible(catalogue, day, ledger);
            int total = TotalWeight(eligible);
            // With nothing eligible, the function returns before calling draw, so the run's rng
            // stream is left unchanged.
            if (total <= 0)
            {
                return null;
            }
            // draw(total) is expected to give a value in [0, total). Pick clamps anything outside
            // that range.
            var picked = Pick(eligible, draw(total));
            if (picked != null && picked.OneTimeEvent && ledger != null)
            {
                // The pick is marked spent only after it is chosen, so the same roll is not
                // filtered against itself.
                ledger.MarkSpent(picked.Id);
            }
            return picked;
        }
    }
}
