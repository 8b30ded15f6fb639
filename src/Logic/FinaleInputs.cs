using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>Everything the finale reads, bundled so one record can be handed over.</summary>
public sealed class FinaleInputs
{
    /// <summary>The night the finale is written for.</summary>
    public int Night { get; init; } = FinalePlanner.FinaleNight;

    /// <summary>The run's memory as it stands the night the finale is written.</summary>
    public RunRecord Run { get; init; } = new RunRecord();

    /// <summary>The flags that turn a whole layer off.</summary>
    public bool PeopleOn { get; init; } = true;
    public bool CallsOn { get; init; } = true;
    public bool ReviewsOn { get; init; } = true;

    /// <summary>
    /// Defaults of 2 and 3 hold when the caller sets neither.
    /// </summary>
    public int MostVisitors { get; init; } = FinalePlanner.DefaultVisitors;

    public int EpilogueReviews { get; init; } = FinalePlanner.DefaultEpilogueReviews;

    /// <summary>The named faces this arc wrote.</summary>
    public IReadOnlyList<ArcCallback> ArcCallbacks { get; init; } = Array.Empty<ArcCallback>();

    /// <summary>
    /// Left null unless supplied; whoever reads them has to handle the null.
    /// </summary>
    public Func<string, bool> Met { get; init; } = null;
    public Func<string, bool> Dead { get; init; } = null;
    public Func<string, bool> Rang { get; init; } = null;

    /// <summary>
    /// Defaults to zero unless supplied.
    /// </summary>
    public ulong SaveStream { get; init; } = 0;
}
