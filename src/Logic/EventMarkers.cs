using System;

namespace Overtime.Logic
{
    /// <summary>
    /// Event marker values for the schedule atlas slots: one value per slot,
    /// counted up from the first free id.
    /// </summary>
    public static class EventMarkers
    {
        /// <summary>The highest value any event marker uses.</summary>
        public const int MaxEventValue = 120;

        /// <summary>
        /// First value a marker of the mod takes.
        /// </summary>
        public const int FirstFreeId = 33;

        public const int SpentValue = 2;

        /// <summary>
        /// This gives 88 values (33..120), though some slots inside that range may be named ids.
        /// </summary>
        public static int Capacity => MaxEventValue - FirstFreeId + 1;

        public static int For(int atlasSlot)
        {
            if (atlasSlot < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(atlasSlot), atlasSlot, "an atlas slot cannot be negative");
            }
            // The marker value is the slot offset from 33, so slot 4 maps to 37.
            int value = FirstFreeId + atlasSlot;
            if (value > MaxEventValue)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(atlasSlot), atlasSlot,
                    "there is no free event id left for that slot; the ceiling is " + MaxEventValue);
            }
            return value;
        }

        /// <summary>
        /// Event ids that are already named and that this mod's marker values
        /// must never take.
        /// </summary>
        public static readonly int[] NamedEventIds = { 0, 6, 7, 8, 11, 12, 13, 14, 15, 16, 17, 18, 19, 21, 22, 27, 28, 29, 30, 31, 32 };

        /// <summary>Whether a number is free for this mod's marker rings.</summary>
        public static bool IsFree(int eventId)
        {
            // Values outside 33..120 are never free, whatever the named list holds.
            if (eventId < FirstFreeId || eventId > MaxEventValue)
            {
                return false;
            }
            foreach (int named in NamedEventIds)
            {
                if (named == eventId)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The key a ring is marked with: the save slot, then the value,
        /// producing names like 6EventQueued33.
        /// </summary>
        public static string KeyFor(int saveSlot, int eventId)
        {
            // The save slot comes first with no separator, so save slot 6 with event 33 reads as
            // "6EventQueued33".
            return saveSlot + "EventQueued" + eventId;
        }
    }
}
