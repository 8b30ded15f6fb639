namespace Overtime.Logic;

/// <summary>One held monster: its kind, the spawn point it comes from, and how many seconds after the hunt's start.</summary>
public sealed class Arrival
{
    public Arrival(int kind, int point, double delay)
    {
        Kind = kind;
        Point = point;
        Delay = delay;
    }

    public int Kind { get; }

    /// <summary>An index into the hunt's spawn points.</summary>
    public int Point { get; }

    public double Delay { get; }
}
