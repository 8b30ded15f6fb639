using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Surprises;

// One thing the game can be made to do to everybody at once, with its weight and whether it can
// happen right now.
internal sealed class Surprise
{
    public Surprise(string id, int weight, Func<bool> possible, Action perform)
    {
        Id = id;
        Weight = weight;
        Possible = possible;
        Perform = perform;
    }

    public string Id { get; }
    public int Weight { get; }
    public Func<bool> Possible { get; }
    public Action Perform { get; }
}

// What the moments can do, and which of them can run just now.
internal sealed class SurpriseCatalogue
{
    private readonly Func<bool> _cowAllowed;    // the Cow Behaviour toggle
    private readonly Func<bool> _wanderAllowed; // the Wandering Customers toggle
    private readonly Func<bool> _spinAllowed;   // the Spin Wheel Surprises toggle
    private readonly Surprise[] _all;

    // Found at first use and forgotten by `Rescan` at each new night, since each lives in a scene.
    private Telephone? _telephone;
    private DumpsterMonster? _dumpster;
    private CheatsMenu? _spawner;
    private SpinWheelManager? _wheel;

    public SurpriseCatalogue(Func<bool> cowAllowed, Func<bool> spinAllowed, Func<bool> wanderAllowed)
    {
        _cowAllowed = cowAllowed;
        _wanderAllowed = wanderAllowed;
        _spinAllowed = spinAllowed;
        _all = new[]
        {
            new Surprise("the phone", 3, () => Phone() != null, RingPhone),
            new Surprise("the thing in the dumpster", 3, () => DumpsterTargets().Count > 0, MoveDumpster),
            new Surprise("a customer who forgot why they came in", 4, () => _wanderAllowed() && CanWander(), SetSomebodyWandering),
            new Surprise("the cow", 2, CowPossible, SpawnCow),
            new Surprise("a second coin", 1, SpinPossible, SpawnToken),
        };
    }

    public void Rescan()
    {
        _telephone = null;
        _dumpster = null;
        _spawner = null;
        _wheel = null;
    }

    // Worked out each time an opportunity comes round, so only what is possible right then is
    // offered.
    public List<MomentOption> Eligible()
    {
        var options = new List<MomentOption>(_all.Length);
        foreach (var surprise in _all)
        {
            if (surprise.Possible())
            {
                options.Add(new MomentOption(surprise.Id, surprise.Weight));
            }
        }
        return options;
    }

    public bool Perform(string id)
    {
        foreach (var surprise in _all)
        {
            // Matched by Id, so ids must stay distinct or only the first one with a given id can
            // run.
            if (surprise.Id == id)
            {
                surprise.Perform();
                return true;
            }
        }
        return false;
    }

    private Telephone? Phone()
    {
        if (_telephone == null) _telephone = UnityEngine.Object.FindObjectOfType<Telephone>();
        return _telephone;
    }

    private void RingPhone() => Phone()?.Rpc_ActuallyPlayTelephoneChatterAudio();

    /// <summary>
    /// A monster with no positions array counts as absent, so DumpsterTargets can index it without
    /// checking.
    /// </summary>
    private DumpsterMonster? Dumpster()
    {
        if (_dumpster == null) _dumpster = UnityEngine.Object.FindObjectOfType<DumpsterMonster>();
        return _dumpster != null && _dumpster.positions != null ? _dumpster : null;
    }

    // The positions the night's path allows, less any the monster does not have.
    private List<int> DumpsterTargets()
    {
        var day = CurrentDayManager.Instance;
        var monster = Dumpster();
        if (day == null || monster == null)
        {
            return new List<int>();
        }

        var targets = Logic.DumpsterPath.Targets(day.curDay, day.curOccurrence, day.endlessMode);
        // Drops targets past the end of the monster's positions; for example, with 3 positions,
        // target 3 and above are removed.
        targets.RemoveAll(position => position >= monster.positions.Length);
        return targets;
    }

    private void MoveDumpster()
    {
        var position = Logic.DumpsterPath.Choose(DumpsterTargets(), UnityEngine.Random.value);
        // Choose returns a negative value when there is nothing to choose, and then nothing moves.
        if (position >= 0)
        {
            Dumpster()?.SetPosition(position);
        }
    }

    // A browsing customer who is not leaving, not a thief, not already wandering, and whose
    // state this machine holds.
    private static StoreBrowseBehaviour? Wanderer()
    {
        var store = StoreManager.Instance;
        var browsers = store == null ? null : store.currentBrowsingNPCs;
        if (browsers == null || browsers.Count == 0)
        {
            return null;
        }

        // A random start, so the same customer isn't the one who becomes absent-minded every shift.
        var start = UnityEngine.Random.Range(0, browsers.Count);
        for (var i = 0; i < browsers.Count; i++)
        {
            var npc = browsers[(start + i) % browsers.Count];
            var browse = npc == null ? null : npc.GetComponent<StoreBrowseBehaviour>();
            // HasStateAuthority is required because setting the flag only sticks where this
            // machine owns the customer's state.
            if (browse != null && !browse.leaving && !browse.isThief && !browse.wanderAroundAimlessly && browse.HasStateAuthority)
            {
                return browse;
            }
        }
        return null;
    }

    private static bool CanWander() => Wanderer() != null;

    /// <summary>
    /// A new search, not the customer found by CanWander, so it may pick someone else or find
    /// nobody.
    /// </summary>
    private static void SetSomebodyWandering()
    {
        var browse = Wanderer();
        if (browse != null)
        {
            browse.wanderAroundAimlessly = true;
        }
    }

    private CheatsMenu? Spawner()
    {
        if (_spawner == null) _spawner = UnityEngine.Object.FindObjectOfType<CheatsMenu>();
        return _spawner;
    }

    private bool CowPossible()
    {
        var day = CurrentDayManager.Instance;
        return _cowAllowed() && day != null && day.cow != null && CowMetInThisSave() && Spawner() != null;
    }

    // Only for a save slot that has already seen the cow.
    private static bool CowMetInThisSave() =>
        CowSighting.Seen(PlayerPrefs.GetInt(CowSighting.KeyFor(SaveManager.CurrentSaveSlot), 0));

    private void SpawnCow() => Spawner()?.Rpc_SpawnCow();

    private SpinWheelManager? Wheel()
    {
        if (_wheel == null) _wheel = UnityEngine.Object.FindObjectOfType<SpinWheelManager>();
        return _wheel;
    }

    private bool SpinPossible()
    {
        var wheel = Wheel();
        return _spinAllowed() && wheel != null && !wheel.spinning && WheelSpunInThisSave();
    }

    // Only for a save slot where the wheel has really been spun.
    private static bool WheelSpunInThisSave() =>
        WheelSpun.Seen(PlayerPrefs.GetInt(WheelSpun.KeyFor(SaveManager.CurrentSaveSlot), 0));

    private void SpawnToken() => Wheel()?.Rpc_SpawnToken();
}
