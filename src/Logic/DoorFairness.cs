namespace Overtime.Logic
{
    /// <summary>
    /// What the world looked like at the moment the intruder scheduler asked: whether a hunt is on or
    /// next, and how long ago the last hunt ended and the last door penalty landed (-1 when never).
    /// </summary>
    public readonly struct DoorMoment
    {
        public DoorMoment(bool huntRunning, bool huntNext, double secondsSinceHuntEnded, double secondsSinceLastPenalty)
        {
            HuntRunning = huntRunning;
            HuntNext = huntNext;
            SecondsSinceHuntEnded = secondsSinceHuntEnded;
            SecondsSinceLastPenalty = secondsSinceLastPenalty;
        }

        public bool HuntRunning { get; }
        public bool HuntNext { get; }
        public double SecondsSinceHuntEnded { get; }
        public double SecondsSinceLastPenalty { get; }

        /// <summary>
        /// -1 here means that thing has never happened, and the checks that use these fields skip
        /// it.
        /// </summary>
        public static DoorMoment Quiet => new DoorMoment(false, false, -1, -1);
    }

    /// <summary>
    /// When a door is held back from costing anything, decided without a live game so it can be tested.
    /// </summary>
    public static class DoorFairness
    {
        /// <summary>Quiet after a hunt before a door may follow it.</summary>
        public const double QuietAfterHuntSeconds = 60;

        /// <summary>The minimum quiet between one door costing something and the next one doing so.</summary>
        public const double SpacingSeconds = 180;

        /// <summary>Why a door may not cost anything at this moment, or null if it may.</summary>
        public static string WhyHeld(DoorMoment moment)
        {
            if (moment.HuntRunning) return "the hunt is on";
            if (moment.HuntNext) return "the hunt is next";
            // A negative time means no hunt has ended, so it never holds a door back.
            if (moment.SecondsSinceHuntEnded >= 0 && moment.SecondsSinceHuntEnded < QuietAfterHuntSeconds)
            {
                return "the hunt only just ended";
            }
            // Example: a penalty 120 s ago holds the door for another 60 s.
            if (moment.SecondsSinceLastPenalty >= 0 && moment.SecondsSinceLastPenalty < SpacingSeconds)
            {
                return "a door only just cost something";
            }
            return null;
        }
    }
}
