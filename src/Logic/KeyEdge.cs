namespace Overtime.Logic;

/// <summary>
/// Turns a key's held state, read once a tick, into a single press: true only on the tick the key
/// goes from up to down.
/// </summary>
public sealed class KeyEdge
{
    private bool _wasDown;

    /// <summary>True when the key is held now and was not on the last read.</summary>
    public bool WentDown(bool held)
    {
        bool pressed = held && !_wasDown;
        _wasDown = held;
        return pressed;
    }

    /// <summary>
    /// Counts the key as already held, so a key that is down at this moment (after a rebind, or
    /// when reading starts) must be let go before it can press again.
    /// </summary>
    public void Suppress()
    {
        _wasDown = true;
    }
}
