using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The endless game's hunt: a points budget spent on random picks.
    /// </summary>
    public static class EndlessHunt
    {
        public const int MostPoints = 50;
        public const int MostPasses = 1000;

        /// <summary>Points for a night, more for every copy let through, capped at <see cref="MostPoints"/>.</summary>
        public static int Budget(int night, int letThrough)
        {
            // For example, night 10 with 3 let through gives (10 + 6) × 2 − 4 = 28. Night 1 with
            // none gives −2, and a budget of zero or less buys nothing.
            var points = (night + Math.Max(0, letThrough) * 2) * 2 - 4;
            // The cap kicks in at 50, for example night 27 with nobody through.
            return points <= MostPoints ? points : MostPoints;
        }

        /// <summary>Indexes into the costs, drawn until the budget runs out. Index 2 is drawn once at most.</summary>
        public static List<int> Spend(int budget, IReadOnlyList<int> costs, Func<int, int> draw)
        {
            var spent = new List<int>();
            // Without costs or a draw nothing is spent, and this returns an empty list rather than
            // null.
            if (costs == null || draw == null) return spent;
            var left = budget;
            var onceTaken = false;
            // Passes are capped at MostPasses as a bound on the loop; with every cost at least 1,
            // the budget also runs out on its own.
            for (var pass = 0; pass < MostPasses && left > 0; pass++)
            {
                var affordable = new List<int>();
                for (var i = 0; i < costs.Count; i++)
                {
                    // Costs below 1 are never affordable, so each pick lowers the budget. Once
                    // index 2 has been taken, it is left out of every later pass.
                    if (costs[i] >= 1 && costs[i] <= left && (!onceTaken || i != 2)) affordable.Add(i);
                }
                if (affordable.Count == 0) break;
                // The draw must return a value from 0 to count − 1, since it is used directly as
                // an index.
                var pick = affordable[draw(affordable.Count)];
                onceTaken |= pick == 2;
                spent.Add(pick);
                left -= costs[pick];
            }
            return spent;
        }

        /// <summary>What actually arrives of what was sent: index 2 once at most.</summary>
        public static List<int> Arrive(IReadOnlyList<int> sent)
        {
            var arrived = new List<int>();
            var onceArrived = false;
            foreach (var kind in sent)
            {
                if (kind == 2)
                {
                    // Later copies of index 2 are dropped while the first is kept, and all other
                    // entries pass through in order, duplicates included.
                    if (onceArrived) continue;
                    onceArrived = true;
                }
                arrived.Add(kind);
            }
            return arrived;
        }
    }

    /// <summary>
    /// One milestone in the endless game: a night that gets its own payoff.
    /// </summary>
    public sealed class Milestone
    {
        public MilestoneKind Kind { get; init; }

        /// <summary>What the night is built around.</summary>
        public string Id { get; init; }

        /// <summary>The night number, so the journal can point back.</summary>
        public int Number { get; init; }

        public override string ToString() => "milestone " + Number + ": " + Kind + " " + Id;
    }

    public sealed class EndlessSettings
    {
        /// <summary>How many nights out the first payoff lands.</summary>
        public const int DefaultMilestoneEvery = 5;

        /// <summary>On by default.</summary>
        public bool On { get; init; } = true;

        /// <summary>How many nights out the first milestone lands.</summary>
        public int MilestoneEvery { get; init; } = DefaultMilestoneEvery;

        public bool Chaos { get; init; }

        public bool Escalation { get; init; } = true;
    }

    public sealed class EndlessInputs
    {
        /// <summary>The night being planned.</summary>
        public int Night { get; init; }

        /// <summary>
        /// The seed the run has already drawn its characters and copies from.
        /// </summary>
        public ulong RunSeed { get; init; }

        /// <summary>
        /// How far the run had already counted when it hit endless.
        /// </summary>
        public int FirstNight { get; init; } = 1;

        public bool PeopleOn { get; init; } = true;

        public bool CallsOn { get; init; } = true;
        public bool ReviewsOn { get; init; } = true;

        /// <summary>
        /// The setpieces offered tonight, in their order.
        /// </summary>
        public IReadOnlyList<string> SetPieces { get; init; } = Array.Empty<string>();

        /// <summary>
        /// The pack's personal-store beats <see cref="EndgameHooks.StoreLife"/>
        /// offered tonight, in its order.
        /// </summary>
        public IReadOnlyList<string> StoreLife { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Which nights are blood moons for a save.
        /// </summary>
        public Func<int, bool> BloodMoon { get; init; } = EndlessPlanner.IsBloodMoon;

        public EndlessSettings Settings { get; init; } = new EndlessSettings();
    }

    /// <summary>
    /// A night of the endless game, before the story layer knows about it.
    /// </summary>
    public sealed class EndlessNight
    {
        /// <summary>What the clock counts.</summary>
        public int Night { get; init; }

        /// <summary>What the player sees. Balance ramps with this.</summary>
        public int RunNight { get; init; }

        /// <summary>The level the copy balance table should use tonight.</summary>
        public int Tier { get; init; }

        public bool BloodMoon { get; init; }
        public int BonusCustomers { get; init; }
        public int ScareBonus { get; init; }
        public int SurpriseBonus { get; init; }

        public StrangerKind Stranger { get; init; }
        public string StrangerId { get; init; }
        public int RarePeople { get; init; }

        /// <summary>A call the regular timer doesn't know about, or null for just whatever ambient call is due.</summary>
        public string CallId { get; init; }

        /// <summary>The payoff for this night, or null on a night that's just harder.</summary>
        public Milestone Milestone { get; init; }

        public bool Consequences { get; init; }

        /// <summary>The call that wins its slot: the milestone's, else the plan's.</summary>
        public string RingingCall => Milestone?.Kind == MilestoneKind.Call ? Milestone.Id : CallId;

        public string Describe()
        {
            var b = new System.Text.StringBuilder("endless night ").Append(Night.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" (").Append(RunNight).Append(" into the run), tier ").Append(Tier);
            if (BloodMoon) b.Append(", blood moon");
            if (BonusCustomers > 0) b.Append(", +").Append(BonusCustomers).Append(" people");
            if (RarePeople > 0) b.Append(", ").Append(RarePeople).Append(" rare");
            if (ScareBonus > 0 || SurpriseBonus > 0) b.Append(", +").Append(ScareBonus).Append(" scare +").Append(SurpriseBonus).Append(" surprise");
            // The stranger is listed only when it isn't None, and its id is added only when it is
            // set.
            if (Stranger != StrangerKind.None) b.Append(", stranger: ").Append(Stranger).Append(StrangerId == null ? string.Empty : " " + StrangerId);
            if (RingingCall != null) b.Append(", call ").Append(RingingCall);
            if (Milestone != null) b.Append(", ").Append(Milestone);
            return b.ToString();
        }
    }
}
