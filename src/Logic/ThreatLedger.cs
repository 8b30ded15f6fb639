using System;
using System.Globalization;

namespace Overtime.Logic
{
    /*
       The threats an Overtime night hands out, with a cap per night, one
       out at a time, quiet around the hunt and spacing between them.
    */
    public readonly struct ThreatMoment
    {
        public ThreatMoment(double now, int crew, bool huntRunning, double secondsToHunt, double huntEndedAt, bool metMonster)
        {
            Now = now;
            Crew = crew;
            HuntRunning = huntRunning;
            SecondsToHunt = secondsToHunt;
            HuntEndedAt = huntEndedAt;
            MetMonster = metMonster;
        }

        public double Now { get; }            // shift seconds

        public int Crew { get; }              // host's count

        // The hunt as it stands at this moment
        public bool HuntRunning { get; }
        public double SecondsToHunt { get; }  // shift seconds to the next hunt, negative when none
        public double HuntEndedAt { get; }    // when the last hunt ended, -1 when none has yet

        public bool MetMonster { get; }
    }

    /*
       The night's counts, with the rules that hold them apart.
    */
    public sealed class ThreatLedger
    {
        public const double QuietBeforeHuntSeconds = 60;   // one shift minute
        public const double QuietAfterHuntSeconds = 60;
        public const double SpacingSeconds = 180;          // three shift minutes
        public const double ChaosSpacingSeconds = 90;
        public const string ChaosHeld = "chaos keeps the real ones for the later waves";

        public int Night { get; private set; } = -1;
        private int _scene;

        public int Count { get; private set; }
        public int Turned { get; private set; }
        public int Intruders { get; private set; }
        public int Traps { get; private set; }
        public int Stalkers { get; private set; }

        /// <summary>Threats a night allows, by crew size, optionally under Chaos.</summary>
        public static int PerNight(int crew)
        {
            return PerNight(crew, false);
        }
        public static int PerNight(int crew, bool chaos)
        {
            if (!chaos)
            {
                // Under four crew the cap is 1, and from four up it is 2. Under Chaos it is 3 and
                // 5.
                return crew < 4 ? 1 : 2;
            }

            return crew < 4 ? 3 : 5;
        }

        // A save has met a monster once a hunt has run, and, outside
        // endless, something has been sent.
        public static bool Met(bool endless, int huntsDone, int sentCount)
        {
            // Endless counts as met after any hunt. Otherwise at least one threat must also have
            // gone out.
            return huntsDone > 0 && (endless || sentCount > 0);
        }

        public bool Out { get; private set; }

        // Chaos Mode: a higher cap and shorter spacing, and nothing goes out
        // until OpenChaosThreats.
        public bool Chaos { get; set; }

        /// <summary>Under Chaos, whether threats may go out yet.</summary>
        public bool ChaosThreatsOpen { get; private set; }

        public void OpenChaosThreats()
        {
            ChaosThreatsOpen = true;
        }

        // A new night or scene starts the counts from zero; arming the same
        // night and scene again keeps what has gone out
        public void StartNight(int night, int scene = 0)
        {
            // Calling again for the same night and scene keeps the counts. Chaos itself is not
            // reset here, but opening is.
            if (night == Night && scene == _scene) return;
            Night = night;
            _scene = scene;
            Count = 0;
            Turned = 0;
            Intruders = 0;
            Traps = 0;
            Stalkers = 0;
            Out = false;
            ChaosThreatsOpen = false;
            _lastAt = -1;
        }

        /*
           The reason this threat is not offered now, or null when it is
           fair. A cap reached says so before anything about timing.
        */
        public string WhyNot(ThreatMoment moment)
        {
            // The cap is checked first, so a capped night reports its cap even while a hunt runs.
            // "one" is spelled out only when the count is exactly 1.
            if (Count >= PerNight(moment.Crew, Chaos))
                return $"tonight has had its {(Count == 1 ? "one" : Count.ToString(CultureInfo.InvariantCulture))}";

            if (!moment.MetMonster) return "the save has not met a monster yet";
            if (Chaos && !ChaosThreatsOpen) return ChaosHeld;
            if (Out) return "something is already out";

            // -1 tells DoorFairness there is no quiet window to check, both during a hunt and
            // before any hunt has ended.
            double quiet = moment.HuntRunning || moment.HuntEndedAt < 0
                ? -1
                : moment.Now - moment.HuntEndedAt;

            bool cutSoon = moment.SecondsToHunt >= 0 && moment.SecondsToHunt < QuietBeforeHuntSeconds;
            string held = DoorFairness.WhyHeld(new DoorMoment(moment.HuntRunning, cutSoon, quiet, -1));
            if (held != null) return held;

            // Spacing runs from the moment the last threat went out, not from when it ended.
            if (_lastAt >= 0 && moment.Now - _lastAt < (Chaos ? ChaosSpacingSeconds : SpacingSeconds))
                return "the last one was too recent";

            return null;
        }

        /*
           Counts a threat that went out, under its source.
        */
        public void Took(ThreatSource source, double now)
        {
            if (source == ThreatSource.None)
                throw new ArgumentOutOfRangeException(nameof(source), source, "a threat has to come from somewhere");
            Count++;
            Out = true;
            _lastAt = now;
            switch (source)
            {
                case ThreatSource.TurnedSighting: Turned++; break;
                case ThreatSource.DoorIntruder: Intruders++; break;
                case ThreatSource.Stalker: Stalkers++; break;
                // TrunkBang and MoodRoll are both counted as traps.
                default: Traps++; break;
            }
        }

        public void Ended()
        {
            // Ending a threat only frees the one-at-a-time slot. The count and the spacing stay as
            // they are.
            Out = false;
        }

        // Negative: the first one of a night has no spacing to keep
        double _lastAt = -1;
    }
}
