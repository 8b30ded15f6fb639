namespace Overtime.Logic
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>The cue a warning phrase is chosen for.</summary>
    public enum DoorCue : byte { None, Creak, Scuttle, Wind, Rattle, Gust, RadioHiss, Flicker, MudTrail }

    /// <summary>What one <see cref="DoorOpening.Advance"/> wants: nothing; a noticing call; a warning
    /// phrase with the ladder it is on; or the consequence itself (a bite or a fizzle), which already
    /// carries its penalty.</summary>
    public enum DoorStepKind : byte { Nothing, Notice, Warn, Bite, Fizzle }

    /// <summary>One step of an opening's presentation.</summary>
    public readonly struct DoorStep
    {
        private DoorStep(DoorStepKind kind, DoorCue cue, int stage, DoorPenalty penalty)
        {
            Kind = kind;
            Cue = cue;
            Stage = stage;
            Penalty = penalty;
        }

        public DoorStepKind Kind { get; }
        public DoorCue Cue { get; }
        public int Stage { get; }
        public DoorPenalty Penalty { get; }

        public static DoorStep Nothing => default;

        public static DoorStep Warn(DoorCue cue, int stage, DoorPenalty penalty)
            => new DoorStep(DoorStepKind.Warn, cue, stage, penalty);

        public static DoorStep Bite(DoorPenalty penalty)
            => new DoorStep(DoorStepKind.Bite, DoorCue.None, 0, penalty);

        public static DoorStep Fizzle(DoorPenalty penalty)
            => new DoorStep(DoorStepKind.Fizzle, DoorCue.None, 0, penalty);

        public static DoorStep Notice()
            => new DoorStep(DoorStepKind.Notice, DoorCue.Creak, 0, DoorPenalty.None);

        public override string ToString()
        {
            switch (Kind)
            {
                case DoorStepKind.Warn:
                    return "warn " + Stage.ToString(CultureInfo.InvariantCulture) + " " + Cue + " (" + Penalty + ")";
                case DoorStepKind.Bite:
                    return "bite " + Penalty;
                case DoorStepKind.Fizzle:
                    return "fizzle " + Penalty;
                case DoorStepKind.Notice:
                    return "notice";
                default:
                    return "nothing";
            }
        }
    }

    /// <summary>The night an opening happens on: its number, whether it is an endless one, and the
    /// strength the opening's clocks are drawn with.</summary>
    public readonly struct DoorConditions
    {
        public DoorConditions(int night, bool endless, double strength)
        {
            Night = night;
            Endless = endless;
            Strength = strength;
        }

        public int Night { get; }
        public bool Endless { get; }
        public double Strength { get; }

        public static DoorConditions Plain(int night) => new DoorConditions(night, false, 1.0);
    }

    /// <summary>One opening's presentation: the noticing moment, the escalating warnings and the
    /// consequence, on the clocks <see cref="DoorClock"/> draws from the opening's seed.
    /// <para>
    /// The penalty is dealt when the first warning step runs (or by <see cref="SignNow"/>), and the
    /// warning phrases follow the ladder of that penalty. The consequence comes once the door has
    /// been open for its drawn time and at least <see cref="MinAfterLastSeconds"/> after the last
    /// step. The bite is sent when the dealt penalty is still possible; otherwise the deck is dealt
    /// once more, and if even that gives nothing the door fizzles, naming the penalty it had.
    /// </para></summary>
    public sealed class DoorOpening
    {
        /// <summary>The least time between the last step and the consequence.</summary>
        public const double MinAfterLastSeconds = 10.0;

        /// <summary>How long an unanswered open door waits before the last warning comes again.</summary>
        public const double RewarnAfterSeconds = 30.0;

        /// <summary>How far past its consequence time an opening must be before it may warn again
        /// instead of landing.</summary>
        public const double LateSeconds = 5.0;

        /// <summary>
        /// All draws are stamped from this seed: the timings, and the penalty stream inside
        /// DoorDeck.Deal. Two openings with the same seed and conditions play out the same.
        /// </summary>
        private readonly ulong _seed;
        private DoorTimes _times;
        private bool _timed;
        /// <summary>
        /// Until a penalty is dealt, the ladder is the Unknown one. Every ladder indexed here has
        /// three entries, which matches Stage's limit of 3.
        /// </summary>
        private IReadOnlyList<DoorCue> _ladder = DoorLadders.Unknown;
        /// <summary>
        /// Where OpenSeconds stood at the last notice or warning. It is -1 until the first step.
        /// </summary>
        private double _lastStepAt = -1.0;

        public DoorOpening(ulong seed) => _seed = seed;

        /// <summary>One opening's story stream, by door and opening order - stamped from the night
        /// seed.</summary>
        public static ulong SeedFor(ulong nightSeed, string door, int opening)
            => StorySeed.Stream(nightSeed,
                "door " + door + " opening " + opening.ToString(CultureInfo.InvariantCulture));

        /// <summary>Seconds this opening has been advanced while open.</summary>
        public double OpenSeconds { get; private set; }

        /// <summary>The drawn timings (zeros until the first <see cref="Advance"/>).</summary>
        public DoorTimes Times => _times;

        /// <summary>The dealt penalty (may still move when the consequence redeals it - read it
        /// after the step).</summary>
        public DoorPenalty Penalty { get; private set; }

        /// <summary>True once the noticing moment ran.</summary>
        public bool Noticed { get; private set; }

        /// <summary>How many warning phrases ran (0..3).</summary>
        public int Stage { get; private set; }

        /// <summary>
        /// True once a bite or a fizzle has been returned; after that, Advance and SignNow return
        /// Nothing.
        /// </summary>
        public bool Finished { get; private set; }

        /// <summary>Runs the first warning on the spot, once the door was noticed and before any
        /// other warning ran; deals the penalty. Nothing otherwise.</summary>
        public DoorStep SignNow(DoorConditions conditions, DoorChances chances)
        {
            // This only works between the notice and the scheduled first warning. Once Stage is 1,
            // the drawn first warning time is skipped, and Advance goes on to the second warning.
            if (Finished || !Noticed || Stage != 0)
                return DoorStep.Nothing;

            // The deal uses the same seed stream as the deal in Advance. Signing early therefore
            // gives the same penalty under the same chances, only sooner.
            Penalty = DoorDeck.Deal(_seed, conditions.Night, conditions.Endless, chances);
            _ladder = DoorLadders.For(Penalty);
            DoorCue cue = _ladder[0];
            Stage = 1;
            _lastStepAt = OpenSeconds;
            return DoorStep.Warn(cue, Stage, Penalty);
        }

        /// <summary>Runs the schedule over <paramref name="seconds"/> of this opening being open -
        /// one step at most per call; the conditions are read fresh each call.</summary>
        public DoorStep Advance(double seconds, DoorConditions conditions, DoorChances chances)
        {
            // A zero or negative step would still be able to move the schedule on, so it is
            // ignored. This also means the clocks are not drawn until real time has passed.
            if (Finished || seconds <= 0.0)
                return DoorStep.Nothing;

            // The clocks are drawn once, with the Strength from the first call. Later changes to
            // conditions.Strength do not move timings that are already drawn.
            if (!_timed)
            {
                _timed = true;
                _times = DoorClock.For(_seed, conditions.Strength);
            }

            OpenSeconds += seconds;

            if (!Noticed)
            {
                // The notice has its own drawn time. No warning can come before it, whatever the
                // warning times are.
                if (OpenSeconds < _times.Notice)
                    return DoorStep.Nothing;
                Noticed = true;
                _lastStepAt = OpenSeconds;
                return DoorStep.Notice();
            }

            if (Stage < 3)
            {
                // Warning(n) is the time at which warning n fires. Since only one step runs per
                // call, a large time jump catches up one stage per call.
                if (OpenSeconds < _times.Warning(Stage + 1))
                    return DoorStep.Nothing;
                // The penalty is dealt on the first warning, so later warnings use that penalty's
                // ladder.
                if (Stage == 0)
                {
                    Penalty = DoorDeck.Deal(_seed, conditions.Night, conditions.Endless, chances);
                    _ladder = DoorLadders.For(Penalty);
                }
                DoorCue cue = _ladder[Stage];
                Stage++;
                _lastStepAt = OpenSeconds;
                return DoorStep.Warn(cue, Stage, Penalty);
            }

            // the consequence waits out the last phrase's own room and the drawn time; while the
            // landing is held it waits, and a door left open well past its time warns again
            double sinceLastStep = OpenSeconds - _lastStepAt;
            // Both conditions must hold. For example, with Consequence = 40 s and the last warning
            // at 35 s, nothing lands until 45 s.
            if (OpenSeconds < _times.Consequence || sinceLastStep < MinAfterLastSeconds)
                return DoorStep.Nothing;
            // While landing is held, the opening stays unfinished and OpenSeconds keeps growing.
            // Once the hold lifts, the re-warn branch below may fire instead of the bite.
            if (chances.LandingHeld)
                return DoorStep.Nothing;

            // A door left well past its time (more than 5 s late, and 30 s since the last step)
            // repeats its last rung and resets the gap. The consequence then waits at least
            // another 10 s.
            if (OpenSeconds - _times.Consequence > LateSeconds
                && sinceLastStep >= RewarnAfterSeconds)
            {
                _lastStepAt = OpenSeconds;
                // Stage stays at 3, so a re-warn looks like the third warning again.
                return DoorStep.Warn(_ladder[_ladder.Count - 1], Stage, Penalty);
            }

            // Finished is set before the outcome is chosen, so every path below ends the opening.
            Finished = true;
            if (Penalty != DoorPenalty.None && DoorDeck.Possible(Penalty, conditions.Night, conditions.Endless, chances))
                return DoorStep.Bite(Penalty);

            // The redeal uses the same stamped stream, so only a change in chances can make it
            // differ from the first deal.
            DoorPenalty redealt = DoorDeck.Deal(_seed, conditions.Night, conditions.Endless, chances);
            if (redealt != DoorPenalty.None)
            {
                Penalty = redealt;
                return DoorStep.Bite(redealt);
            }
            // The fizzle names the penalty that was first dealt. That penalty may be None if the
            // first deal found nothing possible.
            return DoorStep.Fizzle(Penalty);
        }
    }

    /// <summary>The warning ladders per penalty; order is the ladder's order (the escalating
    /// warnings).</summary>
    public static class DoorLadders
    {
        /// <summary>The ladder of a penalty, or the unknown door's when it has none.</summary>
        public static IReadOnlyList<DoorCue> For(DoorPenalty penalty)
            => Ladders.TryGetValue(penalty, out DoorCue[] ladder) ? ladder : Unknown;

        /// <summary>The warning ladder of a door whose penalty is not (yet) dealt.</summary>
        public static readonly IReadOnlyList<DoorCue> Unknown = new[]
        {
            DoorCue.Creak,
            DoorCue.Wind,
            DoorCue.Rattle,
        };

        /// <summary>
        /// Every ladder has exactly three cues, because DoorOpening indexes them by Stage 0 to 2.
        /// Penalties that are missing here fall back to Unknown.
        /// </summary>
        private static readonly Dictionary<DoorPenalty, DoorCue[]> Ladders = new Dictionary<DoorPenalty, DoorCue[]>
        {
            [DoorPenalty.Slam] = new[] { DoorCue.Creak, DoorCue.Gust, DoorCue.Flicker },
            [DoorPenalty.ShelfRaid] = new[] { DoorCue.Scuttle, DoorCue.MudTrail, DoorCue.Scuttle },
            [DoorPenalty.ExtraCustomer] = new[] { DoorCue.Wind, DoorCue.Rattle, DoorCue.Rattle },
            [DoorPenalty.LeftOpen] = new[] { DoorCue.Gust, DoorCue.Creak, DoorCue.RadioHiss },
        };
    }
}
