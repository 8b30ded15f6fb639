using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// Detailed log file with timestamps and everything logged since launch.
///
/// Every ModuleLog line is mirrored here once the file is open. Each line
/// is also kept in a small ring of the newest lines, and the ledger counts
/// what each module logged.
/// </summary>
internal static class Diagnostics
{
    public const string FileName = "Overtime-diagnostics.log";

    private static readonly DiagnosticsLedger Ledger = new(5000);
    private static readonly ActionTrail Trail = new(8);

    private static readonly Stopwatch Clock = new();
    private static StreamWriter _writer;
    private static readonly object Gate = new();
    private static readonly DiagnosticsRing Newest = new(20);

    public static bool On => _writer != null;

    /// <summary>The file being written, for telling the player where to look.</summary>
    public static string Path { get; private set; }

    /// <summary>
    /// Opens the file, subscribes it to the ModuleLog mirror and writes
    /// the header lines.
    /// </summary>
    public static void Start(string directory, IEnumerable<string> header)
    {
        // Stop runs first so a second Start writes the old file's summary and closes it.
        Stop();
        try
        {
            Path = System.IO.Path.Combine(directory, FileName);
            // Truncated: the crash folder has already taken the last
            // session's copy at launch.
            _writer = new StreamWriter(Path, append: false) { AutoFlush = true };
        }
        catch (Exception ex)
        {
            _writer = null;
            Overtime.Core.Log.For("Diagnostics").Warning($"could not open {Path}: {ex.Message}");
            return;
        }

        Clock.Restart();
        // The mirror is set only once the writer is open, so ModuleLog lines are never sent to a
        // file that does not exist.
        Overtime.Core.Log.Mirror(new Sink());

        foreach (string line in header ?? Array.Empty<string>())
            Marker(line);
    }

    /// <summary>The most recent lines, oldest first, for the F7 overlay.</summary>
    public static IReadOnlyList<string> Recent(int count)
    {
        IReadOnlyList<DiagnosticEntry> all = Ledger.Entries;
        // A count larger than the ledger returns every entry, and a count of 0 or less returns
        // none.
        int from = Math.Max(0, all.Count - count);
        var lines = new List<string>(all.Count - from);
        for (int i = from; i < all.Count; i++)
            lines.Add(all[i].Format());
        return lines;
    }

    /// <summary>
    /// What the ledger counted since launch.
    /// </summary>
    public static IEnumerable<string> Counts() => Ledger.Summary("since launch");

    /// <summary>
    /// Declares a module the ledger should expect to see lines from.
    /// </summary>
    public static void Expect(string module) => Ledger.Expect(module);

    /// <summary>
    /// One stamped line, which is both how the header goes in and how feature
    /// code writes.
    /// </summary>
    public static void Marker(string text)
    {
        string line = Stamp() + text;
        Newest.Add(line);
        Write(line);
    }

    /// <summary>
    /// The newest lines the ring still holds, oldest first.
    /// </summary>
    public static IReadOnlyList<string> Breadcrumbs() => Newest.Snapshot();

    /// <summary>
    /// A multi-line table under one stamp and a gutter: the first line carries
    /// the elapsed time and every line after it uses the same width, so a
    /// table reads as one event rather than three timestamped ones. Nothing
    /// is formatted when the file is not open.
    /// </summary>
    public static void Block(IEnumerable<string> lines)
    {
        // With the file closed the block goes nowhere, so nothing is formatted.
        if (!On) return;
        bool first = true;
        var block = new StringBuilder();
        foreach (string line in lines)
        {
            // The gutter is 4 characters, narrower than the stamp.
            block.Append(first ? Stamp() : "#   ").Append(line).Append(Environment.NewLine);
            first = false;
        }
        if (block.Length > 0)
            Write(block.ToString(0, block.Length - Environment.NewLine.Length));
    }

    /// <summary>
    /// The seconds are padded to 7 characters, e.g. "# [+   12.3s] ", so lines stay aligned up to
    /// 99999.9 seconds.
    /// </summary>
    private static string Stamp() => $"# [+{Seconds.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(7)}s] ";

    /// <summary>Notes an action on the trail, with the current night.</summary>
    public static void Doing(string what)
    {
        if (On) Marker(Trail.Note(GameRefs.CurrentNight, what));
    }

    public static void NightStarted(int night)
    {
        // The first night since the last session ended opens a session.
        if (_sessionFrom == null) { _sessionFrom = Ledger.CountsNow(); Marker("session started"); }
        Marker("night " + night + " started");
    }

    /// <summary>
    /// What the whole session did, appended once when play ends: the last
    /// actions on the trail, then the ledger counted over the session.
    /// </summary>
    public static void SessionEnded()
    {
        if (!On) return;
        Marker("session ended");
        // Trail lines go straight to Write, so they skip the stamp and the newest-lines ring.
        foreach (string line in Trail.Last) Write("#   last: " + line);
        if (_sessionFrom != null)
            foreach (string line in Ledger.SummarySince(_sessionFrom, "this session"))
                Write("#   " + line);
        _sessionFrom = null;     // the next night opens a session of its own
    }

    // The ledger's counts when the session started.
    private static Dictionary<string, int[]> _sessionFrom;

    /// <summary>
    /// The summary is appended first: once the mirror is unsubscribed, a late
    /// log line no longer reaches the file. Safe to call repeatedly, and a
    /// no-op when the file was never opened.
    /// </summary>
    public static void Stop()
    {
        if (!On) return;
        // Written while the mirror is still subscribed and before the writer is disposed.
        foreach (string line in Ledger.Summary("since launch"))
            Write("#   " + line);
        Overtime.Core.Log.Mirror(null);
        lock (Gate)
        {
            try { _writer.Dispose(); } catch (Exception) { }
            _writer = null;
        }
        Ledger.Clear();
        _sessionFrom = null;
    }

    private static double Seconds => Clock.Elapsed.TotalSeconds;

    private static void Write(string line)
    {
        lock (Gate)
        {
            // A line that arrives after Stop is dropped rather than written to a disposed writer.
            if (_writer == null) return;
            // A failed write is swallowed, so logging can never throw into the caller.
            try { _writer.WriteLine(line); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The mirror's end: each record goes to the ledger, the ring and the file.
    /// </summary>
    private sealed class Sink : IMirrorSink
    {
        public void Mirror(OvertimeLogLevel level, string module, string message)
        {
            // One timestamp serves both the ledger and the formatted line, so the two agree.
            var entry = new DiagnosticEntry(Seconds, level, module, message);
            Ledger.Note(entry.Seconds, level, module, message);
            string line = entry.Format();
            Newest.Add(line);
            Write(line);
        }
    }
}
