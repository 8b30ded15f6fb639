namespace Overtime.Logic;


/// <summary>
/// One plain observation of the night. Everything a watch needs to compare is here, so the watcher
/// carries no dependency on the state class.
/// </summary>
public readonly struct NightSample
{
    public NightSample(
        double seconds,
        int occurrence,
        int completed,
        int npcsSpawned,
        int carsSpawned,
        bool nightRunning,
        bool huntActive,
        bool everyoneUp,
        bool cutscene)
    {
        Seconds = seconds;
        Occurrence = occurrence;
        Completed = completed;
        NpcsSpawned = npcsSpawned;
        CarsSpawned = carsSpawned;
        NightRunning = nightRunning;
        HuntActive = huntActive;
        EveryoneUp = everyoneUp;
        Cutscene = cutscene;
    }

    public double Seconds { get; }

    /// <summary>How many occurrences the round's script has reached.</summary>
    public int Occurrence { get; }

    /// <summary>How many occurrences have completed.</summary>
    public int Completed { get; }

    public int NpcsSpawned { get; }
    public int CarsSpawned { get; }

    /// <summary>False between armed periods.</summary>
    public bool NightRunning { get; }

    public bool HuntActive { get; }

    /// <summary>True once everyone is up, so spawning is live.</summary>
    public bool EveryoneUp { get; }

    /// <summary>A cutscene is still running.</summary>
    public bool Cutscene { get; }
}

/// <summary>
/// The shift's watch: fires once when the night has made no progress for the window while it is
/// running, not hunting, fully up and showing no cutscene. The window is wall time.
///
/// Any progress, or any of those conditions lapsing, starts the window over from that sample.
/// </summary>
public sealed class NightStallWatch
{
    public const double DefaultWindowSeconds = 300.0;

    private readonly double _window;
    private bool _primed;
    private int _occurrence;
    private int _completed;
    private int _npcs;
    private int _cars;
    private double _since;
    private bool _reported;

    public NightStallWatch(double windowSeconds = DefaultWindowSeconds)
    {
        _window = windowSeconds > 0 ? windowSeconds : DefaultWindowSeconds;
    }

    /// <summary>Seconds of the current quiet window.</summary>
    public double Stuck { get; private set; }

    /// <summary>True once this run has reported its one stall.</summary>
    public bool Reported => _reported;

    public void Reset()
    {
        _primed = false;
        _reported = false;
        Stuck = 0.0;
    }

    public StallVerdict Observe(NightSample sample)
    {
        // The first sample after Reset only primes; it can never count as progress.
        bool progressed = _primed &&
            (sample.Occurrence != _occurrence ||
             sample.Completed != _completed ||
             sample.NpcsSpawned != _npcs ||
             sample.CarsSpawned != _cars);

        if (!_primed || progressed)
        {
            _primed = true;
            _occurrence = sample.Occurrence;
            _completed = sample.Completed;
            _npcs = sample.NpcsSpawned;
            _cars = sample.CarsSpawned;
            _since = sample.Seconds;
            Stuck = 0.0;

            // A stall reported once answers Moved on the next progress, and the watch may then
            // report again.
            if (progressed && _reported)
            {
                // It moved on its own after all: say so.
                _reported = false;
                return StallVerdict.Moved;
            }

            return StallVerdict.Quiet;
        }

        // Any blocking condition restarts the window, so five minutes split by one cutscene never
        // fires.
        if (!sample.NightRunning || sample.HuntActive || !sample.EveryoneUp || sample.Cutscene)
        {
            // Between periods, hunting, not everyone up, or showing something: not a stall, and
            // the window starts over.
            _since = sample.Seconds;
            Stuck = 0.0;
            return StallVerdict.Quiet;
        }

        // Wall time from the window's start; with the default, a sample 300 seconds later fires
        // once.
        Stuck = sample.Seconds - _since;
        if (_reported || Stuck < _window)
        {
            return StallVerdict.Quiet;
        }

        _reported = true;
        return StallVerdict.Stalled;
    }
}
