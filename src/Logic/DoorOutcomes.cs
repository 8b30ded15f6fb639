namespace Overtime.Logic
{
    using System.Collections.Generic;

    /// <summary>What the place currently allows a door consequence to do.</summary>
    public readonly struct DoorChances
    {
        public DoorChances(
            bool customerCanComeIn,
            bool shelfNearby,
            int slamsLeft,
            bool huntCanStart,
            bool metMonster,
            bool landingHeld = false,
            bool bigTonight = false)
        {
            CustomerCanComeIn = customerCanComeIn;
            ShelfNearby = shelfNearby;
            SlamsLeft = slamsLeft;
            HuntCanStart = huntCanStart;
            MetMonster = metMonster;
            LandingHeld = landingHeld;
            BigTonight = bigTonight;
        }

        public bool CustomerCanComeIn { get; }
        public bool ShelfNearby { get; }
        public int SlamsLeft { get; }
        public bool HuntCanStart { get; }
        public bool MetMonster { get; }

        /// <summary>While set, a door consequence waits.</summary>
        public bool LandingHeld { get; }

        /// <summary>On an endless night, rules out ExtraCustomer and LeftOpen.</summary>
        public bool BigTonight { get; }

        /// <summary>Nothing known blocked (testing).</summary>
        public static DoorChances All => new DoorChances(true, true, DoorDeck.SlamsPerSave, true, true);
    }

    /// <summary>The door bite's deal: LeftOpen, then ExtraCustomer, when possible; otherwise a
    /// weighted draw among the drawn penalties from the opening's own stream.</summary>
    public static class DoorDeck
    {
        /// <summary>
        /// This matches the slam count that DoorChances.All uses for testing, 2.
        /// </summary>
        public const int SlamsPerSave = 2;

        /// <summary>
        /// Only ShelfRaid and Slam are drawn by weight. LeftOpen and ExtraCustomer weigh 0 because
        /// Deal picks them ahead of the draw.
        /// </summary>
        public static int Weight(DoorPenalty penalty)
        {
            switch (penalty)
            {
                case DoorPenalty.ShelfRaid: return 3;
                case DoorPenalty.Slam: return 2;
                default: return 0;
            }
        }

        /// <summary>Whether the penalty can happen on this night given the chances.</summary>
        public static bool Possible(DoorPenalty penalty, int night, bool endless, DoorChances chances)
        {
            if (!DoorNights.Allows(penalty, night, endless))
                return false;
            // BigTonight only has an effect on endless nights; on other nights it is ignored.
            if (endless && chances.BigTonight && (penalty == DoorPenalty.ExtraCustomer || penalty == DoorPenalty.LeftOpen))
                return false;
            switch (penalty)
            {
                // ExtraCustomer and LeftOpen split on MetMonster, so with the same chances at most
                // one of them is possible.
                case DoorPenalty.ExtraCustomer: return chances.CustomerCanComeIn && !chances.MetMonster;
                case DoorPenalty.ShelfRaid: return chances.ShelfNearby;
                case DoorPenalty.Slam: return chances.SlamsLeft > 0;
                case DoorPenalty.LeftOpen: return chances.HuntCanStart && chances.MetMonster;
                default: return false;
            }
        }

        /// <summary>Deals the bite: LeftOpen first when possible, then ExtraCustomer, otherwise
        /// weighted among what is still possible (<see cref="Weight"/>); the weighted stream is the
        /// opening's own ("penalty") - stamped, never live randomness.</summary>
        public static DoorPenalty Deal(ulong openingSeed, int night, bool endless, DoorChances chances)
        {
            if (Possible(DoorPenalty.LeftOpen, night, endless, chances))
                return DoorPenalty.LeftOpen;
            if (Possible(DoorPenalty.ExtraCustomer, night, endless, chances))
                return DoorPenalty.ExtraCustomer;

            int total = 0;
            foreach (DoorPenalty penalty in Drawn)
                if (Possible(penalty, night, endless, chances))
                    total += Weight(penalty);
            if (total == 0)
                return DoorPenalty.None;

            SeededRandom draw = new SeededRandom(StorySeed.Stream(openingSeed, "penalty"));
            // The draw is scaled into 0..total-1. For example, with both possible (total 5), a
            // draw of 700 gives 3: ShelfRaid's 3 takes it to 0, then Slam's 2 takes it below 0, so
            // the result is Slam.
            int pick = draw.Next(1000) * total / 1000;
            foreach (DoorPenalty penalty in Drawn)
            {
                if (!Possible(penalty, night, endless, chances))
                    continue;
                pick -= Weight(penalty);
                if (pick < 0)
                    return penalty;
            }
            // This cannot be reached while pick < total, but it keeps the method returning a value
            // on every path.
            return DoorPenalty.None;
        }

        private static readonly DoorPenalty[] Drawn = { DoorPenalty.ShelfRaid, DoorPenalty.Slam };
    }

    /// <summary>Which nights door consequences apply: from the second night up to, but not including,
    /// the finale night, or every night from the second on in an endless run.</summary>
    public static class DoorNights
    {
        /// <summary>
        /// The finale night has no door consequences in a normal run. Endless runs have no upper
        /// night.
        /// </summary>
        public const int FinaleNight = 13;

        /// <summary>No door consequences before night two.</summary>
        public const int FirstWatchedNight = 2;

        /// <summary>Whether doors are watched on this night.</summary>
        public static bool Watched(int night, bool endless)
            => endless ? night >= FirstWatchedNight : night >= FirstWatchedNight && night < FinaleNight;

        /// <summary>Whether a penalty is dealable on this night: any watched night, except that
        /// ExtraCustomer is left out on the story nights of a non-endless run.</summary>
        public static bool Allows(DoorPenalty penalty, int night, bool endless)
        {
            if (!Watched(night, endless) || penalty == DoorPenalty.None)
                return false;
            if (endless || penalty != DoorPenalty.ExtraCustomer)
                return true;
            foreach (int story in StoryNights)
                if (story == night)
                    return false;
            return true;
        }

        /// <summary>
        /// The nights on which ExtraCustomer is kept out of a non-endless run.
        /// </summary>
        public static readonly IReadOnlyList<int> StoryNights = new[] { 7, 9, 11 };
    }
}
