namespace Overtime.Logic
{
    /// <summary>The reaching claim of a window cat. If the nearest player comes within
    /// <see cref="WalkThroughMetres"/>, the claim is granted at once. If the player stays within
    /// <see cref="SeenMetres"/> for <see cref="SeenSeconds"/>, it is granted too. If the opener stays
    /// clear for <see cref="ShutAfterSeconds"/> while the doorway is also clear, the claim shuts for
    /// good.</summary>
    public sealed class DoorClaim
    {
        /// <summary>Stood this near, the claim is granted on the spot.</summary>
        public const float WalkThroughMetres = 3f;

        /// <summary>The range the claim is built up in.</summary>
        public const float SeenMetres = 6f;

        /// <summary>
        /// Time, in seconds, the nearest player must stay within SeenMetres for the claim to be
        /// granted.
        /// </summary>
        public const double SeenSeconds = 3.0;

        /// <summary>How long the opener must stay clear before the claim shuts.</summary>
        public const double ShutAfterSeconds = 8.0;

        /// <summary>The doorstep radius.</summary>
        public const float DoorwayMetres = 2f;

        /// <summary>
        /// Seconds the nearest player has stayed within SeenMetres without a break; it goes back to
        /// zero once they step out.
        /// </summary>
        private double _near;
        /// <summary>
        /// Seconds the opener has stayed clear without a break.
        /// </summary>
        private double _clear;

        /// <summary>True once the claim is held.</summary>
        public bool Claimed { get; private set; }

        /// <summary>True once the claim shut without being held - done.</summary>
        public bool Shut { get; private set; }

        /// <summary><paramref name="nearestMetres"/> is the closest player's distance;
        /// <paramref name="openerClear"/> and <paramref name="doorwayClear"/> feed the shut test.
        /// Allocation-free.</summary>
        public ClaimStep Advance(double seconds, float nearestMetres, bool openerClear, bool doorwayClear)
        {
            // Both end states are final, so each call after one of them returns Nothing and does
            // not touch the timers.
            if (Claimed || Shut)
                return ClaimStep.Nothing;

            // Seconds spent within range only count if they are unbroken. For example, 2.5 s near,
            // one frame away, then 1 s near gives 1 s, not 3.5 s.
            _near = nearestMetres <= SeenMetres ? _near + seconds : 0.0;
            // The small tolerance lets float sums of frame times reach the 3 s mark. Without it,
            // 30 steps of 0.1 s, which add to 2.9999999999999996, would fall just short.
            if (nearestMetres <= WalkThroughMetres || _near >= SeenSeconds - 0.000000001)
            {
                Claimed = true;
                return ClaimStep.Claimed;
            }

            // The shut clock only starts counting after the grant test has failed, so a grant
            // always wins over a shut on the same call.
            _clear = openerClear ? _clear + seconds : 0.0;
            // A clear opener is not enough: the doorway must also be clear on the call where the
            // claim shuts. If someone stands there, the claim stays open while the clock keeps its
            // count.
            if (_clear >= ShutAfterSeconds - 0.000000001 && doorwayClear)
            {
                Shut = true;
                return ClaimStep.Shut;
            }

            return ClaimStep.Nothing;
        }
    }
}
