using System.Text;

namespace Overtime.Logic;

/// One line of writing in the shop, with what decides whether it is sent.
public readonly struct WorldTextSource
{
    public WorldTextSource(WorldTextKind kind, string value, bool hostOwnsIt, int styleCount = 0, bool beingEdited = false)
    {
        Kind = kind;
        Value = value;
        HostOwnsIt = hostOwnsIt;
        StyleCount = styleCount;
        BeingEdited = beingEdited;
    }

    public WorldTextKind Kind { get; }

    public string Value { get; }

    /// False when the host never typed it: a level's cards and nameplates are the
    /// scene's own words, identical on every machine, and a client that never
    /// touched one of theirs holds its own copy of it either way.
    public bool HostOwnsIt { get; }

    /// Only read for signs: how many sign styles the display table holds.
    public int StyleCount { get; }

    /// True while someone is mid-edit on it. A sign being edited is not sent.
    public bool BeingEdited { get; }
}

/// What decides which world-text values are worth an RPC, and whether one fits.
///
/// Only what the host's players actually typed is replayed by hand to the
/// clients: signs, pet names, player names and speaker names that the host owns
/// and that fit in one RPC.
public static class WorldTextReplay
{
    /// Budget for one text RPC's payload
    public const int MaxRpcPayloadBytes = 512;

    /// Indexes into `sources` worth sending, in order. Only lines the host owns
    /// survive: a client's line the host never touched is not this machine's to
    /// overwrite.
    public static IReadOnlyList<int> Plan(IReadOnlyList<WorldTextSource> sources)
    {
        List<int> indices = new();
        if (sources == null)
        {
            return indices;
        }

        for (int i = 0; i < sources.Count; i++)
        {
            if (ShouldSend(sources[i]))
            {
                indices.Add(i);
            }
        }

        return indices;
    }

    static bool ShouldSend(WorldTextSource source)
    {
        // Ownership, empty text and size are checked before kind, so nothing oversized or foreign
        // is ever sent whatever its kind.
        if (!source.HostOwnsIt || string.IsNullOrWhiteSpace(source.Value) || !FitsInRpc(source.Value))
        {
            return false;
        }

        // A sign still being edited would only half-apply under the keyboard
        // and read back as a brand new edit.
        return source.Kind switch
        {
            WorldTextKind.Sign => !source.BeingEdited && IsSign(source.Value, source.StyleCount),
            WorldTextKind.PetName => true,
            WorldTextKind.PlayerName => true,
            WorldTextKind.SpeakerName => true,
            _ => false
        };
    }

    /// A sign's saved line starts with its wording index digit. It counts as a
    /// sign only when that first character is a digit below the style count.
    public static bool IsSign(string saved, int styleCount)
    {
        if (string.IsNullOrEmpty(saved))
        {
            return false;
        }

        int index = saved[0] - '0';
        // The 0-to-9 check rejects non-digit characters, whose difference from '0' falls outside
        // that range; a style count above 10 still allows only one digit.
        return index >= 0 && index <= 9 && index < styleCount;
    }

    public static bool FitsInRpc(string value)
    {
        if (value == null)
        {
            return false;
        }

        // The UTF-8 length rounded up to four bytes, plus eight bytes of framing.
        return Encoding.UTF8.GetByteCount(value) is { } bytes && (bytes + 3 & ~3) + 8 <= MaxRpcPayloadBytes;
    }
}
