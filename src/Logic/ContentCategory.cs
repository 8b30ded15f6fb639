using System;

namespace Overtime.Logic;

/// <summary>
/// The categories <c>Json Overrides</c> serves from one folder of json files, and what each one merges
/// into.
///
/// A category that is not here is one the game has no table for; it is ignored, never merged into a
/// table it was not written for. Pure: this is a naming rule with no Unity in it.
/// </summary>
public static class ContentCategory
{
    public const string Misc = "MISC";

    public const string Dialogue = "DIALOGUE";

    public const string IdDatabase = "ID_DB";

    public const string CarDatabase = "CAR_DB";

    /// <summary>Every category in spec order, for a report that lists what goes unused in a pack.</summary>
    public static readonly string[] All =
    {
        Misc,
        Dialogue,
        IdDatabase,
        CarDatabase
    };

    /// <summary>The game's <c>SerializableDatabase</c> this category edits, or null for one nothing does.</summary>
    public static string? TableName(string category)
    {
        switch (category)
        {
            case Misc:
                return "Misc Text";
            case Dialogue:
                return "Dialogue";
            case IdDatabase:
                return "ID Database";
            case CarDatabase:
                return "Car Database";
            default:
                return null;
        }
    }

    /// <summary>
    /// A category is known exactly when it has a table; the match is case-sensitive, so "misc" is
    /// not known.
    /// </summary>
    public static bool IsKnown(string category) => TableName(category) != null;

    /// <summary>
    /// How entries are kept apart: <c>Misc Text</c> merges by key, every other table by entry.
    /// </summary>
    public static ContentMergeMode ModeOf(string category) =>
        string.Equals(category, Misc, StringComparison.Ordinal) ? ContentMergeMode.ByKey : ContentMergeMode.ByEntry;
}
