namespace Overtime.Logic
{
    /*
       Whether the host still owes the tutorial gate before starting a
       night, counted from the players present and the answers in.
    */
    public static class TutorialGate
    {
        /// <summary>Ticks each player's answer counts for.</summary>
        public const int TicksPerPlayer = 3;

        /// <summary>
        /// How many ticks the host owes the gate: 0 with no players or no valid count, the count itself
        /// once someone has joined, 1 once every player's ticks are in, and 0 otherwise.
        /// </summary>
        public static int TicksOwed(int players, int counted, bool joined)
        {
            // A negative count or no players at all never holds the host.
            if (players <= 0 || counted < 0) return 0;
            // Once someone has joined, the raw count is returned as it is, with no cap against
            // players.
            if (joined) return counted;

            // For example, 2 players need 6 ticks before the gate reports 1.
            if (counted >= players * TicksPerPlayer) return 1;

            return 0;
        }
    }
}
