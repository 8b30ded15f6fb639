using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>What one sample of the game the watcher reads. A snapshot, not a handle into the game:
    /// everything the watcher can see has to be here.</summary>
    public sealed class StuckSample
    {
        public bool InStore { get; init; } = true;
        public bool Alive { get; init; } = true;
        public bool HeldByGame { get; init; }
        public bool Cutscene { get; init; }
        public bool TypingOpen { get; init; }
        public bool Talking { get; init; }
        public bool Paused { get; init; }
        public bool CheatMenu { get; init; }
        public bool LookingAtComputer { get; init; }
        public bool ComputerOpen { get; init; }
        public bool LookingAtShelf { get; init; }
        public bool ShelfOpen { get; init; }
        public bool CardHold { get; init; }
        public bool CardOpen { get; init; }
        public bool Customising { get; init; }
        public bool CustomiseShowing { get; init; }
        public bool OtherScreen { get; init; }
        public bool ComputerMapWrong { get; init; }
        public bool Gamepad { get; init; }
        public bool CursorLocked { get; init; }
        public bool OtherCameraOn { get; init; }
        public bool PlayerCameraOn { get; init; } = true;
        public bool OnWalkingMap { get; init; } = true;
        public bool InputActive { get; init; } = true;
        public bool LockMove { get; init; }
        public bool LockCam { get; init; }
    }

    /// <summary>
    /// Reports when the game sits in a state nobody meant to reach and stops doing anything: a view left
    /// on the computer or the shelf with its screen shut, a card held with no panel, a customise menu not
    /// showing, the computer's controls wrong, the player's camera off, or a body frozen in place.
    ///
    /// A sample every half second, and only a state that holds long enough is reported, at most once per
    /// cooldown for each kind.
    /// </summary>
    public sealed class StuckWatch
    {
        public const double SampleSeconds = 0.5;
        public const double CooldownSeconds = 20;

        /// <summary>How long each fault has to hold before it is reported.</summary>
        public static double WaitFor(StuckKind kind) => kind switch
        {
            StuckKind.ComputerControls => 2,
            StuckKind.FrozenBody => 10,
            StuckKind.None => double.PositiveInfinity,
            _ => 3
        };

        /// <summary>What the sample shows is wrong, if anything. A screen the game is holding open, a
        /// cutscene, typing, talking or a pause is never a fault.</summary>
        public static StuckKind Classify(StuckSample s)
        {
            // Any of these states means the game or the player is holding the view on purpose, so
            // nothing is judged.
            if (!s.InStore || !s.Alive || s.HeldByGame || s.Cutscene
                || s.TypingOpen || s.Talking || s.Paused || s.CheatMenu) return StuckKind.None;
            if (s.LookingAtComputer && !s.ComputerOpen) return StuckKind.ComputerView;
            if (s.LookingAtShelf && !s.ShelfOpen) return StuckKind.ShelfView;
            // A card hold only counts when neither the computer view nor the shelf view explains
            // it.
            if (s.CardHold && !s.CardOpen && !s.LookingAtComputer && !s.LookingAtShelf) return StuckKind.CardHold;
            if (s.Customising && !s.CustomiseShowing) return StuckKind.CustomiseMenu;
            if (s.LookingAtComputer)
            {
                // A locked cursor with a gamepad is normal at the computer, so only mouse players
                // count as stuck here.
                return s.ComputerMapWrong || (s.CursorLocked && !s.Gamepad)
                    ? StuckKind.ComputerControls
                    : StuckKind.None;
            }

            // Any screen or camera that legitimately owns the view rules out both of the body
            // faults below.
            if (s.LookingAtShelf || s.CardOpen || s.Customising || s.OtherScreen || s.OtherCameraOn)
                return StuckKind.None;
            if (!s.PlayerCameraOn) return StuckKind.BlindBody;
            // Frozen only counts when both move and look are locked, while the map, input and a
            // free cursor say the player should be able to walk.
            return s.LockMove && s.LockCam
                   && !s.CursorLocked && s.OnWalkingMap && s.InputActive
                ? StuckKind.FrozenBody
                : StuckKind.None;
        }

        readonly Dictionary<StuckKind, double> _fired = new Dictionary<StuckKind, double>();

        double _nextSample = double.NegativeInfinity;

        StuckKind _seen;

        double _since;

        // Nothing is reported until the body has been seen walking around on its own.
        bool _armed;

        public bool SampleDue(double now)
        {
            // A clock that went backwards pulls the next sample back to the present.
            if (now < _nextSample - SampleSeconds) _nextSample = now;
            if (now < _nextSample) return false;
            _nextSample = now + SampleSeconds;
            return true;
        }

        /// <summary>One sample's verdict: the fault, but only once it has held this long and only if it
        /// has not been told recently. None otherwise.</summary>
        public StuckKind Observe(double now, StuckSample sample)
        {
            // Leaving the store disarms the watch
            if (sample != null && !sample.InStore) _armed = false;
            // and a body standing free arms it
            else if (sample != null && StandsFree(sample))
            {
                _armed = true;
            }

            var observed = sample == null || !_armed ? StuckKind.None : Classify(sample);
            // A new kind starts its hold timer and is never reported on the same sample, so every
            // report needs at least two samples of the same kind.
            if (observed != _seen)
            {
                _seen = observed;
                _since = now;
                return StuckKind.None;
            }

            if (observed == StuckKind.None || now - _since < WaitFor(observed)) return StuckKind.None;
            // The cooldown is per kind, so a different fault can still be reported inside another
            // kind's 20 s.
            if (_fired.TryGetValue(observed, out var last) && now - last < CooldownSeconds) return StuckKind.None;

            _fired[observed] = now;
            // Clearing _seen means the next sample restarts the hold, so a fault that persists is
            // reported again only after both the hold and the cooldown.
            _seen = StuckKind.None;
            return observed;
        }

        public void Reset()
        {
            // _nextSample is kept, so the sampling cadence carries on across a reset.
            _seen = StuckKind.None;
            _armed = false;
            _fired.Clear();
        }

        // A live body that is not in a cutscene, has its own camera on and can move and look
        static bool StandsFree(StuckSample s) =>
            s.Alive && !s.Cutscene && s.PlayerCameraOn && !s.LockMove && !s.LockCam;
    }
}
