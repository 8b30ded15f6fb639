namespace Overtime.Logic
{
    /// <summary>
    /// What counts as being at the keyboard for away detection: any key, the mouse moving, a
    /// stick beyond the deadzone, a trigger drawn, or any controller button.
    /// </summary>
    public static class AwayInput
    {
        public const float DeadZone = 0.2f;

        public static bool Touched(
            bool anyKey,
            float mouseMoved,
            float leftStick,
            float rightStick,
            float triggers,
            bool anyPadButton)
        {
            // The mouse counts at any movement above zero; sticks and triggers only past the
            // deadzone, and exactly 0.2 does not count.
            return anyKey
                || mouseMoved > 0f
                || anyPadButton
                || leftStick > DeadZone
                || rightStick > DeadZone
                || triggers > DeadZone;
        }
    }
}
