namespace Overtime.Logic;

/// <summary>
/// Decodes a received frame and hands its payload to the handler of its id. Bad frames, ids a
/// guest may not send (on the host), ids that only travel to the host (on a guest) and ids with
/// no handler are dropped with a warning.
/// </summary>
public sealed class MessageRouter
{
    private readonly bool isHost;
    private readonly Action<string> warn;
    private readonly Dictionary<WireMessageId, Action<int, byte[]>> handlers = new();

    public MessageRouter(bool isHost, Action<string> warn)
    {
        this.isHost = isHost;
        this.warn = warn ?? (_ => { });
    }

    public void Handle(WireMessageId id, Action<int, byte[]> handler)
    {
        handlers[id] = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public void Dispatch(int sender, byte[] frame, int offset, int count)
    {
        if (!Wire.TryDecode(frame, offset, count, out var message, out var error))
        {
            // Frames of another mod on the same transport are not ours to complain about.
            if (error != WireDecodeError.Foreign)
            {
                warn($"dropped a frame from player {sender}: {error}");
            }
            return;
        }

        if (isHost && !WireMessages.MayOriginateFromGuest(message.Id))
        {
            warn($"dropped {message.Id} from player {sender}: only the host sends it");
            return;
        }

        if (!isHost && WireMessages.MayOriginateFromGuest(message.Id) && !WireMessages.TravelsBothWays(message.Id))
        {
            warn($"dropped {message.Id} from player {sender}: only the host receives it");
            return;
        }

        if (!handlers.TryGetValue(message.Id, out var handler))
        {
            warn($"dropped {message.Id} from player {sender}: nothing handles it");
            return;
        }

        try
        {
            handler(sender, message.Payload);
        }
        catch (Exception e)
        {
            warn($"the {message.Id} handler failed on player {sender}'s frame: {e.Message}");
        }
    }
}
