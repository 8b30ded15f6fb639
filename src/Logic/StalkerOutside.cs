namespace Overtime.Logic;


/// <summary>A place the chaser can be put.</summary>
public readonly struct StalkerSpot
{
    public StalkerSpot(StalkerSpotKind kind, double x, double y, double z)
    {
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
    }

    public StalkerSpotKind Kind { get; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>What a thing it can be chasing looks like from here.</summary>
public readonly struct Chasee
{
    public Chasee(int id, double x, double z, bool downed, bool dead, bool hidden)
    {
        Id = id;
        X = x;
        Z = z;
        Downed = downed;
        Dead = dead;
        Hidden = hidden;
    }

    public int Id { get; }
    public double X { get; }
    public double Z { get; }
    public bool Downed { get; }
    public bool Dead { get; }
    public bool Hidden { get; }

    /// <summary>Neither downed, dead nor hidden.</summary>
    public bool CanBeChased => !Downed && !Dead && !Hidden;
}

/// <summary>
/// What the host's clock says about one player's night, by the time it is asked.
/// </summary>
public readonly struct StalkerState
{
    public StalkerState(double secondsOut, double chaseSeconds, double damageTaken, double secondsWithoutTarget, bool huntDue, bool huntCame, bool nightOver, bool downedItsOnly = false)
    {
        // Downed-its-only defaults to false, so callers that leave it out get the ordinary state.
        DownedItsOnly = downedItsOnly;
        SecondsOut = secondsOut;
        ChaseSeconds = chaseSeconds;
        DamageTaken = damageTaken;
        SecondsWithoutTarget = secondsWithoutTarget;
        HuntDue = huntDue;
        HuntCame = huntCame;
        NightOver = nightOver;
    }

    public double SecondsOut { get; }

    public double ChaseSeconds { get; }

    public double DamageTaken { get; }

    public double SecondsWithoutTarget { get; }

    public bool HuntDue { get; }

    public bool HuntCame { get; }

    public bool NightOver { get; }

    public bool DownedItsOnly { get; }
}

/// <summary>The night's own part of a night, fixed before it opens.</summary>
public sealed class StalkerNightPlan
{
    public StalkerNightPlan(bool comes, double dueShare, double chaseSeconds, double previewSeconds)
    {
        Comes = comes;
        DueShare = dueShare;
        ChaseSeconds = chaseSeconds;
        PreviewSeconds = previewSeconds;
    }

    public bool Comes { get; }

    /// <summary>Into the night, when it would come - only read when <see cref="Comes"/> is true.</summary>
    public double DueShare { get; }

    public double ChaseSeconds { get; }

    public double PreviewSeconds { get; }
}
