/*
 * Carries a point in space and a colour index between crew machines. Encode writes three floats
 * and then one byte, and TryDecode reads them back in that same order. It refuses a payload that
 * runs short or holds a coordinate that is not finite.
 */
using Vector3 = System.Numerics.Vector3;

namespace Overtime.Logic;

/// <summary>
/// Where a crew member is looking, sent so the rest of the crew can see it.
/// </summary>
public readonly struct PingPoint
{
    public PingPoint(float x, float y, float z, byte colourIndex)
    {
        X = x;
        Y = y;
        Z = z;
        ColourIndex = colourIndex;
    }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    public byte ColourIndex { get; }

    public byte[] Encode()
    {
        return new WireWriter().WriteSingle(X).WriteSingle(Y).WriteSingle(Z).WriteByte(ColourIndex).ToArray();
    }

    public static bool TryDecode(byte[] payload, out PingPoint point)
    {
        point = default;

        var reader = new WireReader(payload);
        // The reads must follow Encode's order; if any field is missing, the method returns false
        // and leaves the point at its default.
        if (!reader.TryReadSingle(out var x) || !reader.TryReadSingle(out var y) || !reader.TryReadSingle(out var z) || !reader.TryReadByte(out var colour))
        {
            return false;
        }

        // Only finite coordinates ever become a decoded point.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
        {
            return false;
        }

        point = new PingPoint(x, y, z, colour);
        return true;
    }
}
