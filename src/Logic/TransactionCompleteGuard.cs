namespace Overtime.Logic
{
    /// <summary>
    /// Guards a client's transaction-complete transition when there is
    /// nothing on its side to complete.
    /// </summary>
    public static class TransactionCompleteGuard
    {
        /// <summary>
        /// Skip the local transition when a non-host has nothing to complete:
        /// no customer script, no conversation list, or no emotion bubble
        /// mouth. The host never skips.
        /// </summary>
        public static bool ShouldSkip(bool isHost, bool hasCustomer, bool hasConversation, bool hasMouth)
            => !isHost && (!hasCustomer || !hasConversation || !hasMouth);
    }
}
