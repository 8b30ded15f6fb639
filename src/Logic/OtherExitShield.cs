namespace Overtime.Logic
{
    public static class OtherExitShield
    {
        /// <summary>The conversation is with a customer, and it is not the one this player started.</summary>
        public static bool ShouldShield(bool customerDialogue, bool localPlayersDialogue, bool localHeld)
        {
            // Shielding applies only while the local player is held and the customer conversation
            // is someone else's.
            return customerDialogue && !localPlayersDialogue && localHeld;
        }

        public static bool IsLocalConversation(bool recordedOnPlayer, bool heldLookingAtSpeaker)
        {
            return recordedOnPlayer || heldLookingAtSpeaker;
        }

        public static bool ShouldCancelPause(bool canPauseBefore, bool pauseQueuedBefore, bool pauseQueuedNow, bool queuedByThisExit)
        {
            // Cancel only a pause that appeared during this exit from a state where none could or
            // was queued, and that this exit did not queue itself.
            return !canPauseBefore && !pauseQueuedBefore && pauseQueuedNow && !queuedByThisExit;
        }
    }
}
