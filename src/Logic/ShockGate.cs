namespace Overtime.Logic;

using System.Collections.Generic;

/// <summary>
/// Lets the targeted shock of a flame through once per holder per burst, and no more
/// often than the cooldown.
/// </summary>
public sealed class ShockGate
{
    /// <summary>How long must pass before a holder can be shocked again.</summary>
    public const double Cooldown = 8.0;

    /// <summary>Whether this holder may be shocked now for this burst.</summary>
    public bool Allow(int holder, int burst, double now)
    {
        // A holder is refused for a second shock in the same burst, and for 8 seconds after any
        // shock, whichever burst it is.
        if (_seen.TryGetValue(holder, out (int Burst, double At) last)
            && (last.Burst == burst || now - last.At < Cooldown))
        {
            return false;
        }

        // Only allowed shocks are recorded, so refused attempts do not extend the cooldown.
        _seen[holder] = (burst, now);
        return true;
    }

    /// <summary>Forgotten for a new night.</summary>
    public void Clear() => _seen.Clear();

    private readonly Dictionary<int, (int Burst, double At)> _seen = new();
}
