namespace Overtime.Logic
{
    /// <summary>
    /// Watches a settings handshake out: a deadline measured from when it went out, so a lost
    /// reply can be resent. Pure and clock-injected so it is testable without Unity.
    /// </summary>
    public sealed class HandshakeWatch
    {
        /// <summary>
        /// Seconds after Sent before Overdue fires.
        /// </summary>
        private readonly double _deadlineSeconds;
        private double _sentAt;
        private bool _pending;

        public HandshakeWatch(double deadlineSeconds)
        {
            _deadlineSeconds = deadlineSeconds;
        }

        /// <summary>Starts (or restarts) the wait from this moment.</summary>
        public void Sent(double now)
        {
            _sentAt = now;
            _pending = true;
        }

        /// <summary>The reply arrived; stop watching.</summary>
        public void Answered()
        {
            _pending = false;
        }

        /// <summary>
        /// True at most once per handshake, when the deadline has passed with no reply.
        /// </summary>
        public bool Overdue(double now)
        {
            // Firing clears pending, so a lost reply reports once until Sent is called again.
            if (!_pending || now - _sentAt < _deadlineSeconds)
                return false;
            _pending = false;
            return true;
        }
    }
}
