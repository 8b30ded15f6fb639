using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Overtime.Logic;

/// <summary>How one hunt comes in: every held monster with its point and delay, and the words for the way in and the timing.</summary>
public sealed class ArrivalPlan
{
    public ArrivalPlan(IReadOnlyList<Arrival> arrivals, string entry, string timing)
    {
        Arrivals = arrivals ?? Array.Empty<Arrival>();
        Entry = entry ?? string.Empty;
        Timing = timing ?? string.Empty;
    }

    /// <summary>Earliest first.</summary>
    public IReadOnlyList<Arrival> Arrivals { get; }

    /// <summary>Where they come in from, as words.</summary>
    public string Entry { get; }

    /// <summary>When they come, as words.</summary>
    public string Timing { get; }

    /// <summary>Each arrival as "kind point after Ns", with the names given for kinds and points.</summary>
    public string Describe(Func<int, string> kindName, Func<int, string> pointName)
    {
        if (Arrivals.Count == 0) return "nothing";
        return string.Join(", ", Arrivals.Select(a =>
            kindName(a.Kind) + " " + pointName(a.Point)
            + (a.Delay < 0.5 ? " at once" : " after " + a.Delay.ToString("0", CultureInfo.InvariantCulture) + "s")));
    }
}
