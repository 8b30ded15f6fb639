/*
 * Packs the chaos flag into one byte: 1 for on, 0 for off.
 */
namespace Overtime.Logic;

public static class ChaosMessage
{
    public static byte[] Encode(bool on) => new byte[] { on ? (byte)1 : (byte)0 };

    public static bool TryDecode(byte[]? payload, out bool on)
    {
        on = false;
        // Rejects null, any other length, or a byte above 1, and leaves on false.
        if (payload == null || payload.Length != 1 || payload[0] > 1)
        {
            return false;
        }

        on = payload[0] == 1;
        return true;
    }
}
