using System.Text;

namespace Overtime.Logic;

/// One decoded frame: which registered id arrived, the version it was stamped
/// with, and its payload bytes. Payload is never null; TryDecode copies it out of
/// the receive buffer, so whoever reads the message afterwards sees bytes that
/// still mean something after that buffer is reused.
public readonly struct WireMessage
{
    public WireMessage(byte version, WireMessageId id, byte[] payload)
    {
        Version = version;
        Id = id;
        // Keeps the promise that Payload is never null.
        Payload = payload ?? Array.Empty<byte>();
    }

    public byte Version { get; }
    public WireMessageId Id { get; }
    public byte[] Payload { get; }
}

/// Outcome of decoding one received buffer. Foreign means the two magic bytes were
/// not ours, so the caller should pass the buffer along to whatever else reads that
/// transport.
public enum WireDecodeError
{
    None,
    Foreign,
    TooShort,
    UnsupportedVersion,
    UnknownMessageId,
    LengthMismatch
}

/// Header: [0]='O' [1]='V' [2]=version [3]=messageId [4..5]=payloadLength (u16 LE).
public static class Wire
{
    /// The version this code writes and accepts; a frame of any other version is
    /// refused
    public const byte CurrentVersion = 2;

    public const int HeaderSize = 6;
    const byte Magic0 = (byte)'O';
    const byte Magic1 = (byte)'V';
    
    public const int MaxPayloadLength = ushort.MaxValue;

    public static byte[] Encode(WireMessageId id, byte[] payload)
    {
        payload ??= Array.Empty<byte>();

        // The header holds the length in two bytes, so 65535 is the largest payload a frame can
        // declare.
        if (payload.Length > MaxPayloadLength)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), $"payload exceeds {MaxPayloadLength} bytes");
        }

        byte[] frame = new byte[HeaderSize + payload.Length];
        frame[0] = Magic0;
        frame[1] = Magic1;
        frame[2] = CurrentVersion;
        frame[3] = (byte)id;
        // Little-endian: a 300-byte payload writes 0x2C then 0x01.
        frame[4] = (byte)(payload.Length & 0xFF);
        frame[5] = (byte)((payload.Length >> 8) & 0xFF);

        Buffer.BlockCopy(payload, 0, frame, HeaderSize, payload.Length);
        return frame;
    }

    public static bool IsOurs(byte[] frame, int offset, int count)
    {
        return frame != null
               && offset >= 0
               && count >= 2
               && offset + count <= frame.Length
               && frame[offset] == Magic0
               && frame[offset + 1] == Magic1;
    }

    public static bool TryDecode(byte[] frame, int offset, int count, out WireMessage message, out WireDecodeError error)
    {
        message = default;

        if (frame == null || offset < 0 || count < 0 || offset + count > frame.Length)
        {
            error = WireDecodeError.TooShort;
            return false;
        }

        if (count < 2 || !IsOurs(frame, offset, count))
        {
            // One or two bytes that are not our magic count as foreign; fewer than two cannot be
            // judged and count as too short.
            error = count >= 2 ? WireDecodeError.Foreign : WireDecodeError.TooShort;
            return false;
        }

        if (count < HeaderSize)
        {
            error = WireDecodeError.TooShort;
            return false;
        }

        byte version = frame[offset + 2];
        if (version != CurrentVersion)
        {
            error = WireDecodeError.UnsupportedVersion;
            return false;
        }

        byte id = frame[offset + 3];
        if (!IsKnownMessageId(id))
        {
            error = WireDecodeError.UnknownMessageId;
            return false;
        }

        int declared = frame[offset + 4] | (frame[offset + 5] << 8);
        // The declared length must match the bytes given exactly, so a trailing byte or a
        // truncated payload is refused.
        if (count - HeaderSize != declared)
        {
            error = WireDecodeError.LengthMismatch;
            return false;
        }

        // Copied out so the message stays valid after the receive buffer is reused.
        byte[] payload = new byte[declared];
        Buffer.BlockCopy(frame, offset + HeaderSize, payload, 0, declared);

        message = new WireMessage(version, (WireMessageId)id, payload);
        error = WireDecodeError.None;
        return true;
    }

    public static bool TryDecode(byte[] frame, out WireMessage message, out WireDecodeError error)
    {
        return TryDecode(frame, 0, frame != null ? frame.Length : 0, out message, out error);
    }

    /// Whether a raw id byte names a declared message, so that an id from a newer
    /// protocol is refused up front rather than cast to a message nothing handles
    public static bool IsKnownMessageId(byte id)
    {
        // Id 0 is never accepted, even if WireMessageId declares it.
        return id != 0 && Enum.IsDefined(typeof(WireMessageId), id);
    }
}

/// Who sends a message, and whether it comes back the other way.
public static class WireMessages
{
    /// Ids a guest may send. A frame arriving from a guest with any other id is
    /// dropped at the boundary.
    public static bool MayOriginateFromGuest(WireMessageId id)
    {
        return id == WireMessageId.Hello
               || id == WireMessageId.ResyncRequest
               || id == WireMessageId.Say
               || id == WireMessageId.PingRequest
               || id == WireMessageId.TutorialHistory
               || id == WireMessageId.Roadside
               || id == WireMessageId.RevealAsk
               || id == WireMessageId.StillHere
               || id == WireMessageId.IdCheckTicks
               || id == WireMessageId.SprayAsk;
    }

    /// The ids that travel both ways, from guest to host and from host to guest
    public static bool TravelsBothWays(WireMessageId id)
    {
        return id == WireMessageId.Hello || id == WireMessageId.Roadside;
    }
}

public sealed class WireReader
{
    readonly byte[] _bytes;
    int _position;

    public WireReader(byte[] bytes)
    {
        _bytes = bytes ?? Array.Empty<byte>();
    }

    public int Remaining => _bytes.Length - _position;

    public bool AtEnd => Remaining == 0;

    public bool TryReadByte(out byte value)
    {
        value = 0;
        if (Remaining < 1)
        {
            return false;
        }

        value = _bytes[_position++];
        return true;
    }

    public bool TryReadBool(out bool value)
    {
        value = false;
        if (!TryReadByte(out byte b))
        {
            return false;
        }

        value = b != 0;
        return true;
    }

    public bool TryReadUInt16(out ushort value)
    {
        value = 0;
        if (Remaining < 2)
        {
            return false;
        }

        // Little-endian, matching WireWriter.WriteUInt16.
        value = (ushort)(_bytes[_position] | (_bytes[_position + 1] << 8));
        _position += 2;
        return true;
    }

    public bool TryReadUInt32(out uint value)
    {
        value = 0;
        if (Remaining < 4)
        {
            return false;
        }

        value = (uint)(_bytes[_position]
                       | (_bytes[_position + 1] << 8)
                       | (_bytes[_position + 2] << 16)
                       | (_bytes[_position + 3] << 24));
        _position += 4;
        return true;
    }

    public bool TryReadInt32(out int value)
    {
        bool ok = TryReadUInt32(out uint raw);
        value = (int)raw;
        return ok;
    }

    public bool TryReadSingle(out float value)
    {
        bool ok = TryReadUInt32(out uint raw);
        value = BitConverter.Int32BitsToSingle((int)raw);
        return ok;
    }

    public bool TryReadString(out string value)
    {
        // A failed read can still move the position: after the length is read, a short body
        // returns false with the two length bytes consumed.
        value = null;
        if (!TryReadUInt16(out ushort length))
        {
            return false;
        }

        if (Remaining < length)
        {
            return false;
        }

        value = Encoding.UTF8.GetString(_bytes, _position, length);
        _position += length;
        return true;
    }
}

public sealed class WireWriter
{
    readonly List<byte> _bytes = new();

    public int Length => _bytes.Count;

    public WireWriter WriteByte(byte value)
    {
        _bytes.Add(value);
        return this;
    }

    public WireWriter WriteBool(bool value)
    {
        _bytes.Add(value ? (byte)1 : (byte)0);
        return this;
    }

    public WireWriter WriteUInt16(ushort value)
    {
        _bytes.Add((byte)(value & 0xFF));
        _bytes.Add((byte)((value >> 8) & 0xFF));
        return this;
    }

    public WireWriter WriteInt32(int value)
    {
        return WriteUInt32(unchecked((uint)value));
    }

    public WireWriter WriteUInt32(uint value)
    {
        _bytes.Add((byte)(value & 0xFF));
        _bytes.Add((byte)((value >> 8) & 0xFF));
        _bytes.Add((byte)((value >> 16) & 0xFF));
        _bytes.Add((byte)((value >> 24) & 0xFF));
        return this;
    }

    public WireWriter WriteSingle(float value)
    {
        return WriteUInt32(unchecked((uint)BitConverter.SingleToInt32Bits(value)));
    }

    public WireWriter WriteString(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (bytes.Length > ushort.MaxValue)
        {
            // The length prefix is two bytes, so a longer encoding could not be framed.
            throw new ArgumentOutOfRangeException(nameof(value), "string exceeds 65535 UTF-8 bytes");
        }

        WriteUInt16((ushort)bytes.Length);
        _bytes.AddRange(bytes);
        return this;
    }

    public byte[] ToArray()
    {
        return _bytes.ToArray();
    }
}
