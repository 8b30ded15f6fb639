using System.Globalization;

namespace Overtime.Logic;

/// One Overtime method the main thread was inside when it stalled, and how
/// long, in seconds, it had been in there.
public readonly struct InsideFrame
{
    public InsideFrame(string name, double seconds)
    {
        Name = name;
        Seconds = seconds;
    }

    public string Name { get; }

    public double Seconds { get; }
}

/// Everything the blackbox prints when the main thread stops, gathered first as
/// words and plain numbers so what gets written into the log is decided where
/// it can be tested. There is no Unity object in here: the signature contains
/// no type from UnityEngine, BepInEx or Il2CppInterop, and a test builds one.
public sealed class StallPicture
{
    /// The scene's name, or empty when no scene has loaded
    public string Scene { get; set; }

    /// The day the world stores, 0 before one exists
    public int Night { get; set; }

    /// What the player is doing, from the world's own statuses
    public string Doing { get; set; }

    /// Every Overtime method the catcher was standing in, outermost first
    public IReadOnlyList<InsideFrame> Inside { get; set; }

    /// The most recent Overtime crumbs, oldest first
    public IReadOnlyList<string> Breadcrumbs { get; set; }

    /// The lines Unity wrote to its own log file since the game's version check,
    /// oldest first, exactly as Unity wrote them
    public IReadOnlyList<string> UnityLines { get; set; }

    /// Every plugin the chainloader found, with its version. Null or empty
    /// before the read has happened, which is reported as not read yet
    public IReadOnlyList<string> Plugins { get; set; }
}

/// What the stall recorder writes when the main thread stops, is still stopped,
/// comes back, or is simply alive. A stall line always says where the main
/// thread was, or that nothing had been recorded there.
public static class WatchdogReport
{
    /// Instant format for these lines: invariant, fixed width, the way the
    /// Unity log writes its own
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// The slowest calls a session quotes back, so that one long sitting does
    /// not turn the summary into a list of every call it ever measured
    const int MostSlowCallsNoted = 20;

    /// One stall, first sentence first. Every sentence stands alone, so a
    /// reader who finds one in the middle of a long log needs nothing else to
    /// know what it was.
    public static IEnumerable<string> Stalled(double seconds, DateTime at, StallPicture picture)
    {
        // Each header sentence carries its own duration and timestamp, so a reader landing mid-log
        // can place it without the lines around it.
        yield return "MAIN THREAD STALLED " + Tenths(seconds) + " s (" + Stamp(at) + "), no frame since";
        yield return "scene " + (string.IsNullOrEmpty(picture.Scene) ? "none" : picture.Scene) + ", night " + picture.Night
            + ", player: " + (string.IsNullOrEmpty(picture.Doing) ? "not read yet" : picture.Doing);
        yield return Inside(picture.Inside);

        foreach (string line in Listed("last Overtime lines", picture.Breadcrumbs))
        {
            yield return line;
        }

        foreach (string line in Listed("last Unity lines", picture.UnityLines))
        {
            yield return line;
        }

        yield return picture.Plugins == null || picture.Plugins.Count == 0
            ? "plugins: not read yet"
            : "plugins: " + string.Join(", ", picture.Plugins);
    }

    /// The sentence written again when the stall is still there after another
    /// repeat interval, with where the method has got to. The scene and the
    /// plugins are the same, and a log that repeated them would send a reader
    /// looking for a change that is not there.
    public static IEnumerable<string> StillStalled(double seconds, DateTime at, StallPicture picture)
    {
        yield return "STILL STALLED " + Tenths(seconds) + " s (" + Stamp(at) + ")";
        yield return Inside(picture.Inside);
    }

    public static string Recovered(double seconds, DateTime at)
    {
        return "main thread back after " + Tenths(seconds) + " s (" + Stamp(at) + ")";
    }

    /// The line that says the recorder is still running, with the scene, the
    /// night, the frame rate and the managed memory
    public static string Heartbeat(DateTime at, double uptimeSeconds, string scene, int night, double fps, long managedBytes)
    {
        // Uptime is floored to whole seconds and memory is whole mebibytes by integer division, so
        // 5,000,000 bytes reads as 4 MB.
        return "alive " + Math.Floor(uptimeSeconds).ToString("0", CultureInfo.InvariantCulture)
            + " s at " + at.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            + ", scene " + (string.IsNullOrEmpty(scene) ? "none" : scene)
            + ", night " + night
            + ", " + (double.IsNaN(fps) ? "no frames yet" : Tenths(fps) + " fps")
            + ", " + (managedBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MB managed";
    }

    /// The summary written when the game quits: its worst moments and its
    /// slowest measured calls, so that a session which crashed says what it
    /// looked like before it lost the main thread for good
    public static IEnumerable<string> SessionNote(double peakSeconds, int stalls, double stallSeconds, long slowMilliseconds, IReadOnlyList<string> slowCalls)
    {
        // Example: 1 gives "1 stall", 3 gives "3 stalls"; the threshold is printed to whole
        // seconds.
        yield return "peak stall " + Tenths(peakSeconds) + " s, " + stalls + " stall" + (stalls == 1 ? string.Empty : "s")
            + " of " + stallSeconds.ToString("0", CultureInfo.InvariantCulture) + " s or more";

        if (slowCalls == null || slowCalls.Count == 0)
        {
            yield return "slow calls: none of " + slowMilliseconds + " ms or more";
            yield break;
        }

        yield return "slow calls of " + slowMilliseconds + " ms or more:";

        // Only the first twenty are printed, and the rest are counted in one "and N more" line, so
        // the caller's order decides which ones appear.
        for (int i = 0; i < slowCalls.Count && i < MostSlowCallsNoted; i++)
        {
            yield return "  " + slowCalls[i];
        }

        if (slowCalls.Count > MostSlowCallsNoted)
        {
            yield return "  and " + (slowCalls.Count - MostSlowCallsNoted) + " more";
        }
    }

    /// The world's own words for what the local player is doing, in the place a
    /// log reader looks first, because "stuck in the shop" and "stuck outside"
    /// are different bugs
    public static string Doing(PlayerHold hold, bool typingBoxOpen, bool scannerUp)
    {
        if (!hold.HasPlayer)
        {
            return "no local player";
        }

        List<string> parts = new();
        Add(parts, hold.PlacingPoster, "placing a poster");
        Add(parts, hold.LookingAtShelf, "at a shelf");
        Add(parts, hold.LookingAtComputer, "at the computer");
        Add(parts, scannerUp, "at the ID scanner");
        Add(parts, hold.MenuOpen, "in the customise menu");
        Add(parts, hold.InDialogue, "in dialogue");
        Add(parts, hold.Paused, "paused");
        Add(parts, hold.Stuck, "stuck in a web");
        Add(parts, hold.Dead, "dead");
        Add(parts, hold.Downed, "downed");
        Add(parts, typingBoxOpen, "typing box open");
        return parts.Count == 0 ? "nothing held" : string.Join(", ", parts);
    }

    static string Inside(IReadOnlyList<InsideFrame> frames)
    {
        if (frames == null || frames.Count == 0)
        {
            // An empty list is worded as a positive statement, so a stall line always says where
            // the main thread was.
            return "inside Overtime: no, the main thread is in the game or another mod";
        }

        // Example: two frames print as "A for 1.2 s > B for 0.4 s", outermost first.
        return "inside Overtime: " + string.Join(" > ", frames.Select(f => f.Name + " for " + Tenths(f.Seconds) + " s"));
    }

    static IEnumerable<string> Listed(string title, IReadOnlyList<string> lines)
    {
        if (lines == null || lines.Count == 0)
        {
            yield return title + ": none";
            yield break;
        }

        yield return title + ":";
        foreach (string line in lines)
        {
            yield return "  " + line;
        }
    }

    static void Add(List<string> parts, bool on, string words)
    {
        if (on) parts.Add(words);
    }

    static string Tenths(double value)
    {
        return value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    static string Stamp(DateTime at)
    {
        return at.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }
}

/// The decision part of the stall recorder, with the clock passed in so it can
/// be tested.
///
/// The first stall is reported once it crosses the stall threshold; a main
/// thread that stays away is reported again every repeat interval, and its
/// return is reported too. Every beat that finds nothing new is one compare and
/// a return.
public sealed class StallWatch
{
    readonly double _stallSeconds;
    readonly double _repeatSeconds;
    int _lastBeat;
    double _lastMovedAt;
    double _nextWordAt;
    bool _stalled;

    public StallWatch(double stallSeconds, double repeatSeconds)
    {
        _stallSeconds = stallSeconds;
        _repeatSeconds = repeatSeconds;
    }

    /// How long the main thread has been away, as of the last observation
    public double StalledFor { get; private set; }

    /// The longest away the session has had, whether or not it was a stall
    public double PeakSeconds { get; private set; }

    /// Stalls that crossed the stall threshold, so that a session that scraped
    /// past the threshold and back many times says so in the summary
    public int Stalls { get; private set; }

    /// Whether the stall is on now, as of the last observation
    public bool IsStalled => _stalled;

    /// One call, at an instant the caller reads from an unscaled clock: it
    /// returns the one thing the caller should write, if anything.
    ///
    /// The first observation only sets a baseline with an away of nothing, so
    /// starting the recorder is never read as having stalled. While the beat
    /// has not moved the main thread is away for as long as it has not, and the
    /// sentence is spent again once a stall's turn comes back around.
    public StallNews Observe(int beat, double now)
    {
        // A beat of 0 means none has been taken, so the watch starts only once the main thread has
        // ticked at least once.
        if (beat == 0)
        {
            // No beat has been taken yet, which is no news
            return StallNews.None;
        }

        if (beat != _lastBeat)
        {
            // The first beat seen is a baseline, not a return from being away
            double away = _lastBeat == 0 ? 0 : now - _lastMovedAt;
            PeakSeconds = Math.Max(PeakSeconds, away);

            StallNews news = StallNews.None;
            if (_stalled)
            {
                StalledFor = away;
                news = StallNews.Recovered;
            }

            _lastBeat = beat;
            _lastMovedAt = now;
            // Cleared on every moved beat, so the next stall is counted afresh in Stalls.
            _stalled = false;
            return news;
        }

        StalledFor = now - _lastMovedAt;
        PeakSeconds = Math.Max(PeakSeconds, StalledFor);

        if (!_stalled)
        {
            if (StalledFor < _stallSeconds) return StallNews.None;

            _stalled = true;
            // The first repeat is due one full interval after the stall is reported, not after it
            // began.
            _nextWordAt = now + _repeatSeconds;
            Stalls++;
            return StallNews.Stalled;
        }

        if (now < _nextWordAt) return StallNews.None;

        // Stepped from the previous due time, not from now, so a late observation does not push
        // later repeats back.
        _nextWordAt += _repeatSeconds;
        return StallNews.StillStalled;
    }
}
