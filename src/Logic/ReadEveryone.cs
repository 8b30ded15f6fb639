namespace Overtime.Logic;

/// <summary>Words for a note everybody has to read before the night starts.</summary>
public static class ReadEveryone
{
    private const string CloneSuffix = "(Clone)";

    /// <summary>
    /// The note's name as the log says it: the object's name without the engine's clone mark,
    /// and the thing it hangs in when that is something else.
    /// </summary>
    public static string NoteName(string? cardName, string? rootName)
    {
        string card = Clean(cardName);
        string root = Clean(rootName);
        if (card.Length == 0) card = "with no name";
        return root.Length == 0 || root == card ? card : card + " in " + root;
    }

    private static string Clean(string? name)
    {
        string text = (name ?? string.Empty).Trim();
        if (text.EndsWith(CloneSuffix, System.StringComparison.Ordinal)) text = text[..^CloneSuffix.Length].TrimEnd();
        return text;
    }
}
