namespace Overtime.Logic;

using System;

/// <summary>
/// What the host broadcasts about a spray it has counted.
/// </summary>
public readonly struct SprayDone
{
    /// <summary>The only layout this build sends or accepts.</summary>
    public const byte Version = 1;

    public SprayDone(SprayKind kind, uint id, Vec3 at, int sprayer, short line)
    {
        Kind = kind;
        Id = id;
        At = at;
        Sprayer = sprayer;
        Line = line;
    }

    public SprayKind Kind { get; }

    /// <summary>Which one, where there can be several.</summary>
    public uint Id { get; }

    /// <summary>Where the spray landed.</summary>
    public Vec3 At { get; }

    /// <summary>Whose tin it was, so the Crawler's voice can be addressed to them alone.</summary>
    public int Sprayer { get; }

    /// <summary>Which line is spoken (see SprayTalk), or negative for none.</summary>
    public short Line { get; }

    /// <summary>
    /// The line is sent as an unsigned 16-bit value and turned back to a short on decoding, so a
    /// negative line such as -1 survives the trip.
    /// </summary>
    public byte[] Encode() => new WireWriter()
        .WriteByte(Version)
        .WriteByte((byte)Kind)
        .WriteUInt32(Id)
        .WriteSingle(At.X).WriteSingle(At.Y).WriteSingle(At.Z)
        .WriteInt32(Sprayer)
        .WriteUInt16((ushort)Line)
        .ToArray();

    public static bool TryDecode(byte[] payload, out SprayDone done)
    {
        done = default;
        WireReader reader = new WireReader(payload ?? Array.Empty<byte>());
        // The same checks as the ask, plus the trailing line; extra bytes after it are refused.
        if (!reader.TryReadByte(out byte version) || version != Version
            || !reader.TryReadByte(out byte kind)
            || !reader.TryReadUInt32(out uint id)
            || !SprayPoint.TryRead(reader, out Vec3 at)
            || !reader.TryReadInt32(out int sprayer)
            || !reader.TryReadUInt16(out ushort line) || !reader.AtEnd
            || !SprayPoint.Known(kind))
        {
            return false;
        }

        done = new SprayDone((SprayKind)kind, id, at, sprayer, (short)line);
        return true;
    }
}

/// <summary>Validation shared by the two (both carry a place and a known kind).</summary>
internal static class SprayPoint
{
    /// <summary>
    /// Coordinates at or beyond 100,000 in size are refused, along with NaN and infinities.
    /// </summary>
    private const float Farthest = 100_000f;

    public static bool TryRead(WireReader reader, out Vec3 at)
    {
        at = default;
        if (!reader.TryReadSingle(out float x) || !reader.TryReadSingle(out float y)
            || !reader.TryReadSingle(out float z) || !Fine(x) || !Fine(y) || !Fine(z))
        {
            return false;
        }

        at = new Vec3(x, y, z);
        return true;
    }

    public static bool Known(byte kind)
        => kind > 0 && kind <= 10;

    private static bool Fine(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < Farthest;
}
