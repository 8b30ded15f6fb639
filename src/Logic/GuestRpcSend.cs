namespace Overtime.Logic
{
    /// <summary>
    /// Whether a guest should skip sending an RPC.
    /// </summary>
    public static class GuestRpcSend
    {
        /// <summary>
        /// A guest cannot send a non-state-sync RPC on an object it has no authority over.
        /// A call with no network object is not skipped.
        /// </summary>
        public static bool ShouldSkip(bool invokeRpc, bool hasObject, bool hasStateAuthority)
        {
            // Only a state-sync RPC on an object without authority is skipped; with no object
            // nothing is skipped.
            return !invokeRpc && hasObject && !hasStateAuthority;
        }
    }
}
