namespace Overtime.Logic;

/// <summary>Whether a tutorial is skipped, and the reason, worded to follow "because ".</summary>
public sealed class TutorialSkipVerdict
{
    public TutorialSkipVerdict(bool skip, string reason)
    {
        Skip = skip;
        Reason = reason ?? string.Empty;
    }

    public bool Skip { get; }

    public string Reason { get; }

    public static TutorialSkipVerdict Skipped(string reason) => new(true, reason);

    public static TutorialSkipVerdict Kept(string reason) => new(false, reason);
}
