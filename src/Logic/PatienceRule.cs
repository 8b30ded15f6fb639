/*
 * Small rules about customer patience: which nights run it, when it has run out, how large it
 * starts, and whether a turned-away customer may return.
 */
namespace Overtime.Logic
{
    public static class PatienceRule
    {
        /// <summary>The game's own rule : the first night a patience counter runs at all.</summary>
        public const int FirstStoryNight = 13;

        public static bool HasPatience(int night, bool endless)
        {
            return endless || night >= FirstStoryNight;
        }

        public static bool RanOut(float curPatience)
        {
            // Only a value strictly below zero counts; exactly zero has not run out.
            return curPatience < 0f;
        }

        public static float MaxPatience(float overallRating, int players)
        {
            // Example: a rating of 2 with 3 players gives 120 + 90 - 24 = 186.
            return overallRating * 60f + 90f - players * 8;
        }

        public static bool TurnedAwayCanComeBack(int night, bool endless)
        {
            return !endless && HasPatience(night, endless: false) && night < FirstStoryNight;
        }

        public static bool TurnedAwayCanComeBack(int night, bool endless, StoryVarietyLevel level, int fromNight)
        {
            return !endless && (HasPatience(night, false) || StoryPatience.GivesBar(night, false, level, fromNight)) && night < FirstStoryNight;
        }
    }
}
