using System.Globalization;

namespace Overtime.Logic;

/// What kind of wait each gate is, and which gate bytes this build knows
public static class WaitGates
{
    public static WaitKind KindOf(WaitGateId gate)
    {
        return gate switch
        {
            WaitGateId.Bus => WaitKind.Bus,
            WaitGateId.Report => WaitKind.Report,
            WaitGateId.Paper => WaitKind.Paper,
            WaitGateId.IdCheck => WaitKind.Dialogue,
            WaitGateId.Generator => WaitKind.Other,
            WaitGateId.Lobby => WaitKind.Other,
            _ => WaitKind.None
        };
    }

    /// <summary>
    /// Any byte above 6 is refused; this bound must move when a gate is added to WaitGateId, or
    /// TryDecode will drop its notices.
    /// </summary>
    public static bool IsKnown(byte value)
    {
        return value <= 6;
    }
}

/// How long each kind of wait lasts, and the range a wait may be set to
public static class WaitSeconds
{
    public const int Min = 10;
    public const int Max = 300;

    public static int Default(WaitKind kind)
    {
        return kind switch
        {
            WaitKind.Bus or WaitKind.Report => 45,
            WaitKind.Dialogue => 20,
            WaitKind.Truck or WaitKind.Paper or WaitKind.Other => 30,
            _ => 0
        };
    }

    /// <summary>
    /// Example: 5 becomes 10, 400 becomes 300, 60 stays 60.
    /// </summary>
    public static int Clamp(int seconds)
    {
        if (seconds < Min)
        {
            return Min;
        }

        return seconds > Max ? Max : seconds;
    }
}

/// One gate and the seconds left on it, as sent over the wire: the gate byte
/// followed by the seconds as a 16-bit number
public sealed class WaitNotice
{
    /// <summary>
    /// One gate byte plus a two-byte seconds count.
    /// </summary>
    const int Length = 3;

    public WaitNotice(WaitGateId gate, int secondsLeft)
    {
        Gate = gate;
        // Clamped so the cast to ushort in Encode can never wrap; a negative count is sent as 0.
        SecondsLeft = Math.Clamp(secondsLeft, 0, WaitSeconds.Max);
    }

    public WaitGateId Gate { get; }

    public int SecondsLeft { get; }

    public byte[] Encode()
    {
        return new WireWriter().WriteByte((byte)Gate).WriteUInt16((ushort)SecondsLeft).ToArray();
    }

    public static bool TryDecode(byte[] payload, out WaitNotice notice)
    {
        notice = null;
        // Checking the exact length first means a trailing byte or a short payload is refused
        // before any read.
        if (payload == null || payload.Length != Length)
        {
            return false;
        }

        WireReader reader = new(payload);
        if (!reader.TryReadByte(out byte gate) || !reader.TryReadUInt16(out ushort seconds) || !reader.AtEnd)
        {
            return false;
        }

        // A seconds value above Max is refused rather than clamped, so a notice outside the range
        // a sender can produce is dropped whole.
        if (!WaitGates.IsKnown(gate) || seconds > WaitSeconds.Max)
        {
            return false;
        }

        notice = new WaitNotice((WaitGateId)gate, seconds);
        return true;
    }
}

/// Sentences for a player waiting at a gate, taken from the game's own display
/// table. Every sentence is looked up by its key, the seconds are filled in, and
/// a wait that is on this player goes inside the table's "on you" line.
///
/// Public and free of Unity like the rest of the wait logic.
public static class WaitWords
{
    /// The table category the wait rows live in
    public const string Category = "UI Text 3";

    public const string OnYouKey = "Wait On You";
    public const string SecondsToken = "<SECONDS>";
    public const string LineToken = "<LINE>";

    /// The table key for a gate's sentence. Null when the gate has none.
    public static string? Key(WaitGateId gate)
    {
        return gate switch
        {
            WaitGateId.Bus => "Wait Bus",
            WaitGateId.Report => "Wait Report",
            WaitGateId.Paper => "Wait Paper",
            WaitGateId.IdCheck => "Wait Id Check",
            WaitGateId.Generator => "Wait Generator",
            WaitGateId.Lobby => "Wait Lobby",
            _ => null
        };
    }

    /// The whole sentence for one gate, with the seconds filled in. Null when the
    /// gate has no key, there is no table, or the table's row is empty.
    ///
    /// `row` looks a key up in the game's display table.
    public static string? Compose(WaitGateId gate, bool waitingOnYou, int seconds, Func<string, string?> row)
    {
        string? key = Key(gate);
        if (key == null || row == null)
        {
            return null;
        }

        string? sentence = row(key);
        if (string.IsNullOrWhiteSpace(sentence))
        {
            return null;
        }

        // Invariant culture keeps digits free of locale grouping or native numerals; a negative
        // count is shown as 0.
        sentence = sentence.Replace(SecondsToken, Math.Max(0, seconds).ToString(CultureInfo.InvariantCulture));
        if (!waitingOnYou)
        {
            return sentence;
        }

        // Waiting on this player: the sentence goes inside the "on you" line when
        // the table has one
        string? onYou = row(OnYouKey);
        // The "on you" row must carry LineToken; a row without it is returned unchanged and the
        // gate sentence is lost.
        return string.IsNullOrWhiteSpace(onYou) ? sentence : onYou.Replace(LineToken, sentence);
    }
}
