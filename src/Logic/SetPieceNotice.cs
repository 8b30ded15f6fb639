namespace Overtime.Logic;

/// <summary>
/// The host's word on tonight's set piece, sent to guests: the night, the line that says what it
/// is, and the email key the morning mail swaps in (null for none) and whether it comes from N.E.T.
/// </summary>
public sealed class SetPieceNotice
{
    public const byte CurrentVersion = 1;

    /// <summary>Longer than any line this mod writes, so anything past it did not come from here.</summary>
    public const int MaxLineLength = 2000;

    public SetPieceNotice(int night, string line, string? emailKey, bool emailFromNet)
    {
        Night = night;
        Line = line ?? string.Empty;
        EmailKey = string.IsNullOrEmpty(emailKey) ? null : emailKey;
        EmailFromNet = emailFromNet;
    }

    public int Night { get; }

    public string Line { get; }

    public string? EmailKey { get; }

    public bool EmailFromNet { get; }

    public byte[] Encode()
    {
        return new WireWriter()
            .WriteByte(CurrentVersion)
            .WriteInt32(Night)
            .WriteString(Line)
            .WriteBool(EmailKey != null)
            .WriteString(EmailKey ?? string.Empty)
            .WriteBool(EmailFromNet)
            .ToArray();
    }

    public static bool TryDecode(byte[] payload, out SetPieceNotice notice)
    {
        notice = null!;
        if (payload == null) return false;
        var reader = new WireReader(payload);
        if (!reader.TryReadByte(out byte version) || version != CurrentVersion
            || !reader.TryReadInt32(out int night)
            || !reader.TryReadString(out string line)
            || !reader.TryReadBool(out bool hasEmail)
            || !reader.TryReadString(out string emailKey)
            || !reader.TryReadBool(out bool fromNet)
            || !reader.AtEnd)
        {
            return false;
        }

        // A night below zero, an overlong line or a key that contradicts its flag is not ours.
        if (night < 0 || line.Length > MaxLineLength || hasEmail == (emailKey.Length == 0)) return false;

        notice = new SetPieceNotice(night, line, hasEmail ? emailKey : null, fromNet);
        return true;
    }
}
