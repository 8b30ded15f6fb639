using Overtime.Net;

namespace Overtime.Features.Content
{
    /// <summary>
    /// Whether every machine in the session can read the pack.
    /// </summary>
    internal static class ReviewRows
    {
        /// <summary>
        /// True when there is no session channel, or when no peer is held from the pack.
        /// </summary>
        internal static bool EveryMachineReads =>
            ChannelModule.Live == null || ChannelModule.Live.WhyPackPeopleAreHeld() == null;
    }
}
