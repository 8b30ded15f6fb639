namespace Overtime.Logic;

/// <summary>The facts a moment is decided from, read the way the game is at the instant it asks.</summary>
public readonly struct NightMoment
{
    public NightMoment(float secondsIntoNight, bool nightRunning, bool huntActive, bool reportShowing)
    {
        SecondsIntoNight = secondsIntoNight;
        NightRunning = nightRunning;
        HuntActive = huntActive;
        ReportShowing = reportShowing;
    }

    /// <summary>Seconds since the night was noted.</summary>
    public float SecondsIntoNight { get; }

    public bool NightRunning { get; }

    public bool HuntActive { get; }

    /// <summary>The end of night report is on screen.</summary>
    public bool ReportShowing { get; }
}
