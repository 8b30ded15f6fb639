using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Whether the cutscene the lobby plays after Start is cut short. Always cuts it for everybody.
/// Returning Players cuts it when the host has finished night 1 and no guest is known to be new;
/// a guest who never said counts for nothing here, and a guest's own machine cannot know the
/// host's history, so only the host cuts it on that setting.
/// </summary>
public static class IntroSkip
{
    public static TutorialSkipVerdict Decide(TutorialSkipMode mode, bool isHost, TutorialHistory host, List<PlayerTutorialRecord>? guests)
    {
        if (TutorialSkip.ByMode(mode) is { } settled) return settled;

        if (!isHost) return TutorialSkipVerdict.Kept("only the host knows whether the host has finished night 1");
        if (!host.HasFinished(TutorialKind.NightOne)) return TutorialSkipVerdict.Kept("the host has not finished night 1");

        if (guests != null)
        {
            foreach (PlayerTutorialRecord guest in guests)
            {
                if (guest != null && guest.KnownNew(TutorialKind.NightOne))
                    return TutorialSkipVerdict.Kept("player " + guest.PlayerId + " has not finished night 1");
            }
        }

        return TutorialSkipVerdict.Skipped("the host has finished night 1 and nobody is known to be new");
    }
}
