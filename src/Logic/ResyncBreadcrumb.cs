using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// The one line that says what a late joiner was sent once both halves of the resync are done:
/// the channel's pieces, the world text sent again by kind, and any barricades placed again.
/// </summary>
public static class ResyncBreadcrumb
{
    public static string Line(int playerId, List<string>? channelPieces, Dictionary<WorldTextKind, int> worldText, string[]? doorsPiece)
    {
        var pieces = new List<string>();
        if (channelPieces != null) pieces.AddRange(channelPieces.Where(p => !string.IsNullOrEmpty(p)));
        if (worldText != null)
        {
            foreach (var kind in worldText.Keys.OrderBy(k => k))
            {
                int count = worldText[kind];
                if (count > 0) pieces.Add(count + " " + Name(kind) + (count == 1 ? string.Empty : "s"));
            }
        }
        if (doorsPiece != null) pieces.AddRange(doorsPiece.Where(p => !string.IsNullOrEmpty(p)));

        return "late join: player " + playerId + " was caught up with "
            + (pieces.Count == 0 ? "nothing" : string.Join(", ", pieces));
    }

    private static string Name(WorldTextKind kind) => kind switch
    {
        WorldTextKind.Sign => "sign",
        WorldTextKind.PetName => "pet name",
        WorldTextKind.PlayerName => "player name",
        WorldTextKind.SpeakerName => "speaker name",
        _ => "world text",
    };
}
