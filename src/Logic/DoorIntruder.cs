using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic
{
    /// <summary>
    /// What tonight can do with a monster, before anything assembles one: the facts about the night and
    /// the save that decide whether a door may send an intruder.
    /// </summary>
    public readonly struct IntruderSituation
    {
        public IntruderSituation(int night, bool endless, int crew, int huntsDone,
            bool dementedShown, bool jackShown, IReadOnlyList<int> sent,
            bool huntAhead, bool huntCaused, bool huntHappened, bool beatsAhead)
        {
            Night = night;
            Endless = endless;
            Crew = crew;
            HuntsDone = huntsDone;
            DementedShown = dementedShown;
            JackShown = jackShown;
            // A null list becomes empty so the checks below never see null.
            Sent = sent ?? new int[0];
            HuntAhead = huntAhead;
            HuntCaused = huntCaused;
            HuntHappened = huntHappened;
            BeatsAhead = beatsAhead;
        }

        public int Night { get; }
        public bool Endless { get; }
        public int Crew { get; }
        public int HuntsDone { get; }
        public bool DementedShown { get; }
        public bool JackShown { get; }
        /// <summary>Every monster kind this save has met, duplicates included.</summary>
        public IReadOnlyList<int> Sent { get; }

        /// <summary>A hunt is still ahead in tonight's queue.</summary>
        public bool HuntAhead { get; }
        public bool HuntCaused { get; }
        public bool HuntHappened { get; }
        /// <summary>A story beat is still to come tonight.</summary>
        public bool BeatsAhead { get; }
    }

    public static class DoorIntruder
    {
        private const int JackInTheBoxKind = 2;

        /// <summary>How many one night may send, as the threat ledger counts it.</summary>
        public static int PerNight(int crew)
        {
            return ThreatLedger.PerNight(crew);
        }

        /// <summary>How many monsters one door brings: two for a crew of four or more, otherwise one.</summary>
        public static int Monsters(int crew)
        {
            return crew >= 4 ? 2 : 1;
        }

        /// <summary>Why the threat budget allows nothing tonight, or null when it does.</summary>
        public static string WhyNoThreatBudget(IntruderSituation s, ThreatLedger ledger, ThreatMoment threat)
        {
            if (!s.HuntHappened)
            {
                return ledger.WhyNot(threat);
            }

            // Once a hunt has happened the ledger is not asked at all.
            return "tonight's hunt has come, and the game runs one a night";
        }

        /// <summary>The threat ledger's question, built from the situation and the moment.</summary>
        public static ThreatMoment Threat(IntruderSituation s, DoorMoment moment, double now)
        {
            return new ThreatMoment(now, s.Crew,
                moment.HuntRunning,
                moment.HuntNext ? 0 : -1,
                moment.SecondsSinceHuntEnded >= 0 ? now - moment.SecondsSinceHuntEnded : -1,
                ThreatLedger.Met(s.Endless, s.HuntsDone, s.Sent.Count));
        }

        /// <summary>Why there is no way to send anybody tonight, or null if there is one.</summary>
        public static string WhyNot(IntruderSituation s, DoorMoment moment, ThreatLedger ledger, double now)
        {
            // Checks run in a fixed order and the first reason found is the one returned.
            if (!DoorNights.Watched(s.Night, s.Endless))
            {
                return s.Night <= 1 ? "the tutorial" : "the finale";
            }

            string budget = WhyNoThreatBudget(s, ledger, Threat(s, moment, now));
            if (budget != null)
            {
                return budget;
            }

            string held = DoorFairness.WhyHeld(moment);
            if (held != null)
            {
                return held;
            }

            // A hunt is kept back on these nights until the monster's first appearance has been
            // shown.
            if (!s.Endless && s.Night > 5 && !s.DementedShown) return "tonight's hunt is the demented's introduction";
            if (!s.Endless && s.Night > 8 && !s.JackShown) return "tonight's hunt is the jack in the box's introduction";

            if (s.BeatsAhead) return "a numbered moment of the story is still to come";

            if (Way(s) == IntruderWay.None)
            {
                return s.HuntCaused ? "tonight's hunt token is already spent" : "nothing the save has met is light enough to send";
            }
            return null;
        }

        /// <summary>What tonight may send, decided from what the save knows.</summary>
        public static IntruderWay Way(IntruderSituation s)
        {
            // A hunt already ahead in the queue is pulled forward rather than a new one caused,
            // and a hunt that is spent or has happened stops both.
            if (s.HuntHappened) return IntruderWay.None;
            if (s.HuntAhead) return IntruderWay.BringHunt;
            if (s.HuntCaused) return IntruderWay.None;
            if (Lightest(s.Sent, null) < 0) return IntruderWay.None;
            return IntruderWay.CauseHunt;
        }

        /// <summary>
        /// The cheapest kind among those met, leaving out the jack in the box, or -1 when there is none.
        /// Costs come from <paramref name="costs"/> where it has them, otherwise from the defaults.
        /// </summary>
        public static int Lightest(IReadOnlyList<int> sent, IReadOnlyList<int> costs)
        {
            int lightest = -1;
            int weight = int.MaxValue;
            if (sent == null) return lightest;
            foreach (int kind in sent)
            {
                // The jack in the box and negative kinds are never sent.
                if (kind == JackInTheBoxKind || kind < 0) continue;
                // A kind past the end of the given costs falls back to the default, so costs may
                // be shorter than the kinds met.
                int cost = costs != null && kind < costs.Count ? costs[kind] : DefaultCost(kind);
                // Tie goes to the lower kind.
                if (cost < weight || cost == weight && kind < lightest)
                {
                    lightest = kind;
                    weight = cost;
                }
            }
            return lightest;
        }

        /// <summary>
        /// The kinds one night sends: the lightest kind met, repeated once for each monster the crew
        /// brings, or none when nothing met can be sent.
        /// </summary>
        public static IReadOnlyList<int> Roster(IReadOnlyList<int> sent, IReadOnlyList<int> costs, int crew)
        {
            int lightest = Lightest(sent, costs);
            // Always repeats one kind; it never mixes kinds.
            return lightest < 0 ? new int[0] : Enumerable.Repeat(lightest, Monsters(crew)).ToArray();
        }

        private static int DefaultCost(int kind)
        {
            switch (kind)
            {
                case 0: return 6;
                case 1: return 15;
                default: return 10;
            }
        }
    }
}
