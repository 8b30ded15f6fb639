namespace Overtime.Logic;

using System;

/// <summary>
/// A player asking the host about a burst of the gun.
/// </summary>
public readonly struct SprayAsk
{
    /// <summary>The only layout this build sends or accepts.</summary>
    public const byte Version = 1;

    public SprayAsk(SprayKind kind, uint id, Vec3 at, int burst)
    {
        Kind = kind;
        Id = id;
        At = at;
        Burst = burst;
    }

    /// <summary>What was sprayed.</summary>
    public SprayKind Kind { get; }

    /// <summary>Which one, where there can be several.</summary>
    public uint Id { get; }

    /// <summary>Where the tin's jet landed.</summary>
    public Vec3 At { get; }

    /// <summary>Which press this belongs to (see <see cref="SprayHold.Burst"/>).</summary>
    public int Burst { get; }

    public byte[] Encode() => new WireWriter()
        .WriteByte(Version)
        .WriteByte((byte)Kind)
        .WriteUInt32(Id)
        .WriteSingle(At.X).WriteSingle(At.Y).WriteSingle(At.Z)
        .WriteInt32(Burst)
        .ToArray();

    public static bool TryDecode(byte[] payload, out SprayAsk ask)
    {
        ask = default;
        WireReader reader = new WireReader(payload ?? Array.Empty<byte>());
        // Any version but 1, a short or overlong payload, an unfit point or an unknown kind is
        // refused, and ask stays default.
        if (!reader.TryReadByte(out byte version) || version != Version
            || !reader.TryReadByte(out byte kind)
            || !reader.TryReadUInt32(out uint id)
            || !SprayPoint.TryRead(reader, out Vec3 at)
            || !reader.TryReadInt32(out int burst) || !reader.AtEnd
            || !SprayPoint.Known(kind))
        {
            return false;
        }

        ask = new SprayAsk((SprayKind)kind, id, at, burst);
        return true;
    }
}
