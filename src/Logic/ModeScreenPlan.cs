namespace Overtime.Logic;

/// <summary>
/// Where the mode screen's three buttons and their prompts go, and how high the buttons are; or,
/// when they do not fit, why not.
/// </summary>
public sealed class ModeScreenPlan
{
    public bool Fits { get; init; }

    /// <summary>Why the buttons do not fit; null when they do.</summary>
    public string? Why { get; init; }

    /// <summary>The drawn height every button is given.</summary>
    public float Height { get; init; }

    public float StoryY { get; init; }
    public float EndlessY { get; init; }
    public float ChaosY { get; init; }
    public float StoryPromptY { get; init; }
    public float EndlessPromptY { get; init; }
    public float ChaosPromptY { get; init; }
}
