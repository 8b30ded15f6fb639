namespace Overtime.Logic;

using System;

/// <summary>
/// One sample of the state between the clock-in and the night's first occurrence.
/// </summary>
public readonly struct NightStartSample
{
    public NightStartSample(
        double seconds,
        bool nightScene,
        bool clockedIn,
        double firstOccurrenceDelay,
        bool startedDay,
        int occurrence,
        int completed,
        bool scheduled,
        bool huntActive,
        bool cutscene)
    {
        Seconds = seconds;
        NightScene = nightScene;
        ClockedIn = clockedIn;
        FirstOccurrenceDelay = firstOccurrenceDelay;
        StartedDay = startedDay;
        Occurrence = occurrence;
        Completed = completed;
        Scheduled = scheduled;
        HuntActive = huntActive;
        Cutscene = cutscene;
    }

    public double Seconds { get; }

    /// <summary>True while the night scene is loaded.</summary>
    public bool NightScene { get; }

    /// <summary>The guard has been put on the clock.</summary>
    public bool ClockedIn { get; }

    /// <summary>How long after the clock-in the night's first occurrence is due.</summary>
    public double FirstOccurrenceDelay { get; }

    /// <summary>The night's own first occurrence has run before this sample.</summary>
    public bool StartedDay { get; }

    public int Occurrence { get; }
    public int Completed { get; }

    /// <summary>The scheduler is running, whatever is due next.</summary>
    public bool Scheduled { get; }

    public bool HuntActive { get; }
    public bool Cutscene { get; }
}

/// <summary>
/// Watches the clock-in to night-start gap from outside, the way <see cref="NightStallWatch"/> does
/// once work has begun.
///
/// A night that never reaches its first occurrence within its delay plus the grace is reported
/// once for recovery.
/// </summary>
public sealed class NightStartWatch
{
    /// <summary>Beyond the first occurrence's own delay, to allow for a slow load.</summary>
    public const double DefaultGraceSeconds = 60.0;

    private readonly double _grace;
    private bool _counting;
    private double _since;
    private bool _started;
    private bool _recovered;

    public NightStartWatch(double graceSeconds = DefaultGraceSeconds)
    {
        _grace = graceSeconds > 0 ? graceSeconds : DefaultGraceSeconds;
    }

    /// <summary>Seconds the gap has lasted.</summary>
    public double Waiting { get; private set; }

    public void Reset()
    {
        _counting = false;
        _started = false;
        _recovered = false;
        Waiting = 0.0;
    }

    public NightStartVerdict Observe(NightStartSample sample)
    {
        if (!sample.NightScene)
        {
            // Leaving the night scene forgets everything, including a recovery already reported.
            Reset();
            return NightStartVerdict.Quiet;
        }

        if (sample.StartedDay || sample.Occurrence > 0 || sample.Completed > 0)
        {
            // Stays true until Reset, so a later sample showing no occurrence does not start
            // counting again.
            _started = true;
        }

        if (_started || _recovered || !sample.ClockedIn)
        {
            _counting = false;
            Waiting = 0.0;
            return NightStartVerdict.Quiet;
        }

        // A running scheduler, hunt or cutscene keeps the clock at zero; the gap is only timed
        // while none of them holds.
        if (!_counting || sample.Scheduled || sample.HuntActive || sample.Cutscene)
        {
            _counting = true;
            _since = sample.Seconds;
            Waiting = 0.0;
            return NightStartVerdict.Quiet;
        }

        Waiting = sample.Seconds - _since;
        // A negative delay counts as zero: a delay of 30 with the default grace recovers after 90
        // seconds.
        double limit = Math.Max(0.0, sample.FirstOccurrenceDelay) + _grace;
        if (Waiting < limit)
        {
            return NightStartVerdict.Quiet;
        }

        // Recovery is asked for once per night scene; only Reset clears it.
        _recovered = true;
        return NightStartVerdict.Recover;
    }
}
