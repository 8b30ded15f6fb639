namespace Overtime.Logic
{
    /// <summary>
    /// Works out the reason to show when a guest's session ends: a failure to join that comes
    /// from the original host having left is shown as a disconnect.
    ///
    /// Pure: the Unity layer supplies what it observed.
    /// </summary>
    public static class HostLeftMessage
    {
        /// <summary>
        /// A value in the reason codes the Unity layer reports.
        /// </summary>
        public const int FailedToJoin = 1;

        public const int Disconnected = 2;

        /// <summary>
        /// The reason reported, turned into Disconnected when it was FailedToJoin and the original
        /// host is gone.
        /// </summary>
        public static int Shown(int errorType, bool originalHostGone)
        {
            // Any other reason, or a host still present, is shown as reported.
            if (!originalHostGone || errorType != FailedToJoin)
            {
                return errorType;
            }
            return Disconnected;
        }
    }
}
