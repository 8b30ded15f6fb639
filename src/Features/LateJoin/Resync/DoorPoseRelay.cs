using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Fusion;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.LateJoin.Resync;

/// <summary>
/// Keeps a late joiner's doors and barricades in step with the host's: the host reads every
/// door's animator (every Animator Interactable, and the loading bay gate with its lever) and
/// every barricade's planks once a second, and the joiner's copy snaps whatever disagrees back
/// the way the host read it.
/// </summary>
internal sealed class DoorPoseRelay
{
    private readonly ModuleLog _log;
    private List<bool>? _lastBuilt;
    private List<DoorPose>? _lastRead;
    private const string HealFullHealth = "HealFullHealth";
    private readonly List<Entry> _doors = new();
    /// <summary>The barricades in the scene last scanned.</summary>
    private readonly List<Boards> _barricades = new();
    private readonly List<(double Due, Hittable Hittable, float Health)> _healthOwed = new();
    private readonly DoorHealClock _clock = new();
    private double _lastReadAt = double.NegativeInfinity;
    private const double ReadSeconds = 1;
    private string? _scene;
    /// <summary>Saying once that the loading bay gate was not found, not every few seconds.</summary>
    private bool _saidMissingGate;

    public DoorPoseRelay(ModuleLog log)
    {
        _log = log;
    }

    /// <summary>Reset between nights: the last night's doors, barricades and reads do not
    /// carry over.</summary>
    public void NewNight()
    {
        _doors.Clear();
        _barricades.Clear();
        _healthOwed.Clear();
        _scene = null;
        _lastRead = null;
        _lastBuilt = null;
        _clock.Reset();
    }

    public void Detach() => NewNight();

    /// <summary>Whether the door is open, read from its animator's state; unknown when the
    /// animator cannot be read.</summary>
    private static DoorReading Reading(Entry door) => !Usable(door.Animator)
        ? DoorReading.Unknown
        : DoorPoses.Read(door.Works, door.Animator!.GetCurrentAnimatorStateInfo(0).shortNameHash);

    /// <summary>
    /// Every door in the scene whose pose can be read, with its name. A scene's doors are
    /// found once and the rest of the night reads the same objects.
    /// </summary>
    public List<(DoorPose Pose, string Name)> Read()
    {
        Find();
        var poses = new List<(DoorPose, string)>(_doors.Count);
        foreach (var door in _doors)
        {
            var reading = Reading(door);
            if (reading == DoorReading.Unknown) continue;
            poses.Add((new DoorPose(door.Key, reading == DoorReading.Open), door.Name));
        }
        return poses;
    }

    /// <summary>The whole read, only the poses.</summary>
    public static List<DoorPose> Poses(List<(DoorPose Pose, string Name)> read) => read.ConvertAll(entry => entry.Pose);

    /// <summary>The reading, each door by its name.</summary>
    public static List<(string Door, bool Open)> Named(List<(DoorPose Pose, string Name)> read) =>
        read.ConvertAll(entry => (entry.Name, entry.Pose.Open));

    /// <summary>Every barricade in the scene, built or not, with its planks' health.</summary>
    public List<(BarricadePose Pose, string Name)> ReadBarricades()
    {
        Find();
        var poses = new List<(BarricadePose, string)>(_barricades.Count);
        foreach (var boards in _barricades)
        {
            if (boards.Planks == null) continue;
            poses.Add((new BarricadePose(boards.Key, boards.Planks.activeSelf, Health(boards)), boards.Door));
        }
        return poses;
    }

    /// <summary>The whole barricade read, only the poses.</summary>
    public static List<BarricadePose> Poses(List<(BarricadePose Pose, string Name)> read) => read.ConvertAll(entry => entry.Pose);

    /// <summary>The barricade reading, each door by its name.</summary>
    public static List<(string Door, bool Built)> Named(List<(BarricadePose Pose, string Name)> read) =>
        read.ConvertAll(entry => (entry.Name, entry.Pose.Built));

    /// <summary>
    /// Once a second, reads the doors and barricades and tells the clock when they changed;
    /// returns the packet to broadcast when the clock says one is due, otherwise null.
    /// </summary>
    public byte[] HostTick()
    {
        var now = Now();
        HealthOwed(now);

        // A send the clock has asked for comes before the once-a-second read, and it reads fresh,
        // so the packet always carries the state at the moment it goes out, not the state of the
        // last read.
        if (_clock.Pending && _clock.Due(now))
        {
            _clock.Sent(now);
            _lastReadAt = now;
            _lastRead = Poses(Read());
            var barricades = Poses(ReadBarricades());
            _lastBuilt = barricades.ConvertAll(barricade => barricade.Built);
            return DoorPoses.Encode(_lastRead, barricades);
        }

        // Between reads the host does nothing but pay owed health; with ReadSeconds at 1, a tick
        // at 10.4 after a read at 9.8 returns null.
        if (now - _lastReadAt < ReadSeconds) return null!;
        _lastReadAt = now;
        var doors = Poses(Read());
        var boarded = Poses(ReadBarricades()).ConvertAll(barricade => barricade.Built);
        // Only a change against an earlier read counts: the first read after NewNight has nothing
        // to compare with, so it never starts the clock by itself.
        if ((_lastRead != null && !Same(_lastRead, doors)) ||
            (_lastBuilt != null && !_lastBuilt.SequenceEqual(boarded)))
        {
            _clock.Changed(now);
        }
        _lastRead = doors;
        _lastBuilt = boarded;
        return null!;
    }

    /// <summary>
    /// Every barricade that is up placed again through the game's own RPC; planks that were
    /// not at full health have their health sent out again once the placing has run.
    /// </summary>
    public int PlaceAgainThroughTheGame()
    {
        Find();
        var placed = 0;
        foreach (var boards in _barricades)
        {
            if (boards.Planks == null || !boards.Planks.activeSelf || !GameRefs.IsLive(boards.Barricade)) continue;
            boards.Barricade!.Rpc_CMD_Place();
            placed++;
            // Owed a second later rather than this frame, once the placing has run its course.
            if (boards.Hittable != null && boards.Hittable.health < boards.Hittable.maxHealth)
                _healthOwed.Add((Now() + 1.0, boards.Hittable, boards.Hittable.health));
        }
        return placed;
    }

    /// <summary>
    /// Presses, for one joiner only, the doors that need it, through the game's own interact
    /// RPC; the reading is taken at this moment. Returns the line saying which doors were
    /// pressed and which failed.
    /// </summary>
    public string PressForOne(PlayerRef joiner, int playerId, IReadOnlyCollection<string> boarded)
    {
        var runner = GameRefs.Runner;
        Find();
        // Each name once, read from its own door.
        var readings = new List<(string Door, bool Open)>();
        var entries = new Dictionary<string, Entry>();
        foreach (var door in _doors)
        {
            var reading = Reading(door);
            // A name shared by two doors keeps only the first readable one, so the dictionary
            // below never has two doors under one name and every name from LoneFlips can be looked
            // up.
            if (reading == DoorReading.Unknown || entries.ContainsKey(door.Name)) continue;
            readings.Add((door.Name, reading == DoorReading.Open));
            entries[door.Name] = door;
        }
        var pressed = new List<string>();
        var failed = new List<string>();
        foreach (var name in LoneFlips.For(readings, boarded))
        {
            // This assumes LoneFlips only returns names that are in the readings passed to it.
            var press = entries[name].Press!;
            if (runner == null || !GameRefs.IsLive(press)) { failed.Add(name); continue; }
            // The press is made non-interactable while the RPC is sent, and the finally restores
            // the old value even if sending throws.
            var wasInteractable = press.interactable;
            press.interactable = false;
            int sent;
            try { sent = LoneRpcModule.ToOne(joiner, () => press.Rpc_Interact(runner.LocalPlayer)); }
            finally { press.interactable = wasInteractable; }
            (sent > 0 ? pressed : failed).Add(name);
        }
        return LoneFlips.Line(playerId, pressed, failed);
    }

    /// <summary>The names of the barricaded doors.</summary>
    public HashSet<string> Boarded()
    {
        Find();
        var boarded = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var boards in _barricades)
            if (boards.Planks != null && boards.Planks.activeSelf) boarded.Add(boards.Door);
        return boarded;
    }

    /// <summary>
    /// Sends out, through the game's own health change, the health owed to planks placed
    /// again once it is due.
    /// </summary>
    private void HealthOwed(double now)
    {
        // Going backwards lets RemoveAt drop entries without skipping the next one; entries that
        // are not due yet stay for a later tick.
        for (var i = _healthOwed.Count - 1; i >= 0; i--)
        {
            var (due, hittable, health) = _healthOwed[i];
            if (now < due) continue;
            _healthOwed.RemoveAt(i);
            // Planks gone or inactive by then are left alone.
            if (!GameRefs.IsLive(hittable) || !hittable.gameObject.activeInHierarchy) continue;
            // Passing the health recorded before the placing to the game's own change, so the
            // value goes out through the game's path.
            hittable.ChangeHealth(health);
            _log.Verbose($"the planks' health ({health} when they went up again) went out through the game");
        }
    }

    private static bool Same(List<DoorPose> a, List<DoorPose> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!a[i].Equals(b[i])) return false;
        return true;
    }

    /// <summary>
    /// Puts a read back the way the host read it: the animator's own state is snapped where
    /// it disagrees, and nothing else about the door is touched.
    /// </summary>
    public List<string> Apply(IReadOnlyList<DoorPose> host)
    {
        Find();
        var applied = new List<string>();
        var byKey = new Dictionary<uint, bool>();
        // A key sent twice keeps its last pose.
        foreach (var pose in host) byKey[pose.Key] = pose.Open;

        foreach (var door in _doors)
        {
            // Doors the host did not send, or whose animator cannot be read here, are left as they
            // are.
            if (!byKey.TryGetValue(door.Key, out var open) || !Usable(door.Animator)) continue;
            switch (DoorPoses.Decide(door.Works, door.Animator!.GetCurrentAnimatorStateInfo(0).shortNameHash, open))
            {
                case DoorFix.SnapOpen:
                    Snap(door, true);
                    applied.Add(door.Name + " open");
                    break;
                case DoorFix.SnapShut:
                    Snap(door, false);
                    applied.Add(door.Name + " shut");
                    break;
                case DoorFix.LeaveAlone:
                    _log.Verbose($"{door.Name} is in an Animator state this build does not know, so it is left to the game");
                    break;
            }
        }
        return applied;
    }

    /// <summary>
    /// Every barricade put back the way the host read it: boarded up or taken down where it
    /// disagrees, and otherwise its planks' health brought to the host's where the two differ.
    /// </summary>
    public List<string> ApplyBarricades(IReadOnlyList<BarricadePose> host)
    {
        Find();
        var applied = new List<string>();
        var byKey = new Dictionary<uint, BarricadePose>();
        foreach (var pose in host) byKey[pose.Key] = pose;

        foreach (var boards in _barricades)
        {
            if (boards.Planks == null || !byKey.TryGetValue(boards.Key, out var pose)) continue;
            // Only a difference between built and not built rebuilds or clears; health alone is
            // handled in the default branch.
            switch (DoorPoses.Decide(boards.Planks.activeSelf, pose.Built))
            {
                case BarricadeFix.Build:
                    Build(boards, pose.Health);
                    applied.Add(boards.Door + " boarded up");
                    break;
                case BarricadeFix.Clear:
                    Clear(boards);
                    applied.Add(boards.Door + " unboarded");
                    break;
                default:
                    // Already as the host has it, so only the health can differ.
                    if (pose.Built && boards.Hittable != null &&
                        DoorPoses.TakesHealth(boards.Hittable.health, pose.Health))
                    {
                        // Set directly, so only this machine's copy changes; the decision on
                        // whether the gap is big enough is made by TakesHealth.
                        boards.Hittable.health = pose.Health;
                        applied.Add($"{boards.Door}'s planks at {pose.Health:0}");
                    }
                    break;
            }
        }
        return applied;
    }

    /// <summary>
    /// Boards the door up locally: the door is shut and locked, and the planks are shown at
    /// the health the host read them at, with no pending heal to full.
    /// </summary>
    private static void Build(Boards boards, float health)
    {
        // A door with an interactable is locked through it; the entry door is only stopped from
        // letting players in.
        if (boards.DoorInteractable != null)
        {
            boards.DoorInteractable.ChangeInteractableStatusLocalOnly(false);
            boards.DoorInteractable.boardedUp = true;
        }
        else if (boards.EntryDoor != null) boards.EntryDoor.canEnter = false;

        // Pending open triggers are cleared first, so a queued open cannot run after the close.
        if (Usable(boards.DoorAnim))
        {
            boards.DoorAnim!.ResetTrigger("Interact");
            boards.DoorAnim.ResetTrigger("Open");
            boards.DoorAnim.SetTrigger("CloseDoor");
        }

        boards.Planks!.SetActive(true);
        if (boards.Hittable != null)
        {
            // Cancelling the pending heal keeps the planks at the host's health rather than
            // letting them jump to full.
            boards.Hittable.CancelInvoke(HealFullHealth);
            boards.Hittable.health = health;
        }
    }

    /// <summary>Takes the planks down locally and lets the door be used again.</summary>
    private static void Clear(Boards boards)
    {
        // Unlike Build, the door animator is not moved: the door stays shut until someone opens
        // it.
        boards.Planks!.SetActive(false);
        if (boards.DoorInteractable != null)
        {
            boards.DoorInteractable.boardedUp = false;
            boards.DoorInteractable.ChangeInteractableStatusLocalOnly(true);
        }
        else if (boards.EntryDoor != null) boards.EntryDoor.AllowEnter();
    }

    private static float Health(Boards boards) => boards.Hittable == null ? 0f : boards.Hittable.health;

    /// <summary>
    /// Puts the door's animator straight onto its resting state; for the gate, its lever and
    /// the pathfinding graph follow.
    /// </summary>
    private static void Snap(Entry door, bool open)
    {
        // Every trigger is reset first, so a queued transition cannot move the animator away from
        // the state put in place below.
        foreach (var trigger in door.Works == DoorWorks.Gate ? DoorPoses.GateTriggers : DoorPoses.SwingTriggers)
            door.Animator!.ResetTrigger(trigger);
        // Normalized time 1 puts the animator at the end of the resting state, with no animation
        // shown.
        door.Animator!.Play(DoorPoses.RestingState(door.Works, open), 0, 1f);
        if (door.Works != DoorWorks.Gate) return;

        if (Usable(door.Lever))
        {
            foreach (var trigger in DoorPoses.SwitchTriggers) door.Lever!.ResetTrigger(trigger);
            door.Lever!.Play(DoorPoses.LeverState(open), 0, 1f);
        }
        // The pathfinding graph is changed only while a pathfinder is active, so pathing matches
        // the gate's new state.
        if (door.Graph != null && AstarPath.active != null) door.Graph.SetDoorOpen(open);
    }

    private void Find()
    {
        var scene = GameRefs.ActiveSceneName;
        // The cached doors are kept only while the scene name is the same and no animator or
        // planks object has gone missing; one destroyed object throws the whole list away and
        // everything is found again.
        if (_scene == scene && _doors.TrueForAll(door => door.Animator != null) &&
            _barricades.TrueForAll(boards => boards.Planks != null))
        {
            return; // the objects are still the game's; nothing between this call and the last one took any away
        }
        _scene = scene;
        _doors.Clear();
        _barricades.Clear();
        // Shared by doors and barricades, so a barricade whose path key matches a door's is
        // dropped as a duplicate as well.
        var keys = new HashSet<uint>();

        foreach (var interactable in UnityEngine.Object.FindObjectsOfType<Interactable>(true))
        {
            var animator = interactable == null ? null : interactable.interactAnim;
            var controller = animator == null ? null : animator.runtimeAnimatorController;
            // The controller's name and whether the object is active decide whether the door is
            // kept; inactive objects are searched too, because the search includes them.
            if (controller == null || !DoorPoses.Kept(controller.name, interactable!.gameObject.activeInHierarchy)) continue;
            var path = PathOf(interactable.transform);
            Add(keys, new Entry { Key = DoorPoses.Key(path), Name = NameOf(path), Works = DoorWorks.Swing,
                Animator = animator, Press = interactable });
        }

        var gateObject = GameObject.Find("Store/Loading Bay Gate");
        var gate = gateObject == null ? null : gateObject.GetComponent<Animator>();
        if (gate != null)
        {
            var lever = GameObject.Find("Store/Garage Door Switch");
            Add(keys, new Entry { Key = DoorPoses.Key("Store/Loading Bay Gate"), Name = NameOf("Store/Loading Bay Gate"),
                Works = DoorWorks.Gate, Animator = gate, Lever = lever == null ? null : lever.GetComponent<Animator>(),
                Graph = gateObject!.GetComponent<AStarDoorGraphUpdater>(),
                Press = lever == null ? null : lever.GetComponent<Interactable>() });
        }
        else if (!_saidMissingGate && _doors.Count > 0)
        {
            _saidMissingGate = true;
            _log.Info("the loading bay gate is not at Store/Loading Bay Gate in this scene, so it is not kept in step");
        }
        FindBarricades(keys);

        _log.Verbose($"{_doors.Count} doors and {_barricades.Count} barricades in {scene}");
    }

    /// <summary>
    /// Every barricade in the scene that has planks, named by its door, as the front door,
    /// or by its own path.
    /// </summary>
    private void FindBarricades(HashSet<uint> keys)
    {
        foreach (var barricade in UnityEngine.Object.FindObjectsOfType<Barricade>())
        {
            if (barricade == null || barricade.barricade == null) continue; // no planks to keep in step
            var path = PathOf(barricade.transform);
            var interactable = barricade.door;
            var entry = barricade.entryDoor;
            var boards = new Boards
            {
                Key = DoorPoses.Key(path),
                Door = interactable != null ? NameOf(PathOf(interactable.transform)) : entry != null ? "the front door" : path,
                Barricade = barricade,
                Planks = barricade.barricade,
                Hittable = barricade.hittable,
                DoorInteractable = interactable,
                EntryDoor = entry,
                DoorAnim = barricade.doorAnim
            };
            // The same rule as for doors: a clash takes out both barricades rather than keeping
            // the first.
            if (!keys.Add(boards.Key))
            {
                _barricades.RemoveAll(b => b.Key == boards.Key);
                _log.Verbose($"two barricades at {boards.Door}, so neither is kept in step");
                continue;
            }
            _barricades.Add(boards);
        }
    }

    private void Add(HashSet<uint> keys, Entry entry)
    {
        // A key seen twice removes every entry with it, including the one added first, so an
        // ambiguous path is never snapped onto the wrong object; a third copy is dropped too,
        // because its key is already in the set.
        if (!keys.Add(entry.Key))
        {
            _doors.RemoveAll(door => door.Key == entry.Key);
            _log.Verbose($"two doors at {entry.Name}, so neither is kept in step");
            return;
        }
        _doors.Add(entry);
    }

    private static bool Usable(Animator? animator) =>
        animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null;

    /// <summary>The transform's full path in the scene, from its root down.</summary>
    private static string PathOf(Transform transform)
    {
        // Names joined root first, e.g. a door under "Store" becomes "Store/Door"; two siblings
        // with the same name give the same path and so the same key.
        var path = transform.name;
        for (var parent = transform.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>The catalogue's name for the door at this path, or the path itself.</summary>
    private static string NameOf(string path)
    {
        foreach (var spot in DoorCatalogue.All)
            if (spot.ScenePath == path) return spot.Name;
        return path;
    }

    private static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>Everything the pose needs of one door, kept across reads of a scene.</summary>
    private sealed class Entry
    {
        public uint Key;
        public string Name = null!;
        public DoorWorks Works;
        public Animator? Animator;
        public Animator? Lever;
        public AStarDoorGraphUpdater? Graph;
        public Interactable? Press;
    }

    /// <summary>A barricade, its planks, and what boarding or unboarding its door touches.</summary>
    private sealed class Boards
    {
        public uint Key;
        public string Door = null!;
        public Barricade Barricade = null!;
        public GameObject? Planks;
        public Hittable? Hittable;
        public Interactable? DoorInteractable;
        public EntryDoor? EntryDoor;
        public Animator? DoorAnim;
    }
}
