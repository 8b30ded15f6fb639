namespace Overtime.Logic
{
    /// <summary>Paces door corrections: one is due once the changes have settled for
    /// <see cref="SettleSeconds"/>, or <see cref="LongestHoldSeconds"/> after the first pending
    /// change, and never within <see cref="MinGapSeconds"/> of the last one sent.</summary>
    public sealed class DoorHealClock
    {
        public const double SettleSeconds = 1.5;
        public const double MinGapSeconds = 1.0;
        public const double LongestHoldSeconds = 4.0;

        /// <summary>
        /// NaN means no change is pending.
        /// </summary>
        private double _firstChange = double.NaN;
        private double _lastChange = double.NaN;
        /// <summary>
        /// Negative infinity lets the first change be sent without the minimum gap.
        /// </summary>
        private double _lastSent = double.NegativeInfinity;

        /// <summary>True while a change waits to be sent.</summary>
        public bool Pending => !double.IsNaN(_firstChange);

        public void Changed(double now)
        {
            if (double.IsNaN(_firstChange))
                _firstChange = now;
            _lastChange = now;
        }

        public bool Due(double now)
        {
            if (!Pending || now - _lastSent < MinGapSeconds)
                return false;
            // A steady stream of changes never settles, so the longest hold sends it anyway after
            // 4 s. For example, changes at 0, 1, 2 and 3 s are sent at 4 s.
            return now - _lastChange >= SettleSeconds || now - _firstChange >= LongestHoldSeconds;
        }

        public void Sent(double now)
        {
            // Clearing the pending marks means any change after this call starts a new hold
            // window.
            _lastSent = now;
            _firstChange = double.NaN;
            _lastChange = double.NaN;
        }

        public void Reset()
        {
            _firstChange = double.NaN;
            _lastChange = double.NaN;
            _lastSent = double.NegativeInfinity;
        }
    }
}
