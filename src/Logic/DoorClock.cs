using System;

namespace Overtime.Logic
{
    /// <summary>
    /// The countdown a door runs through once the host finds it shut: a grace, a notice, three warnings
    /// and the consequence, scaled by the difficulty strength and jittered by the opening seed. One clock
    /// feeds the warnings and the consequence together, so the last warning and the thing it warned
    /// about can never disagree.
    /// </summary>
    public static class DoorClock
    {
        /// <summary>Calm before anything at all is said about a door being left open.</summary>
        public const double GraceSeconds = 30;
        /// <summary>When the first notice is given.</summary>
        public const double NoticeSeconds = 60;
        public const double FirstSignSeconds = 105;
        public const double SecondSignSeconds = 150;
        /// <summary>The last warning and the consequence are one decision shown twice, 45 s apart.</summary>
        public const double LastWarningSeconds = 195;
        /// <summary>
        /// Always 45 s after the last warning before scaling, so the two stay one step apart.
        /// </summary>
        public const double ConsequenceSeconds = 240;

        /// <summary>Seed-drawn spread around each sign, so the same lateness does not always sound identical.</summary>
        public const double JitterSeconds = 4;
        /// <summary>Keeps the notice, each sign and the consequence apart however a strength scales them.</summary>
        public const double MinGapSeconds = 10;

        public const double MinStrength = 0.25;
        public const double MaxStrength = 3;

        public const int Warnings = 3;

        /// <summary>
        /// Where a stage's sound plays, in metres outside the plane of the door: well outside at the
        /// first sign, in the doorway at the second, and just inside after that.
        /// </summary>
        public static float SoundMetresOut(int stage)
        {
            switch (stage)
            {
                case 1: return 8;   // outside the door it is named for
                case 2: return 0;   // in the doorway
                default: return -1.4f; // just inside
            }
        }

        /// <summary>
        /// How many of a spawner's lights a stage dims: a third more with each stage, all of them by the third.
        /// </summary>
        public static int LightsOut(int lights, int stage)
        {
            if (lights <= 0 || stage <= 0) return 0;
            // Example: 4 lights dim 2, 3, then 4 across stages 1 to 3; a stage above 3 counts as
            // 3.
            return Math.Min(lights, (int)Math.Ceiling(lights * Math.Min(stage, 3) / 3.0));
        }

        /// <summary>
        /// Divides everything after the grace by the difficulty strength, clamped to
        /// <see cref="MinStrength"/>..<see cref="MaxStrength"/>.
        /// </summary>
        public static double Scaled(double seconds, double strength)
        {
            // The grace itself is never shortened, so every strength gets the same first 30 s.
            if (seconds <= GraceSeconds) return seconds;
            double s = Math.Max(MinStrength, Math.Min(MaxStrength, strength));
            // Example: at strength 2 the 240 s consequence comes at 30 + 210 / 2 = 135 s.
            return GraceSeconds + (seconds - GraceSeconds) / s;
        }

        /// <summary>The sequence for one door that has been found shut by the host.</summary>
        public static DoorTimes For(ulong openingSeed, double strength)
        {
            // The stream comes from the opening seed, so the same opening always draws the same
            // jitter.
            SeededRandom rng = new SeededRandom(StorySeed.Stream(openingSeed, "clock"));

            double notice = Scaled(NoticeSeconds, strength);
            double[] wanted = { FirstSignSeconds, SecondSignSeconds, LastWarningSeconds, ConsequenceSeconds };
            double[] times = new double[wanted.Length];
            double previous = notice;
            for (int i = 0; i < wanted.Length; i++)
            {
                // A draw of 0..8 less 4 gives whole seconds from -4 to +4.
                double jitter = rng.Next(9) - JitterSeconds; // -4..+4, in whole seconds
                // Each time is at least 10 s after the one before, which keeps the order even at
                // strength 3 where the raw times bunch up.
                times[i] = Math.Max(previous + MinGapSeconds, Scaled(wanted[i], strength) + jitter);
                previous = times[i];
            }

            return new DoorTimes(notice, times[0], times[1], times[2], times[3]);
        }
    }

    /// <summary>A door's countdown, measured in seconds since the host found it shut.</summary>
    public readonly struct DoorTimes
    {
        public DoorTimes(double notice, double firstSign, double secondSign, double lastWarning, double consequence)
        {
            Notice = notice;
            FirstSign = firstSign;
            SecondSign = secondSign;
            LastWarning = lastWarning;
            Consequence = consequence;
        }

        public double Notice { get; }
        public double FirstSign { get; }
        public double SecondSign { get; }
        public double LastWarning { get; }
        public double Consequence { get; }

        public double Warning(int stage)
        {
            switch (stage)
            {
                case 1: return FirstSign;
                case 2: return SecondSign;
                // Stage 3 and anything else out of range read as the last warning.
                default: return LastWarning;
            }
        }
    }
}
