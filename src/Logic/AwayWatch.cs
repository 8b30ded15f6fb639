using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// Tracks whether each player has stood still long enough to count as away.
    ///
    /// "Still" is a POSITION, not a timer: poses are sampled and compared against a small
    /// movement and look tolerance.
    /// </summary>
    public sealed class AwayWatch
    {
        public const double DefaultAwaySeconds = 180d;
        public const float MoveMetres = 0.05f;
        public const float LookDegrees = 1f;
        public const double LongestStep = 5d;

        private readonly double _awaySeconds;
        private readonly Dictionary<int, Pose> _players = new Dictionary<int, Pose>();

        public AwayWatch(double awaySeconds = DefaultAwaySeconds)
        {
            _awaySeconds = awaySeconds;
        }

        /// <summary>
        /// The next pose sample. Returns true once, on the sample that tips a player into away;
        /// a sample that moved or looked brings the player back.
        /// </summary>
        public bool Sample(int playerId, double now, bool inShift, float x, float y, float z, float yaw, float pitch)
        {
            // A player's first sample only records the pose and never counts time.
            if (!_players.TryGetValue(playerId, out var pose))
            {
                _players[playerId] = new Pose { X = x, Y = y, Z = z, Yaw = yaw, Pitch = pitch, At = now };
                return false;
            }

            var elapsed = now - pose.At;
            var moved = Math.Abs(x - pose.X) > MoveMetres
                || Math.Abs(y - pose.Y) > MoveMetres
                || Math.Abs(z - pose.Z) > MoveMetres
                || AngleApart(yaw, pose.Yaw) > LookDegrees
                || AngleApart(pitch, pose.Pitch) > LookDegrees;

            // The stored pose moves with every sample, so slow drift under the tolerance per
            // sample is never caught.
            pose.X = x;
            pose.Y = y;
            pose.Z = z;
            pose.Yaw = yaw;
            pose.Pitch = pitch;
            pose.At = now;

            if (moved)
            {
                return Back(pose);
            }

            // Time only counts while the shift does the counting, and no long gap between
            // samples counts at all.
            if (inShift && elapsed > 0 && elapsed <= LongestStep)
            {
                pose.Still += elapsed;
            }

            // Away flips only once; later still samples return false until the player comes back.
            if (!pose.Away && pose.Still >= _awaySeconds)
            {
                pose.Away = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Real controller input. Returns true only on the tick the player came back.
        /// </summary>
        public bool Touch(int playerId, double now)
        {
            // An unseen player cannot come back, so input before the first pose sample is ignored.
            if (!_players.TryGetValue(playerId, out var pose))
            {
                return false;
            }

            return Back(pose);
        }

        /// <summary>A player who left the session.</summary>
        public void Forget(int playerId)
        {
            _players.Remove(playerId);
        }

        public bool IsAway(int playerId)
        {
            return _players.TryGetValue(playerId, out var pose) && pose.Away;
        }

        public void Reset()
        {
            _players.Clear();
        }

        private static bool Back(Pose pose)
        {
            // Any movement or touch resets stillness, away or not, and reports true only if the
            // player was away.
            var wasAway = pose.Away;
            pose.Still = 0;
            pose.Away = false;
            return wasAway;
        }

        private static float AngleApart(float a, float b)
        {
            // Shortest distance around the circle, e.g. 359 and 1 are 2 degrees apart, not 358.
            var diff = Math.Abs(a - b) % 360f;
            return diff > 180f ? 360f - diff : diff;
        }

        private sealed class Pose
        {
            public float X;
            public float Y;
            public float Z;
            public float Yaw;
            public float Pitch;
            public double At;
            public double Still;
            public bool Away;
        }
    }
}
