/*
 * Turns a run seed and a night number into an endless night's settings, then folds those settings
 * into a night plan. Plan clamps the night into a run night, picks a tier, and draws each bonus,
 * the stranger, the milestone and the ordinary call from streams derived from that run night's
 * seed. Milestones and ordinary calls are recomputed from the first run night on every call
 * instead of being stored. Earlier outcomes are therefore rebuilt from the seed alone, and the
 * settings, offered lists and blood-moon rule passed in tonight. Shape then adds the planned
 * bonuses onto an existing NightPlan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// Shapes endless nights past the eight-night arc. Everything here is a pure
    /// function of the run seed and the night number, which is why a run resumes
    /// on the same nights: nothing depends on how the last run ended or on save
    /// files of unknown age.
    /// </summary>
    public static class EndlessPlanner
    {
        /// <summary>
        /// Run nights 1 to 5 are tier 0, 6 to 10 are tier 1, and so on up to TopTier.
        /// </summary>
        public const int NightsPerTier = 5;
        public const int TopTier = 6;
        /// <summary>
        /// Per-tier increments are added to the base and capped at each use site, so a chance never
        /// grows past that site's cap.
        /// </summary>
        public const double BaseCallChance = 0.30;
        public const double CallChancePerTier = 0.04;
        public const double BaseStrangerChance = 0.12;
        public const double StrangerChancePerTier = 0.06;

        public static bool IsBloodMoon(int night)
        {
            return night > 0 && night % 5 == 0;
        }

        public static int FirstNightFor(int gameMode)
        {
            return gameMode >= 2 ? 14 : 1;
        }

        /// <summary>
        /// Folds an endless night's decisions into the night plan. Called only when
        /// the plan is endless; calling it on an ordinary plan leaves that plan
        /// exactly as it was.
        /// </summary>
        public static void Shape(NightPlan plan, EndlessNight night, bool customersOn = true)
        {
            // A null or non-endless plan returns before any field is touched.
            if (plan == null || night == null || !plan.Endless)
            {
                return;
            }
            if (customersOn)
            {
                // Negative bonuses count as zero, and a crowd stranger adds two more people. For
                // example, 1 bonus plus a crowd adds 3.
                plan.ExtraCustomers += Math.Max(0, night.BonusCustomers)
                    + (night.Stranger == StrangerKind.Crowd ? 2 : 0);
                // New faces are capped at the running extra-customer total. For example, 3 extra
                // people and 2 rare people give MinNewFaces 2, but 1 extra person with 2 rare
                // gives 1.
                plan.MinNewFaces = Math.Min(plan.ExtraCustomers,
                    plan.MinNewFaces + Math.Max(0, night.RarePeople));
                // A crowd keeps coming; say so, but never override a variant the
                // player already has in force.
                if (night.Stranger == StrangerKind.Crowd && plan.Variant == NightVariant.None)
                {
                    plan.Variant = NightVariant.Rush;
                }
            }
            // Scare, surprise and stranger flags apply even when customersOn is false; only the
            // crowd of people depends on it.
            plan.ScareBonus += Math.Max(0, night.ScareBonus);
            plan.SurpriseBonus += Math.Max(0, night.SurpriseBonus);
            if (night.Stranger == StrangerKind.Thief)
            {
                plan.ExtraThief = true;
            }
            else if (night.Stranger == StrangerKind.Nuisance)
            {
                plan.NuisanceVisitor = true;
            }
        }

        /// <summary>
        /// C# integer division truncates toward zero, so run night 0 gives tier 0 rather than -1.
        /// Run night 12 gives (11 / 5) = tier 2.
        /// </summary>
        public static int TierFor(int runNight)
        {
            return Math.Max(0, Math.Min(TopTier,
                ((runNight - 1) / NightsPerTier)));
        }

        public static EndlessNight Plan(EndlessInputs inputs)
        {
            if (inputs == null)
            {
                throw new ArgumentNullException(nameof(inputs));
            }
            var settings = inputs.Settings ?? new EndlessSettings();
            // The first night is at least 1, and tonight is never earlier than it, so runNight is
            // always at least 1.
            int firstNight = Math.Max(1, inputs.FirstNight);
            int nightNumber = Math.Max(firstNight, inputs.Night);
            // For example, FirstNight 14 and Night 16 give run night 3. Balance follows this
            // value, while blood moons follow the absolute night.
            int runNight = nightNumber - firstNight + 1;
            var bloodMoon = inputs.BloodMoon ?? IsBloodMoon;
            bool blood = bloodMoon(nightNumber);

            // With endless off, tier stays 0, no bonus is set and Consequences stays false.
            if (!settings.On)
            {
                // Nothing decided: the caller's plan and the base calendar stand.
                return new EndlessNight
                {
                    Night = nightNumber,
                    RunNight = runNight,
                    BloodMoon = blood
                };
            }

            // Chaos jumps straight to the top tier; with escalation off the tier stays at 0.
            int tier = settings.Chaos ? TopTier
                : settings.Escalation ? TierFor(runNight) : 0;
            ulong nightSeed = NightSeed(inputs.RunSeed, runNight);

            // Each lever gets a fresh generator from its own named stream, so a roll depends only
            // on this night's seed and the lever name, never on which other rolls ran first. The
            // result is in [0, 1) in millionths.
            double Roll(string lever)
            {
                return new SeededRandom(StorySeed.Stream(nightSeed, lever)).Next(1000000) / 1_000_000.0;
            }

            // Tier 6 gives 3, plus 1 on a quarter of nights, but the returned night caps the total
            // at 3.
            int bonusCustomers = inputs.PeopleOn
                ? (tier + 1) / 2 + (Roll("bonus") < 0.25 ? 1 : 0)
                : 0;
            int rarePeople = !inputs.PeopleOn ? 0
                : tier >= 4 ? 1 + (Roll("rare") < 0.4 ? 1 : 0)
                : tier >= 2 ? (Roll("rare") < 0.6 ? 1 : 0)
                : (Roll("rare") < 0.15 ? 1 : 0);
            // The scare chance grows with tier: 0.2 at tier 0 and 0.5 at tier 6.
            int scareBonus = tier / 2 + (Roll("scare") < (0.2 + 0.05 * tier) ? 1 : 0);
            int surpriseBonus = tier / 3 + (Roll("surprise") < 0.25 ? 1 : 0);

            // A stretch's turn is dealt from that stretch's shuffled decks; it
            // never also rolls a stranger, so the two kinds stay distinctly earned.
            var milestone = MilestoneOn(inputs, settings, runNight, firstNight);
            var kind = StrangerKind.None;
            string strangerId = null;
            // Without chaos, tier 3 gives 0.12 + 0.18 = 0.30.
            double strangerChance = settings.Chaos
                ? 0.8
                : Math.Min(0.55, BaseStrangerChance + StrangerChancePerTier * tier);
            // Blood moons and milestone nights never get a stranger. The stranger roll is skipped
            // entirely on those nights.
            if (!blood && milestone == null && Roll("stranger") < strangerChance)
            {
                (kind, strangerId) = ChooseStranger(inputs, tier, nightSeed);
            }

            string callId = null;
            if (RingsOrdinary(inputs, settings, runNight, firstNight))
            {
                callId = OrdinaryCall(inputs, settings, runNight, firstNight);
            }

            // Bonuses are clamped here, after the rolls, so a high tier can saturate them, for
            // example surprise 2 + 1 at tier 6 becomes 2.
            return new EndlessNight
            {
                Night = nightNumber,
                RunNight = runNight,
                Tier = tier,
                BloodMoon = blood,
                BonusCustomers = Math.Min(3, bonusCustomers),
                RarePeople = rarePeople,
                ScareBonus = Math.Min(3, scareBonus),
                SurpriseBonus = Math.Min(2, surpriseBonus),
                Stranger = kind,
                StrangerId = strangerId,
                CallId = callId,
                Milestone = milestone,
                Consequences = true
            };
        }

        static ulong NightSeed(ulong runSeed, int runNight)
        {
            // Invariant formatting keeps the stream name, and with it every seed, the same on any
            // machine's culture settings.
            return StorySeed.Stream(runSeed, "endless night " + runNight.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The run night of `stretch`'s milestone, or -1 if the stretch has none.
        /// </summary>
        public static int MilestoneNight(ulong runSeed, int stretch, int every,
            Func<int, bool> bloodMoon, int firstNight = 1)
        {
            // Stretch k covers run nights k*every+1 through k*every+every.
            if (every <= 0 || stretch < 0)
            {
                return -1;
            }
            int first = stretch * every + 1;
            var candidates = new List<int>();
            for (int night = first; night < first + every; night++)
            {
                // Run night 1 can never hold a milestone.
                if (night <= 1)
                {
                    continue;
                }
                // Blood moons are checked on the absolute night. With FirstNight 1, every 5 and
                // the default rule, stretch 0 leaves candidates 2, 3 and 4.
                if (!(bloodMoon ?? IsBloodMoon)(night + firstNight - 1))
                {
                    candidates.Add(night);
                }
            }
            if (candidates.Count == 0)
            {
                return -1;
            }
            // The pick is seeded by run seed and stretch, so each stretch's night is fixed for the
            // run.
            var rng = new SeededRandom(StorySeed.Stream(runSeed,
                "milestone night " + stretch.ToString(CultureInfo.InvariantCulture)));
            return candidates[rng.Next(candidates.Count)];
        }

        static Milestone MilestoneOn(EndlessInputs inputs, EndlessSettings settings, int runNight, int firstNight)
        {
            int every = settings.MilestoneEvery;
            if (every <= 0)
            {
                return null;
            }
            // For example, with every 5, run night 7 is in stretch 1; it gets a milestone only if
            // it is that stretch's chosen night.
            int stretch = (runNight - 1) / every;
            if (MilestoneNight(inputs.RunSeed, stretch, every, inputs.BloodMoon, firstNight) != runNight)
            {
                return null;
            }
            return MilestoneNumber(inputs, stretch);
        }

        static Milestone MilestoneNumber(EndlessInputs inputs, int stretch)
        {
            // Every stretch from 0 up to this one is re-dealt, so the count of turns each kind has
            // used comes out the same without stored state.
            var dealt = new Dictionary<MilestoneKind, int>();
            Milestone last = null;
            for (int k = 0; k <= stretch; k++)
            {
                // The first kind in this stretch's order with an undealt item wins. If no kind has
                // anything left, last stays null and the chosen night has no milestone.
                var order = KindOrder(inputs.RunSeed, k);
                last = null;
                foreach (var kind in order)
                {
                    var items = Items(kind, inputs);
                    dealt.TryGetValue(kind, out int used);
                    if (used < items.Count)
                    {
                        // Each kind's deck is shuffled with the same seed in every stretch, so
                        // `used` walks one fixed permutation and no item repeats until the deck
                        // runs out.
                        var deck = Shuffle(items, StorySeed.Stream(inputs.RunSeed,
                            "milestone deal " + kind.ToString()));
                        dealt[kind] = used + 1;
                        // Number is the stretch's ordinal, one-based.
                        last = new Milestone { Kind = kind, Id = deck[used], Number = k + 1 };
                        break;
                    }
                }
            }
            return last;
        }

        /// <summary>
        /// One turn of each kind before any kind's second, each round's order
        /// from its own seed.
        /// </summary>
        static List<MilestoneKind> KindOrder(ulong runSeed, int k)
        {
            var kinds = new List<MilestoneKind>
            {
                MilestoneKind.Returning,
                MilestoneKind.Call,
                MilestoneKind.SetPiece,
                MilestoneKind.StoreLife,
                MilestoneKind.Review
            };
            // Each group of five stretches shares one shuffle. Rotating it by k % 5 makes every
            // kind lead exactly once per group.
            int round = k / kinds.Count;
            var shuffled = Shuffle(kinds, StorySeed.Stream(runSeed,
                "milestone kinds " + round.ToString(CultureInfo.InvariantCulture)));
            // For example, if shuffled is [Call, Review, Returning, StoreLife, SetPiece], k=2
            // tries Returning, StoreLife, SetPiece, Call, then Review.
            int start = k % kinds.Count;
            var order = new List<MilestoneKind>(kinds.Count);
            for (int i = 0; i < shuffled.Count; i++)
            {
                order.Add(shuffled[(start + i) % shuffled.Count]);
            }
            return order;
        }

        static IReadOnlyList<string> Items(MilestoneKind kind, EndlessInputs inputs)
        {
            var items = new List<string>();
            switch (kind)
            {
                case MilestoneKind.Returning:
                    // A kind whose feature is off yields no items, so the deal falls through to
                    // the next kind in the order.
                    if (inputs.PeopleOn)
                    {
                        foreach (var spec in EndgameContent.Returning)
                        {
                            items.Add(spec.DialogueId);
                        }
                    }
                    break;
                case MilestoneKind.Call:
                    if (inputs.CallsOn)
                    {
                        foreach (var script in EndgameContent.MilestoneCalls)
                        {
                            items.Add(script.Id);
                        }
                    }
                    break;
                case MilestoneKind.Review:
                    if (inputs.ReviewsOn)
                    {
                        foreach (var n in EndgameContent.MilestoneReviews)
                        {
                            items.Add(n.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    break;
                case MilestoneKind.SetPiece:
                    // A null list counts as empty rather than failing.
                    items.AddRange(inputs.SetPieces ?? Array.Empty<string>());
                    break;
                case MilestoneKind.StoreLife:
                    items.AddRange(inputs.StoreLife ?? Array.Empty<string>());
                    break;
            }
            return items;
        }

        static (StrangerKind, string) ChooseStranger(EndlessInputs inputs, int tier, ulong nightSeed)
        {
            // Weights are relative. At tier 4 with everything offered they are 3, 3, 4, 6, 3, for
            // a total of 19. Thief and Nuisance always weigh 3, so the total is never zero.
            var pool = new List<(StrangerKind, int)>
            {
                (StrangerKind.Thief, 3),
                (StrangerKind.Nuisance, 3),
                (StrangerKind.Crowd, inputs.PeopleOn ? 2 + tier / 2 : 0),
                (StrangerKind.SetPiece, (inputs.SetPieces?.Count ?? 0) > 0 ? 2 + tier : 0),
                (StrangerKind.StoreLife, (inputs.StoreLife?.Count ?? 0) > 0 ? 3 : 0)
            };
            int total = 0;
            foreach (var entry in pool)
            {
                total += entry.Item2;
            }
            var rng = new SeededRandom(StorySeed.Stream(nightSeed, "stranger pick"));
            // The roll walks the pool, subtracting each weight. For example, 10 passes Thief (7
            // left) and Nuisance (4 left), then Crowd's 4 is not greater than 4, so SetPiece is
            // picked.
            int pick = rng.Next(total);
            foreach (var entry in pool)
            {
                if (pick < entry.Item2)
                {
                    switch (entry.Item1)
                    {
                        case StrangerKind.SetPiece:
                            // The same generator then picks which offered id the stranger brings.
                            return (entry.Item1, inputs.SetPieces[rng.Next(inputs.SetPieces.Count)]);
                        case StrangerKind.StoreLife:
                            return (entry.Item1, inputs.StoreLife[rng.Next(inputs.StoreLife.Count)]);
                        default:
                            return (entry.Item1, null);
                    }
                }
                pick -= entry.Item2;
            }
            return (StrangerKind.None, null);
        }

        /// <summary>
        /// Each ordinary endless call is used once before any of them repeats.
        /// The counter is how many ordinary endless calls came before this one;
        /// a milestone call's night does not advance it.
        /// </summary>
        static string OrdinaryCall(EndlessInputs inputs, EndlessSettings settings, int runNight, int firstNight)
        {
            var ids = new List<string>();
            foreach (var script in EndgameContent.EndlessCalls)
            {
                ids.Add(script.Id);
            }
            int done = 0;
            // Counting is redone from run night 1 each time, so the position in the deck stays a
            // function of the seed and the night alone.
            for (int earlier = 1; earlier < runNight; earlier++)
            {
                if (RingsOrdinary(inputs, settings, earlier, firstNight))
                {
                    done++;
                }
            }
            // For example, 4 calls with 6 earlier rings give cycle 1 and index 2. Each cycle
            // reshuffles from its own seed.
            int cycle = done / ids.Count;
            var deck = Shuffle(ids, StorySeed.Stream(inputs.RunSeed,
                "endless calls " + cycle.ToString(CultureInfo.InvariantCulture)));
            return deck[done % ids.Count];
        }

        /// <summary>
        /// Whether an ordinary call rings on this night: never with calls off;
        /// otherwise by a chance that grows with the tier, and never on a night
        /// that already carries a milestone call.
        /// </summary>
        static bool RingsOrdinary(EndlessInputs inputs, EndlessSettings settings, int runNight, int firstNight)
        {
            if (!inputs.CallsOn)
            {
                return false;
            }
            var rng = new SeededRandom(StorySeed.Stream(NightSeed(inputs.RunSeed, runNight), "call"));
            // The chance uses the escalation tier for this run night regardless of the Chaos or
            // Escalation settings. Run night 12 gives 0.30 + 0.08 = 0.38.
            double chance = Math.Min(0.6, BaseCallChance + CallChancePerTier * TierFor(runNight));
            if (rng.Next(1000000) / 1_000_000.0 >= chance)
            {
                return false;
            }
            // A winning roll still yields to a milestone call, so those nights also never count
            // toward the ordinary call rotation.
            return MilestoneOn(inputs, settings, runNight, firstNight)?.Kind != MilestoneKind.Call;
        }

        static List<T> Shuffle<T>(IReadOnlyList<T> items, ulong seed)
        {
            // The input is copied into a new list and left in its original order; the same seed
            // always gives the same permutation.
            var list = new List<T>(items);
            var rng = new SeededRandom(seed);
            // This is a Fisher–Yates shuffle: each slot from the end swaps with a random slot at
            // or below it.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            return list;
        }
    }
}
