using System;

namespace Overtime.Logic;

/// <summary>
/// Everything that turns a Consequence event into a night that has to be played.
/// </summary>
public sealed class EchoNight
{
    public int Night { get; init; }

    public bool Endless { get; init; }

    public bool EndlessKept { get; init; }

    /// <summary>
    /// Each instance gets its own settings object unless one is supplied.
    /// </summary>
    public ConsequenceSettings Settings { get; init; } = new ConsequenceSettings();

    public bool Story { get; init; } = true;

    public bool PeopleOn { get; init; } = true;

    public bool CallsOn { get; init; } = true;

    public bool ReviewsOn { get; init; } = true;

    public ulong NightSeed { get; init; }

    public ulong SaveStream { get; init; }

    /// <summary>
    /// Dead and Met have no default and are null unless set in the initializer.
    /// </summary>
    public Func<string, bool> Dead { get; init; }

    public Func<string, bool> Met { get; init; }
}

/// <summary>
/// One piece of what a night owes last night's tally.
/// </summary>
public sealed class Echo
{
    public string Id { get; init; }
    public EchoKind Kind { get; init; }

    /// <summary>
    /// One echo can hold several channels. EchoPlan takes the first echo whose bits overlap the
    /// channel asked for.
    /// </summary>
    public EchoChannel Channels { get; init; }

    public int CauseNight { get; init; }
    public string Cause { get; init; }

    public CustomerSpec? Customer { get; init; }

    public string CopyId { get; init; }

    public string CopyPerson { get; init; }

    public string CallId { get; init; }

    public int PerfectRow { get; init; }

    public int TierRow { get; init; }

    public int FewerCustomers { get; init; }
    public string Summary { get; init; }

    public override string ToString() => Id;
}
