namespace Overtime.Logic;

/// <summary>How we know a player has learned the Doors lesson, and the words the door steps speak. Keyed on the
/// account, so a new account always meets the lesson once.</summary>
public static class DoorWords
{
    /// <summary>The Misc list the door words were merged into, and only that list.</summary>
    public const string Category = "UI Text 4";

    /// <summary>The marker in a line that the door's name replaces.</summary>
    public const string DoorToken = "<DOOR>";

    /// <summary>How many times the teaching line is seen before a player is met plainly.</summary>
    public const int TeachTimes = 2;

    /// <summary>The line for a Hunt that was brought in.</summary>
    public const string HuntBroughtKey = "Doors Hunt Brought";

    /// <summary>The same line for a Hunt the player routed themselves.</summary>
    public const string HuntRoutedKey = "Doors Hunt Routed";

    /// <summary>
    /// The preference key is the owner string with a fixed suffix, so each account keeps its own
    /// taught count.
    /// </summary>
    public static string TaughtPref(string owner) => owner + "OvertimeDoorsTaught";

    /// <summary>The one line this step speaks, and nothing when it has nothing to say.</summary>
    public static DoorLine For(DoorStepKind kind, int stage, int ladderLength, DoorPenalty penalty, int taughtSoFar)
    {
        switch (kind)
        {
            // Notice always speaks: the teaching line until it has been seen TeachTimes (2) times,
            // then the plain one.
            case DoorStepKind.Notice: return taughtSoFar >= TeachTimes ? DoorLine.Open : DoorLine.Teach;
            // A warning speaks only once the stage has reached the end of a non-empty ladder; a
            // zero-length ladder never warns.
            case DoorStepKind.Warn: return ladderLength > 0 && stage >= ladderLength ? DoorLine.Shut : DoorLine.None;
            case DoorStepKind.Bite:
                switch (penalty)
                {
                    case DoorPenalty.ExtraCustomer: return DoorLine.CameIn;
                    case DoorPenalty.ShelfRaid: return DoorLine.GotIn;
                    case DoorPenalty.LeftOpen: return DoorLine.Followed;
                    default: return DoorLine.None;
                }
            // Any step kind other than Notice, Warn or Bite speaks nothing.
            default: return DoorLine.None;
        }
    }

    /// <summary>
    /// None and any unlisted line map to null, which Keys skips and Compose turns into no line.
    /// </summary>
    public static string Key(DoorLine line) => line switch
    {
        DoorLine.Teach => "Doors Hint Teach",
        DoorLine.Open => "Doors Hint Open",
        DoorLine.Shut => "Doors Hint Shut",
        DoorLine.CameIn => "Doors Hint Came In",
        DoorLine.GotIn => "Doors Hint Got In",
        DoorLine.Followed => "Doors Hint Followed",
        _ => null,
    };

    /// <summary>
    /// Null for a door the catalogue does not know, so an unknown door can never reach a name
    /// lookup.
    /// </summary>
    public static string NameKey(string door) => DoorCatalogue.Find(door) != null ? "Doors Name " + door : null;

    /// <summary>What the builder merges: every spoken line, the two Hunt lines, and every door's name.</summary>
    public static System.Collections.Generic.IEnumerable<string> Keys()
    {
        foreach (DoorLine line in System.Enum.GetValues(typeof(DoorLine)))
        {
            string key = Key(line);
            if (key != null)
            {
                yield return key;
            }
        }
        yield return HuntBroughtKey;
        yield return HuntRoutedKey;
        foreach (DoorSpot door in DoorCatalogue.All)
        {
            yield return NameKey(door.Key);
        }
    }

    public static string Compose(DoorLine line, string door, System.Func<string, string> read)
    {
        string key = Key(line);
        return key == null ? null : Fill(key, door, read);
    }

    public static string HuntLine(string door, bool brought, System.Func<string, string> read) =>
        Fill(brought ? HuntBroughtKey : HuntRoutedKey, door, read);

    /// <summary>Resolves the name a line is to carry. Returns null rather than falling back to a raw key.</summary>
    private static string Fill(string key, string door, System.Func<string, string> read)
    {
        string name = NameKey(door);
        if (read == null || name == null)
        {
            return null;
        }
        string line = read(key);
        string value = read(name);
        // A line without the door marker is refused rather than shown without the door's name.
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(value) || !line.Contains(DoorToken, System.StringComparison.Ordinal))
        {
            return null;
        }
        // Match the line's shape: an all-caps line gets an all-caps name.
        bool shout = line.ToUpperInvariant() == line;
        string shaped = shout ? value.ToUpperInvariant() : value;
        string inserted = line.Replace(DoorToken, shaped);
        // The first character is upper-cased after the swap, so a line that opens with the marker
        // still starts with a capital.
        return char.ToUpperInvariant(inserted[0]) + inserted.Substring(1);
    }
}
