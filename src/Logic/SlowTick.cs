namespace Overtime.Logic;

/// <summary>
/// A one-shot-per-interval gate that re-arms itself when the clock it
/// watches moves backward, as it does when a fresh night restarts it.
/// </summary>
public sealed class SlowTick
{
    /// <summary>Seconds between checks.</summary>
    public const float IntervalSeconds = 0.016f;

    /// <summary>
    /// Starting at the minimum makes the first call due.
    /// </summary>
    private float _dueAt = float.MinValue;

    /// <summary>
    /// True once per interval on the clock handed in. A backward step
    /// re-arms the check for the new clock.
    /// </summary>
    public bool Due(float unscaledTime)
    {
        // A drop of one interval or less is not treated as a restart, so small jitter just waits
        // for the existing due time.
        if (unscaledTime < _dueAt - IntervalSeconds)
        {
            // The clock moved back by more than one interval.
            _dueAt = unscaledTime;
        }

        // A restart sets due to now, so this check passes and the call right after a restart
        // returns true.
        if (unscaledTime < _dueAt)
        {
            return false;
        }

        _dueAt = unscaledTime + IntervalSeconds;
        return true;
    }
}
