namespace Overtime.Logic;

using System;

/// <summary>The one-time cow sighting: its saved flag, its wire format and the walker's step decisions.</summary>
public static class CowSighting
{
	/// <summary>The preference key suffix; the save slot is prefixed: "0CowSpawned".</summary>
	public const string KeySuffix = "CowSpawned";

	/// <summary>
	/// Payload format version - a payload of another version is ignored rather than decoded into nonsense.
	/// </summary>
	public const byte Version = 1;

	/// <summary>Distance within which the walker stops.</summary>
	public const float StopWithin = 3f;

	/// <summary>Time the walker holds still before the fade.</summary>
	public const float StopToFade = 2f;

	/// <summary>Length of the fade.</summary>
	public const float FadeSeconds = 2f;

	/// <summary>Give-up bound on the walk: a walker that never gets within range fades anyway.</summary>
	public const float LongestWalk = 60f;

	/// <summary>Version byte + 3 floats + an int - the whole wire format.</summary>
	const int PayloadLength = 17;

	/// <summary>Anything beyond this on any axis is treated as corrupt.</summary>
	const float FarthestCoordinate = 100_000f;

	/// <summary>
	/// Slot 0 gives "0CowSpawned".
	/// </summary>
	public static string KeyFor(int saveSlot) => saveSlot + KeySuffix;

	/// <summary>Only 1 counts as seen; an absent key reads 0.</summary>
	public static bool Seen(int prefValue) => prefValue == 1;

	/// <summary>Position plus the addressed player: 1 byte format version, then x, y, z as floats and targetPlayerId as an int - 17 bytes.</summary>
	public static byte[] Encode(float x, float y, float z, int targetPlayerId)
	{
		var payload = new byte[PayloadLength];
		payload[0] = Version;
		// BitConverter uses the machine's byte order, so both ends must share it for the payload
		// to decode.
		Buffer.BlockCopy(BitConverter.GetBytes(x), 0, payload, 1, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(y), 0, payload, 5, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(z), 0, payload, 9, 4);
		Buffer.BlockCopy(BitConverter.GetBytes(targetPlayerId), 0, payload, 13, 4);
		return payload;
	}

	public static bool TryDecode(byte[]? payload, out float x, out float y, out float z, out int targetPlayerId)
	{
		x = y = z = 0f;
		targetPlayerId = -1;
		// Wrong length, wrong version or null all fail before anything is read, which keeps
		// ToSingle in range.
		if (payload == null || payload.Length != PayloadLength || payload[0] != Version)
		{
			return false;
		}
		var px = BitConverter.ToSingle(payload, 1);
		var py = BitConverter.ToSingle(payload, 5);
		var pz = BitConverter.ToSingle(payload, 9);
		// NaN, infinity and anything at 100 000 or more on any axis reject the whole payload; the
		// outputs stay zeroed.
		if (!Sane(px) || !Sane(py) || !Sane(pz))
		{
			return false;
		}
		x = px;
		y = py;
		z = pz;
		// The player id is not range-checked; the caller decides whether it exists.
		targetPlayerId = BitConverter.ToInt32(payload, 13);
		return true;
	}

	static bool Sane(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < FarthestCoordinate;

	/// <summary>
	/// What the walker does this frame.
	/// </summary>
	public static CowStep Next(bool stopped, float stoppedFor, bool fading, float walkedFor, float distance, bool targetKnown)
	{
		// The checks run in priority order: fading ends everything, and a stopped walker never
		// walks again.
		if (fading)
		{
			return CowStep.Gone;
		}
		if (stopped)
		{
			return stoppedFor >= StopToFade ? CowStep.Fade : CowStep.Wait;
		}
		// With no known target the walker stops at once and then fades after the usual hold.
		if (!targetKnown || distance < StopWithin)
		{
			return CowStep.Stop;
		}
		// At exactly 60 s of walking it fades, even while still out of range.
		return walkedFor >= LongestWalk ? CowStep.Fade : CowStep.Walk;
	}
}
