/*
 * Carries the host's word about the chaser as an immutable message. The constructor fixes every
 * field, Encode writes them as bytes in a fixed order, and TryDecode reads them back in that same
 * order. A short, mismatched or out-of-range payload makes TryDecode return false with a null
 * message.
 */
namespace Overtime.Logic;


/// <summary>The whole of what the chaser is ever sent: the host saying where it is, which body, and what it is doing.</summary>
public sealed class StalkerMessage
{
    public const byte Format = 1;

    public StalkerMessage(StalkerPhase phase, StalkerBody body, uint networkId, int witness, float x, float y, float z, string from)
    {
        Phase = phase;
        Body = body;
        NetworkId = networkId;
        Witness = witness;
        X = x;
        Y = y;
        Z = z;
        // From is never null after construction, so Encode always has a string to write.
        From = from ?? string.Empty;
    }

    public StalkerPhase Phase { get; }
    public StalkerBody Body { get; }

    /// <summary>Which body this is.</summary>
    public uint NetworkId { get; }

    /// <summary>Which player it is chasing.</summary>
    public int Witness { get; }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public string From { get; }

    /// <summary>
    /// The field order must match TryDecode. NetworkId is sent as a signed 32-bit value and cast
    /// back to uint when read, so 4294967295 travels as -1.
    /// </summary>
    public byte[] Encode() => new WireWriter()
        .WriteByte(Format)
        .WriteByte((byte)Phase)
        .WriteByte((byte)Body)
        .WriteInt32((int)NetworkId)
        .WriteInt32(Witness)
        .WriteSingle(X).WriteSingle(Y).WriteSingle(Z)
        .WriteString(From)
        .ToArray();

    public static bool TryDecode(byte[] payload, out StalkerMessage message)
    {
        message = null;
        if (payload is null)
            return false;

        var reader = new WireReader(payload);
        // Phase must be 1 to 4 and body exactly 1. Any other byte, including 0, fails the decode.
        if (!reader.TryReadByte(out byte format) || format != Format
            || !reader.TryReadByte(out byte phase) || phase == 0 || phase > 4
            || !reader.TryReadByte(out byte body) || body == 0 || body > 1
            || !reader.TryReadInt32(out int networkId)
            || !reader.TryReadInt32(out int witness)
            || !reader.TryReadSingle(out float x)
            || !reader.TryReadSingle(out float y)
            || !reader.TryReadSingle(out float z)
            || !reader.TryReadString(out string from))
        {
            return false;
        }

        message = new StalkerMessage(
            (StalkerPhase)phase,
            (StalkerBody)body,
            (uint)networkId,
            witness,
            x, y, z,
            from);
        return true;
    }
}
