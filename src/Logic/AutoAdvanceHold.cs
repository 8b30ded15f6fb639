namespace Overtime.Logic
{
    /// <summary>
    /// Whether the shift's day-over timer is held instead of advancing the day when it lapses.
    /// The game's own menus (a shelf, the computer, the pause menu) hold it, as do a blocked
    /// cursor lock, the customizables menu and poster placement.
    /// </summary>
    public static class AutoAdvanceHold
    {
        /// <summary>The three whole-game menus that always hold out.</summary>
        public static bool GameHolds(bool lookingAtShelf, bool lookingAtComputer, bool paused)
        {
            return lookingAtShelf || lookingAtComputer || paused;
        }

        /// <summary>Whether the timer snap-back is suppressed this poll.</summary>
        public static bool ShouldHold(
            bool dontAllowLockCursor,
            bool lookingAtShelf,
            bool lookingAtComputer,
            bool paused,
            bool customizablesMenuOpen,
            bool placingPoster)
        {
            // Any single flag holds the timer.
            return dontAllowLockCursor || GameHolds(lookingAtShelf, lookingAtComputer, paused) || customizablesMenuOpen || placingPoster;
        }

        /// <summary>
        /// True when the timer is held by something other than the game's own menus.
        /// </summary>
        public static bool StepIn(
            bool dontAllowLockCursor,
            bool lookingAtShelf,
            bool lookingAtComputer,
            bool paused,
            bool customizablesMenuOpen,
            bool placingPoster)
        {
            // Equivalent to holding by cursor lock, customizables menu or poster placement with
            // none of the three game menus open.
            return ShouldHold(dontAllowLockCursor, lookingAtShelf, lookingAtComputer, paused, customizablesMenuOpen, placingPoster)
                && !GameHolds(lookingAtShelf, lookingAtComputer, paused);
        }
    }
}
