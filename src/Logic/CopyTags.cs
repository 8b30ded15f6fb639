namespace Overtime.Logic;

using System;

/// <summary>
/// The tags a copy of a game object carries, and tags left on objects that no longer carry what
/// the tag promises. The game finds objects by tag, so a copy keeping its original's tag would be
/// taken for it.
/// </summary>
public static class CopyTags
{
    public const string Untagged = "Untagged";

    /// <summary>Tags the game reads as "this object has the matching script".</summary>
    private static readonly string[] ScriptTags = { "FlashlightVisible" };

    /// <summary>A copy carries no tag a lookup could find.</summary>
    public static string ForCopy(string tag) => Untagged;

    /// <summary>
    /// True when the tag promises a script the object does not carry, so the game's lookups would
    /// reach an object that cannot answer them.
    /// </summary>
    public static bool Orphaned(string tag, bool hasScript) =>
        !hasScript && Array.IndexOf(ScriptTags, tag) >= 0;
}
