namespace Overtime.Logic
{
    /// <summary>The door opening a panel is presenting: which door, whether it is still open, its
    /// warning stage, the penalty its ladder belongs to, the lights-out countdown and whether the
    /// trail touched it.</summary>
    public sealed class DoorShown
    {
        public DoorShown(string door, bool open, int stage, DoorPenalty ladder, float lightsOutSeconds, bool trail)
        {
            // A null door becomes an empty name.
            Door = door ?? string.Empty;
            Open = open;
            Stage = stage;
            Ladder = ladder;
            // A countdown in seconds, passed through without checking.
            LightsOutSeconds = lightsOutSeconds;
            Trail = trail;
        }

        /// <summary>The door's own name.</summary>
        public string Door { get; }

        /// <summary>Whether the opening is still open.</summary>
        public bool Open { get; }

        /// <summary>The opening's warning stage.</summary>
        public int Stage { get; }

        /// <summary>The penalty the ladder belongs to; <see cref="DoorPenalty.None"/> while
        /// undealt.</summary>
        public DoorPenalty Ladder { get; }

        /// <summary>Seconds until lights out.</summary>
        public float LightsOutSeconds { get; }

        /// <summary>Whether the trail has touched this door.</summary>
        public bool Trail { get; }
    }
}
