namespace Overtime.Logic;

/// <summary>Text the game's tables did not have: nothing, or only blanks, came back for the key.</summary>
public static class MissingText
{
    public static bool IsMissing(string? text) => string.IsNullOrWhiteSpace(text);

    /// <summary>The result itself when it is there, else the key it was asked for, so the gap can be seen.</summary>
    public static string Resolve(string result, string key) => IsMissing(result) ? key ?? string.Empty : result;
}
