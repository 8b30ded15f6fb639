using System;

namespace Overtime.Logic;

/// <summary>
/// Solo play's own copies of the Story Variety and Skip Tutorials settings,
/// and the notice and log line that report them.
/// </summary>
public static class SoloChoices
{
    /// <summary>The closing sentence of the solo notice.</summary>
    private const string Where = "Solo keeps its own, in Overtime's settings.";

    /// <summary>The Story Variety setting: solo's own copy, or the shared one.</summary>
    public static ChoiceEntry StoryVariety(bool solo) => solo
        ? new ChoiceEntry("00 Overtime", "Solo Story Variety")
        : new ChoiceEntry("00 Overtime", "Story Variety");

    /// <summary>The Skip Tutorials setting: solo's own copy, or the shared one.</summary>
    public static ChoiceEntry SkipTutorials(bool solo) => solo
        ? new ChoiceEntry("70 Polish", "Solo Skip Tutorials")
        : new ChoiceEntry("70 Polish", "Skip Tutorials");

    /// <summary>The notice shown when playing solo; endless nights omit Story Variety.</summary>
    public static string Notice(string storyVariety, string storyTonight, string skipTutorials, bool endless) =>
        (endless
            ? "Playing solo: Skip Tutorials " + skipTutorials
            : "Playing solo: Story Variety " + Story(storyVariety, storyTonight) + ", Skip Tutorials " + skipTutorials)
        + ". " + Where;

    /// <summary>The log line naming the solo values, where they come from, and the unused lobby values.</summary>
    public static string LogLine(
        string storyVariety, string storyTonight,
        string skipTutorials,
        string lobbyStoryVariety, string lobbySkipTutorials,
        bool endless) =>
        "solo shift: Story Variety " + (endless
            ? storyVariety + " (endless is left alone either way)"
            : Story(storyVariety, storyTonight))
        + " and Skip Tutorials " + skipTutorials + ", from "
        + SoloChoices.StoryVariety(true).Section + " / " + SoloChoices.StoryVariety(true).Key
        + " and " + SoloChoices.SkipTutorials(true).Section + " / " + SoloChoices.SkipTutorials(true).Key
        + "; the multiplayer lobby's " + lobbyStoryVariety
        + " and " + lobbySkipTutorials
        + " are not used in solo";

    /// <summary>The chosen value, with tonight's value in parentheses when they differ.</summary>
    private static string Story(string chosen, string tonight) =>
        string.Equals(chosen, tonight, StringComparison.Ordinal)
            ? chosen
            : chosen + " (" + tonight + " tonight)";
}
