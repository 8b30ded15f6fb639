/*
 * Picks the channel from the reliable probe, falling back to the piggyback, or to none, only once
 * that probe has failed.
 */
namespace Overtime.Logic;

public static class ChannelSelector
{
    public static ChannelKind Choose(ProbeResult reliable, bool piggybackAvailable)
    {
        if (reliable == ProbeResult.Passed)
        {
            return ChannelKind.Reliable;
        }

        if (reliable == ProbeResult.Failed)
        {
            return piggybackAvailable ? ChannelKind.RpcPiggyback : ChannelKind.None;
        }

        // An unsettled result, such as Unknown, stays on Reliable.
        return ChannelKind.Reliable;
    }
}
