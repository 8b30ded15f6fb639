namespace Overtime.Logic;

/// <summary>Sends raw frames for <see cref="ChannelCore"/>; each call says whether the frame was taken.</summary>
public interface IChannelTransport
{
    bool SendToPlayer(int playerId, byte[] frame);

    bool SendToServer(byte[] frame);

    /// <returns>How many players the frame was handed to.</returns>
    int Broadcast(byte[] frame);
}

/// <summary>A transport that can say why it cannot send yet; null while it is live.</summary>
public interface IChannelTransportState
{
    string? WhyNotLive { get; }
}
