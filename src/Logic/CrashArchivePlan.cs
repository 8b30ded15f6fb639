namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>Names, prunes and judges the per-session crash archive folders.</summary>
public static class CrashArchivePlan
{
	/// <summary>The line that marks a graceful exit.</summary>
	public const string CleanExitMarker = "clean exit";

	/// <summary>Appended before uniqueness suffixes.</summary>
	public const string CrashedSuffix = "-CRASHED";

	/// <summary>Folder-name timestamp format.</summary>
	public const string StampFormat = "yyyy-MM-dd_HH-mm-ss";

	/// <summary>Default number of session folders kept.</summary>
	public const int Keep = 10;

	/// <summary>Format of the time in the log's "launched" line.</summary>
	public const string LaunchedFormat = "yyyy-MM-dd HH:mm:ss";

	/// <summary>
	/// Anchored at both ends, so only stamp, optional -CRASHED and optional -n names match, and
	/// nothing else is ever pruned.
	/// </summary>
	static readonly Regex SessionFolder = new(@"^\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(-CRASHED)?(-\d+)?$", RegexOptions.CultureInvariant);

	static readonly Regex Launched = new(@"launched (\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", RegexOptions.CultureInvariant);

	/// <summary>"2026-07-20_09-34-11", or with the crash suffix when the session crashed.</summary>
	public static string FolderName(DateTime started, SessionEnd end)
	{
		var stamp = started.ToString(StampFormat, CultureInfo.InvariantCulture);
		// The crash suffix comes before any uniqueness suffix, matching the order the regex
		// expects.
		return end == SessionEnd.Crashed ? stamp + CrashedSuffix : stamp;
	}

	/// <summary>Two logs with the same start second are possible; "-2", "-3"... keep them both.</summary>
	public static string Unique(string name, Func<string, bool> taken)
	{
		if (!taken(name))
		{
			return name;
		}
		// Loops until a free name turns up; it will not end if taken always returns true.
		for (var n = 2; ; n++)
		{
			var candidate = name + "-" + n;
			if (!taken(candidate))
			{
				return candidate;
			}
		}
	}

	/// <summary>True only for names this class could have produced - the oldest-first delete list must never reach anything else.</summary>
	public static bool IsSessionFolder(string name) => name != null && SessionFolder.IsMatch(name);

	/// <summary>The oldest session folders beyond the newest <paramref name="keep"/>.</summary>
	public static IReadOnlyList<string> Expired(IEnumerable<string> folders, int keep)
	{
		// Sorts by the stamp prefix alone so "-CRASHED" and "-2" never change the time order; ties
		// fall back to the full name.
		var sorted = folders.Where(IsSessionFolder).OrderBy(name => name[..StampFormat.Length], StringComparer.Ordinal).ThenBy(name => name, StringComparer.Ordinal).ToList();
		// A negative keep counts as zero, which expires every session folder.
		var excess = sorted.Count - Math.Max(0, keep);
		return excess <= 0 ? new List<string>() : sorted.GetRange(0, excess);
	}

	/// <summary>Clean when either text carries the marker, crashed when either has text, else unknown.</summary>
	public static SessionEnd Judge(string? diagnostics, string? note) =>
		HasCleanExit(diagnostics) || HasCleanExit(note)
			? SessionEnd.Clean
			: string.IsNullOrEmpty(diagnostics) && string.IsNullOrEmpty(note) ? SessionEnd.Unknown : SessionEnd.Crashed;

	/// <summary>Exact match only - a fuller sentence must not count as the marker.</summary>
	public static bool HasCleanExit(string? text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			// Also accepts the marker after a "# [+...]" prefix, as long as nothing follows it.
			if (line == CleanExitMarker || line.StartsWith("# [+", StringComparison.Ordinal) && line.EndsWith("] " + CleanExitMarker, StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>The real-clock start of the log, when it has one to give.</summary>
	public static DateTime? LaunchedAt(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		var match = Launched.Match(text);
		// A line whose date does not parse gives null rather than throwing.
		return match.Success && DateTime.TryParseExact(match.Groups[1].Value, LaunchedFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null;
	}
}
