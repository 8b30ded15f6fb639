/*
 * Builds the per-slot key for the wheel-spun preference; only a stored value of 1 counts as seen.
 */
namespace Overtime.Logic
{
    public static class WheelSpun
    {
        public const string KeySuffix = "OvertimeWheelSpun";

        public static string KeyFor(int saveSlot) => saveSlot + KeySuffix;

        public static bool Seen(int prefValue) => prefValue == 1;
    }
}
