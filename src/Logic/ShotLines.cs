namespace Overtime.Logic;

/// <summary>Whether a shot's generic lines are held back.</summary>
public static class ShotLines
{
    /// <summary>
    /// Hold back when there is dialogue, no browse script, and nothing was
    /// said yet.
    /// </summary>
    public static bool ShouldHoldBack(bool hasDialogue, bool hasBrowseScript, bool alreadySaid) =>
        hasDialogue && !hasBrowseScript && !alreadySaid;
}
