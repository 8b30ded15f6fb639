namespace Overtime.Logic;

/// <summary>
/// The one line that is not the sender's own, sent to the host.
/// </summary>
/// <remarks>
/// <para>
/// This is the only message that travels to somebody rather than to everybody, which is why it is a class of its own and not the chatter's and not the
/// crew's. The host is the only machine that can tell whether a line really is what its author wrote, so a line is only accepted from that station and
/// what it then says is the chatter's own and says none of who. What it says is cleaned here once more and counted here once more, because the station
/// sending it is by then somebody away to look at the board rather than somebody writing, and the game put everything they could reach on that station
/// for an hour before this did.
/// </para>
/// </remarks>
public readonly struct SaidLine
{
    public SaidLine(string text)
    {
        Text = text;
    }

    /// <summary>
    /// What a line was sent for.
    /// </summary>
    public string Text { get; }

    public byte[] Encode()
    {
        // A null text travels as an empty string, which TryDecode then rejects.
        return new WireWriter().WriteString(Text ?? string.Empty).ToArray();
    }

    /// <summary>
    /// Reads what was written, cleaning the text again, or says the payload was not one.
    /// </summary>
    public static bool TryDecode(byte[] payload, out SaidLine line)
    {
        line = default;

        var reader = new WireReader(payload);
        if (!reader.TryReadString(out var text))
        {
            return false;
        }

        // Cleaned again on receipt so the wire cannot bypass ChatLine's rules.
        var cleaned = ChatLine.Clean(text);
        // Empty or all-blank text is refused rather than passed on as a blank line.
        if (cleaned == null)
        {
            return false;
        }

        line = new SaidLine(cleaned);
        return true;
    }
}
