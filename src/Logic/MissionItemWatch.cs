namespace Overtime.Logic;

/// <summary>
/// Watches one mission item (the shrine's bucket) once a second while the shrine still needs it.
/// The item is lost when it is neither lying in the world nor in anybody's hands for longer than
/// <see cref="GraceSeconds"/>: one picked up that never reached any hands is put back where it was
/// picked up, one that left somebody's hands without being poured comes back where the game first
/// put it. After <see cref="Ceiling"/> returns the watch leaves it alone.
/// </summary>
public sealed class MissionItemWatch
{
    /// <summary>How long the item may be nowhere before it counts as lost: a pickup travels a moment.</summary>
    public const double GraceSeconds = 3.0;

    public const int Ceiling = 5;

    private Vec3? _home;
    private Vec3? _pickedAt;
    private bool _held;
    private bool _poured;
    private double? _missingSince;

    /// <summary>How many times the item came back since the last reset.</summary>
    public int Returned { get; private set; }

    public MissionItemDecision Look(bool needed, int lying, Vec3 at, int held, double now)
    {
        if (!needed)
        {
            // A shrine that needs nothing more ends the trip; where the item lives stays known.
            Trip();
            return MissionItemDecision.Nothing;
        }
        if (lying > 0)
        {
            // The first place the item is seen lying is where the game put it.
            _home ??= at;
            Trip();
            return MissionItemDecision.Nothing;
        }
        if (held > 0)
        {
            _held = true;
            _missingSince = null;
            return MissionItemDecision.Nothing;
        }
        if (Returned >= Ceiling || _poured) return MissionItemDecision.Nothing;

        _missingSince ??= now;
        if (now - _missingSince.Value < GraceSeconds) return MissionItemDecision.Nothing;

        if (_held)
        {
            Vec3? where = _home ?? _pickedAt;
            return where == null ? MissionItemDecision.Nothing : new MissionItemDecision(MissionItemCall.Respawn, where.Value);
        }
        return _pickedAt == null
            ? MissionItemDecision.Nothing
            : new MissionItemDecision(MissionItemCall.PutBack, _pickedAt.Value);
    }

    /// <summary>The item was picked up here: a new trip starts.</summary>
    public void PickedUp(Vec3 at)
    {
        _pickedAt = at;
        _held = false;
        _poured = false;
        _missingSince = null;
    }

    /// <summary>The item was used on the shrine, so its going is no loss.</summary>
    public void Poured(double now)
    {
        _poured = true;
        _missingSince = null;
    }

    /// <summary>The item was put back: one more return, and the trip is over.</summary>
    public void CameBack()
    {
        Returned++;
        Trip();
    }

    public void Reset()
    {
        Trip();
        _home = null;
        Returned = 0;
    }

    private void Trip()
    {
        _pickedAt = null;
        _held = false;
        _poured = false;
        _missingSince = null;
    }
}
