namespace Overtime.Logic;

/// <summary>
/// The mode screen as measured, in the panel's units with y up: the centres of the story and
/// endless buttons, the buttons' drawn height, how far their words reach above and below a
/// button's centre, the top of the back button (float.MinValue when there is none), and where each
/// button's controller prompt sits relative to its button.
/// </summary>
public sealed class ModeScreenGeometry
{
    public float StoryY { get; init; }
    public float EndlessY { get; init; }
    public float ButtonHeight { get; init; }
    public float TextTop { get; init; }
    public float TextBottom { get; init; }
    public float BackTop { get; init; } = float.MinValue;
    public float StoryPromptOffset { get; init; }
    public float EndlessPromptOffset { get; init; }
}
