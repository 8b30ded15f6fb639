namespace Overtime.Logic;

public readonly struct ChatMessage
{
    public ChatMessage(string speaker, string text)
    {
        Speaker = speaker;
        Text = text;
    }

    /// <summary>
    /// Whose it is.
    /// </summary>
    /// <remarks>
    /// Only a line another crew member sent carries this, and only once the host's roster has answered for the sender: all of it
    /// arrived in the sender's own words.
    /// </remarks>
    public string Speaker { get; }

    public string Text { get; }

    public byte[] Encode()
    {
        // A null word on the wire is exactly what the cost of shouting used to rest on: the game could not be told who said it.
        return new WireWriter().WriteString(Speaker ?? string.Empty).WriteString(Text ?? string.Empty).ToArray();
    }

    /// <summary>
    /// Reads what was written, cleaning the text again, or says the payload was not one.
    /// </summary>
    /// <remarks>
    /// A line is cleaned where it lands as well as where it is sent from, because this payload has crossed the network and nothing written to this
    /// screen by any other path has been cleaned at all. The only caller is the part that puts a line on the board: this same payload carries a
    /// disagreement about a roster, which has no text and must not land as an empty shout.
    /// </remarks>
    public static bool TryDecode(byte[] payload, out ChatMessage message)
    {
        message = default;

        var reader = new WireReader(payload);
        // Speaker must precede text, the same order Encode writes them.
        if (!reader.TryReadString(out var speaker) || !reader.TryReadString(out var text))
        {
            return false;
        }

        var cleaned = ChatLine.Clean(text);
        if (cleaned == null)
        {
            return false;
        }

        // A speaker that cleans to nothing is shown as "?"; only the text can reject the message.
        message = new ChatMessage(ChatLine.Clean(speaker) ?? "?", cleaned);
        return true;
    }
}
