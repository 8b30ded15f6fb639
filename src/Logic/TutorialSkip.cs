namespace Overtime.Logic;

/// <summary>
/// The Skip Tutorials setting and the decision it makes for the night 1 ID check and the car
/// tutorial. Always skips for everybody. Returning Players skips only when every connected player
/// is known to have been past it; a player whose machine never said counts as new, and with no
/// message carried at all nobody's history is known.
/// </summary>
public static class TutorialSkip
{
    /// <summary>In <see cref="TutorialSkipMode"/> order.</summary>
    public static readonly IReadOnlyList<string> Choices = new[] { "Off", "Returning Players", "Always" };

    /// <summary>The shorter words the lobby's dropdown shows, one per choice.</summary>
    public static readonly IReadOnlyList<string> LobbyLabels = new[] { "Never", "Returning", "Always" };

    /// <summary>Case does not matter; unknown text is Returning Players, the default.</summary>
    public static TutorialSkipMode ParseMode(string? choice)
    {
        var chosen = choice?.Trim();
        for (var i = 0; i < Choices.Count; i++)
        {
            if (string.Equals(Choices[i], chosen, StringComparison.OrdinalIgnoreCase)) return (TutorialSkipMode)i;
        }
        return TutorialSkipMode.ReturningPlayers;
    }

    public static string ChoiceFor(TutorialSkipMode mode)
    {
        var index = (int)mode;
        return index < 0 || index >= Choices.Count ? Choices[(int)TutorialSkipMode.ReturningPlayers] : Choices[index];
    }

    /// <summary>Whether the game runs this tutorial on this night: night 1 or the car night, never endless.</summary>
    public static bool RunsOn(TutorialKind kind, int night, bool endless)
    {
        if (endless) return false;
        return kind switch
        {
            TutorialKind.Car => night == RoadsideNights.CarTutorialNight,
            _ => night == 1,
        };
    }

    /// <summary>The verdict the mode alone settles: Always skips, Off keeps, Returning Players asks the history (null).</summary>
    internal static TutorialSkipVerdict? ByMode(TutorialSkipMode mode) => mode switch
    {
        TutorialSkipMode.Always => TutorialSkipVerdict.Skipped("Skip Tutorials is Always"),
        TutorialSkipMode.ReturningPlayers => null,
        _ => TutorialSkipVerdict.Kept("Skip Tutorials is Off"),
    };

    public static TutorialSkipVerdict Decide(TutorialSkipMode mode, TutorialKind kind, int night, bool endless,
        List<PlayerTutorialRecord>? players, bool channelCarried)
    {
        if (!RunsOn(kind, night, endless)) return TutorialSkipVerdict.Kept("the game has no such tutorial tonight");
        if (ByMode(mode) is { } settled) return settled;

        if (!channelCarried) return TutorialSkipVerdict.Kept("no Overtime message has crossed yet, so nobody's history is known");
        if (players == null || players.Count == 0) return TutorialSkipVerdict.Kept("nobody is connected to ask");

        foreach (var player in players)
        {
            if (player == null) continue;
            if (!player.History.HasValue)
                return TutorialSkipVerdict.Kept("player " + player.PlayerId + " never said what they have played, so counts as new");
            if (!player.HasFinished(kind))
                return TutorialSkipVerdict.Kept("player " + player.PlayerId + " has not been past it");
        }

        return TutorialSkipVerdict.Skipped("every player has been past it before");
    }

    /// <summary>The log line for one decision.</summary>
    public static string Line(TutorialSkipMode mode, string what, TutorialSkipVerdict verdict) =>
        what + (verdict.Skip ? " skipped" : " runs") + " (Skip Tutorials " + ChoiceFor(mode) + "), because " + verdict.Reason;
}
