using System;
using System.Globalization;

namespace Overtime.Logic;

/// <summary>What the gate decided for one file.</summary>
public struct ContentGateDecision
{
    public ContentGateDecision(ContentGateOutcome outcome, string reason)
    {
        Outcome = outcome;
        Reason = reason;
    }

    public ContentGateOutcome Outcome { get; }

    /// <summary>What is written to the log, empty when the file merges.</summary>
    public string Reason { get; }

    public bool ShouldMerge => Outcome == ContentGateOutcome.Merge;
}

/// <summary>
/// Whether a content file is given to the game at all. Pure: every question about it arrives as a value,
/// which is what lets a test prove a drifted file is refused without a game behind it.
/// </summary>
public static class ContentGate
{
    /// <summary>What to do with one table inside a pack.</summary>
    public static ContentGateDecision ForTable(ContentManifest manifest, string table, ContentTable parsed)
    {
        // The checks run in order, and the first that fails is the one reported: version, then
        // declaration, then parsing, then counts.
        if (manifest == null)
        {
            return new ContentGateDecision(ContentGateOutcome.Malformed, "there is no manifest");
        }

        if (!manifest.IsSupported)
        {
            return new ContentGateDecision(ContentGateOutcome.PackTooNew,
                "the pack is content version " + manifest.ContentVersion + " and this build reads up to 1");
        }

        if (!manifest.Declares(table))
        {
            return new ContentGateDecision(ContentGateOutcome.Undeclared, "the manifest does not list " + table);
        }

        if (parsed == null)
        {
            return new ContentGateDecision(ContentGateOutcome.Malformed, table + " would not parse");
        }

        ContentCounts counts = manifest.CountsFor(table);

        // A declared table with no counts is refused as a count mismatch rather than merged
        // unchecked.
        if (!counts.IsDeclared)
        {
            return new ContentGateDecision(ContentGateOutcome.CountsDoNotMatch, "the manifest gives no counts for " + table);
        }

        // Both the entry count and the line count must match exactly; any difference blocks the
        // merge.
        if (counts.Entries != parsed!.Entries.Count || counts.Values != parsed.ValueCount)
        {
            return new ContentGateDecision(ContentGateOutcome.CountsDoNotMatch,
                table + " holds " + parsed.Entries.Count + " entries and " + parsed.ValueCount + " lines, the manifest says " + counts.Entries + " and " + counts.Values);
        }

        return new ContentGateDecision(ContentGateOutcome.Merge, string.Empty);
    }

    /// <summary>
    /// A pack written for another build is merged anyway, which is its whole point. This only returns a
    /// note saying so, or null when the versions agree or one is not known.
    /// </summary>
    public static string? GameVersionNote(ContentManifest manifest, string? runningVersion)
    {
        // A difference is reported only when both versions are known and differ by ordinal
        // comparison; it never blocks the merge.
        if (manifest == null || string.IsNullOrEmpty(manifest.GameVersion) || string.IsNullOrEmpty(runningVersion) || string.Equals(manifest.GameVersion, runningVersion, StringComparison.Ordinal))
        {
            return null;
        }

        return "the content pack was written for Shift At Midnight " + manifest.GameVersion + " and this is " + runningVersion + ". The new text still merges.";
    }

    /// <summary>One pack as the log names it: its own name and version.</summary>
    public static string Stamp(ContentManifest? manifest)
    {
        return manifest == null ? "no content pack" : manifest.Name + " v" + manifest.ContentVersion.ToString(CultureInfo.InvariantCulture);
    }
}
