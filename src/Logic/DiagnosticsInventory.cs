namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One setting the session ended with: its section, its key, its current value and its default.
/// </summary>
public readonly struct SettingValue
{
    public SettingValue(string section, string key, string value, string defaultValue)
    {
        Section = section;
        Key = key;
        Value = value;
        Default = defaultValue;
    }

    public string Section { get; }
    public string Key { get; }
    public string Value { get; }
    public string Default { get; }
}

/// <summary>
/// What the first dump needs to say about the session: what it is running on, and which settings the user changed.
/// </summary>
public static class DiagnosticsInventory
{
    /// <summary>Values longer than this are cut short.</summary>
    private const int LongestValue = 60;

    /// <summary>
    /// <paramref name="osDescription"/> is what the runtime reports as the operating system, so under Wine it reads as
    /// Windows; when <paramref name="wineVersion"/> is present, the line names Wine, the compatibility tool taken from
    /// <paramref name="compatToolPaths"/>, and the host instead.
    /// </summary>
    public static string Platform(string? osDescription, string? wineVersion, string? hostSystem, string? hostRelease,
        string? compatToolPaths)
    {
        var os = string.IsNullOrEmpty(osDescription) ? "unknown OS" : osDescription!.Trim();
        if (string.IsNullOrEmpty(wineVersion)) return os;
        var tool = CompatTool(compatToolPaths);
        // Trim removes the trailing space left when no release is given.
        var host = string.IsNullOrEmpty(hostSystem) ? "an unknown host" : (hostSystem + ' ' + hostRelease).Trim();
        var via = tool is null ? string.Empty
            : " (" + (tool.Contains("Proton") ? tool : "Proton " + tool) + ")";
        return "Wine " + wineVersion + via + " on " + host + " (reports " + os + ")";
    }

    /// <summary>
    /// The last directory name of the first entry in <paramref name="paths"/>, or null when there is none. Either path
    /// separator is accepted.
    /// </summary>
    public static string? CompatTool(string? paths)
    {
        if (string.IsNullOrWhiteSpace(paths)) return null;
        // Only the first entry counts.
        var first = paths!.Split(':', ';')[0];
        // A Windows path such as "C:\x\Proton 8" splits at the drive colon into "C". In that case
        // only ';' separates entries, so the full path is kept.
        if (first.Length == 1 && paths.Length > 2 && paths[1] == ':') first = paths.Split(';')[0]; // one drive letter, not a tool name
        first = first.TrimEnd('/', '\\');
        var cut = first.LastIndexOfAny(new[] { '/', '\\' });
        // Trailing separators were trimmed first, so "/a/b/" gives "b" and not an empty name.
        var name = cut < 0 ? first : first[(cut + 1)..];
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// Every setting whose configured value differs from its default, as one sentence each. Long values are cut
    /// short.
    /// </summary>
    public static IReadOnlyList<string> ChangedSettings(IEnumerable<SettingValue> values)
    {
        var changed = new List<string>();
        foreach (var value in values)
        {
            // The comparison is ordinal and exact. A null value matches a null default, so that
            // setting is skipped.
            if (string.Equals(value.Value, value.Default, StringComparison.Ordinal)) continue;
            changed.Add(value.Section + " / " + value.Key + " = " + Shown(value.Value)
                + " (default " + (value.Default is null ? "none" : Shown(value.Default)) + ")");
        }
        if (changed.Count == 0) changed.Add("every setting is at its default");
        return changed;
    }

    private static string Shown(string value)
    {
        if (string.IsNullOrEmpty(value)) return "\"\"";
        // A value of 75 characters shows its first 60 followed by "...".
        return value.Length <= LongestValue ? value : value.Substring(0, LongestValue) + "...";
    }
}
