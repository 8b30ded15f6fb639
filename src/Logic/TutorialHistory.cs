namespace Overtime.Logic
{
    /// <summary>
    /// What the host's save has been through, in the form another player's screen needs it: used where
    /// the game asks whether a tutorial is still owed.
    /// </summary>
    public readonly struct TutorialHistory
    {
        public TutorialHistory(int furthestStoryNight, bool endlessUnlocked, bool checkedId, bool checkedComputer)
        {
            FurthestStoryNight = furthestStoryNight;
            EndlessUnlocked = endlessUnlocked;
            CheckedId = checkedId;
            CheckedComputer = checkedComputer;
        }

        /// <summary>Furthest night the save has started.</summary>
        public int FurthestStoryNight { get; }

        public bool EndlessUnlocked { get; }

        public bool CheckedId { get; }
        public bool CheckedComputer { get; }

        /*
           Whether a save has finished the tutorial being asked about.
           Endless unlocked always has. The car tutorial is finished once the
           save is past night 4; the others once it reached night 2 or has
           checked both an ID and the computer.
        */
        public bool HasFinished(TutorialKind kind)
        {
            // An unlocked endless mode overrides every per-tutorial rule.
            if (EndlessUnlocked) return true;

            return kind switch
            {
                TutorialKind.Car => FurthestStoryNight > 4,
                _ => FurthestStoryNight >= 2 || (CheckedId && CheckedComputer),
            };
        }

        /// <summary>
        /// The field order here must match TryDecode exactly; there is no format byte to tell
        /// layouts apart.
        /// </summary>
        public byte[] Encode() =>
            new WireWriter().WriteInt32(FurthestStoryNight).WriteBool(EndlessUnlocked)
                .WriteBool(CheckedId).WriteBool(CheckedComputer).ToArray();

        public static bool TryDecode(byte[] payload, out TutorialHistory history)
        {
            history = default;
            if (payload == null) return false;

            var r = new WireReader(payload);
            if (!r.TryReadInt32(out int furthest) || !r.TryReadBool(out bool endless)
                || !r.TryReadBool(out bool checkedId) || !r.TryReadBool(out bool checkedComputer)) return false;

            // A negative night is no night at all
            if (furthest < 0) return false;

            history = new TutorialHistory(furthest, endless, checkedId, checkedComputer);
            return true;
        }
    }
}
