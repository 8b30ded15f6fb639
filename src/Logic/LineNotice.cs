namespace Overtime.Logic;

using System;

/// <summary>
/// One reason the line must come down. Identified by name rather than by text, so the same reason
/// raised twice is the same notice.
/// </summary>
public sealed class LineNotice
{
    public LineNotice(string id, LineSource source, string text)
    {
        // Id is the notice's identity and may not be null; Text falls back to empty so display
        // never meets null.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Source = source;
        Text = text ?? string.Empty;
    }

    public string Id { get; }

    public LineSource Source { get; }

    public string Text { get; }

    /// <summary>
    /// Prints the id, not the text, so logs show which reason rather than its wording.
    /// </summary>
    public override string ToString() => Id;
}

/// <summary>
/// Everything the director can see when it decides what the line is doing this frame.
/// </summary>
public readonly struct LineView
{
    public LineView(bool up, string text, bool gameLineKnown, bool blocked)
    {
        Up = up;
        Text = text;
        GameLineKnown = gameLineKnown;
        Blocked = blocked;
    }

    public bool Up { get; }

    /// <summary>The line as the game last spelled it, or null when it has never spelled one.</summary>
    public string Text { get; }

    /// <summary>Whether the game's own line is known.</summary>
    public bool GameLineKnown { get; }

    /// <summary>True while something else owns the screen, so the director waits rather than
    /// painting over it.</summary>
    public bool Blocked { get; }

    /// <summary>
    /// Nothing up, no game line known, nothing blocking: the view before anything has happened.
    /// </summary>
    public static LineView Free => new(false, null, false, false);
}

/// <summary>
/// One step for one frame. A frame where nothing changes is <see cref="Wait"/>.
/// </summary>
public readonly struct LineAction
{
    private LineAction(LineStep step, LineNotice notice, bool cover, bool restore, string warning)
    {
        Step = step;
        Notice = notice;
        Cover = cover;
        Restore = restore;
        Warning = warning;
    }

    public LineStep Step { get; }

    public LineNotice Notice { get; }

    /// <summary>Say the reason on the game's line.</summary>
    public bool Cover { get; }

    /// <summary>Restore the game's own line.</summary>
    public bool Restore { get; }

    public string Warning { get; }

    /// <summary>
    /// The default struct: step is the enum's zero value, no notice, no flags, no warning.
    /// </summary>
    public static LineAction Wait => default;

    public static LineAction Show(LineNotice notice, bool cover)
    {
        // Showing never restores and carries no warning.
        return new LineAction(LineStep.Show, notice, cover, false, null);
    }

    public static LineAction TakeDown(LineNotice notice, bool restore, string warning = null)
    {
        // Taking down never covers; restore says whether the game's own line goes back up.
        return new LineAction(LineStep.TakeDown, notice, false, restore, warning);
    }
}
