/*
 * Runs the shop's doors through a night on the host and sends the result to every guest. A door
 * left open steps through a seeded run of notice, warnings and then a penalty. Each slow tick
 * reads every catalogued door's animator, finds its scene objects the first time they are needed,
 * and advances that door. A penalty lands through the game's own calls: an extra queued customer,
 * a shelf raid with spawned rats and trash, a slam, or a hunt brought forward or caused. Harmony
 * patches feed in night setup, scene loads, presses, walk-throughs, forest sounds, spawns, the
 * tally and reviews, and swap spawn points in and back. Door and watcher state goes out as encoded
 * channel messages that guests only decode and show, and tonight's incidents are written to a
 * per-save book after the tally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Features.Content.Customers;
using Overtime.Features.CutContent;
using Overtime.Features.LateJoin.Resync;
using Overtime.Features.Night;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Features.Unpredict;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.Doors;

/// <summary>Open Doors: a door left open is found open and gets named, or nothing happens to it and it shuts on its own, or a thing walks in.</summary>
internal sealed class DoorsModule : ModuleBase
{
    /// <summary>
    /// The host advances doors at most once per this many seconds of stopwatch time, and the first
    /// advance after a reset counts as exactly this long.
    /// </summary>
    private const double TickSeconds = 1;
    // The longest step, so a long frame cannot span what two checks should see.
    private const double LongestStep = 3;
    /// <summary>
    /// A slammed door, or one that brought the hunt, is shown dark until Time.time plus this; the
    /// lights-back patch clears it early.
    /// </summary>
    private const float DarkSeconds = 60f;
    // How long after the hunt spawns its monsters are turned toward the door.
    private const float LureAfterSeconds = 3f;
    /// <summary>
    /// Rat spawns queued by a raid; the trash piece takes the slot after them, so with 2 rats the
    /// trash is the third spawn.
    /// </summary>
    private const int RatsIn = 2;
    /// <summary>
    /// Scene path of the switch whose Interactable stands in for the gate's handle, since the gate
    /// object itself carries only the animator.
    /// </summary>
    private const string GateSwitch = "Store/Garage Door Switch";
    /// <summary>
    /// Seconds between raid spawns: rats at 0.6 s and 1.2 s after the raid, trash at 1.8 s.
    /// </summary>
    private const double SpawnBeat = 0.6;
    /// <summary>
    /// The applied instance the static patches call into; it is null after Revert, so every patch
    /// does nothing.
    /// </summary>
    private static DoorsModule? _live;

    private readonly OvertimeConfig _config;
    private readonly DoorStage _stage;
    private readonly DoorWatcherStage _watchers;
    private readonly DoorReportLine _reportLine;
    private readonly PackGate _words;
    private readonly System.Action _tick;
    /// <summary>
    /// Per-door watch state keyed by spot key, filled lazily by Door() and cleared on scene load so
    /// objects are looked up again.
    /// </summary>
    private readonly Dictionary<string, Watch> _doors = new(StringComparer.Ordinal);
    /// <summary>
    /// Messages already logged through Once, so a repeated text is logged a single time per
    /// session.
    /// </summary>
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);
    /// <summary>
    /// Who was heard at each door, from presses and walk-throughs, read the first tick a door reads
    /// open.
    /// </summary>
    private readonly DoorOpeners _openers = new();
    /// <summary>
    /// The last body that walked into each door's trigger, used to tell whether it is still in the
    /// doorway of an unclaimed door.
    /// </summary>
    private readonly Dictionary<string, Transform> _walkers = new(StringComparer.Ordinal);
    /// <summary>
    /// Incidents that landed this night, counted for the slam allowance, put in the report and
    /// committed to the book.
    /// </summary>
    private readonly List<DoorIncident> _tonight = new();
    /// <summary>
    /// Delayed actions keyed by Time.time; Soon runs at most one due action per slow tick.
    /// </summary>
    private readonly List<(double At, System.Action Act)> _soon = new();

    private ChannelModule? _channel;
    private DoorBook? _book;
    /// <summary>
    /// The slot and seed the cached book was read for; a change in either forces a fresh read.
    /// </summary>
    private int _bookSlot = -1;
    private int _bookSeed;
    /// <summary>
    /// -1 until a night is built on this machine; both publish methods send nothing while it is -1.
    /// </summary>
    private int _night = -1;
    private bool _endless;
    /// <summary>
    /// One sound sign per night: once a footstep or bush gives an early warning, further sounds are
    /// ignored.
    /// </summary>
    private bool _soundSignTaken;
    private bool _watching;
    /// <summary>
    /// Set by the end-of-day bus; door advancing stops until the next night is built.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Rises on each publish that carries a step, so a receiver can tell a new event from a
    /// repeated state.
    /// </summary>
    private int _serial;
    private ulong _nightSeed;
    /// <summary>
    /// The last state sent, carried forward by the next publish and re-sent to a guest who joins
    /// later.
    /// </summary>
    private DoorState? _last;
    /// <summary>
    /// An earlier night's incident the book says is owed an email tonight; the key below is its
    /// text, null while the pack gate is closed.
    /// </summary>
    private DoorIncident? _emailAbout;
    private string? _emailKey;
    /// <summary>
    /// The door tonight's hunt comes through, set by a raid or a brought hunt; it steers the hunt
    /// spawn point and the lure.
    /// </summary>
    private DoorSpot? _huntDoor;
    private bool _huntBrought;
    /// <summary>
    /// Set once an extra customer is queued tonight, which stops a second one and marks the night
    /// as having seen a visitor.
    /// </summary>
    private bool _customerCame;
    /// <summary>
    /// The queue index the door's customer took, spent back to -1 the first time that customer
    /// spawns.
    /// </summary>
    private int _customerSlot = -1;
    private DoorSpot? _customerDoor;
    /// <summary>
    /// An empty object reused as the single NPC spawn point just inside the door.
    /// </summary>
    private GameObject? _step;
    /// <summary>
    /// The game's own spawn arrays, kept while swapped for a single point and put back after the
    /// spawn call.
    /// </summary>
    private Il2CppReferenceArray<Transform>? _heldSpawns;
    private Il2CppReferenceArray<Transform>? _heldHuntPoints;
    /// <summary>
    /// The kind of body that stands outside the doors tonight, picked from the monsters already met
    /// and the night seed.
    /// </summary>
    private WatcherBody _watcherBody;
    private int _intruders;
    /// <summary>
    /// A door intruder holds an entry in the threat ledger until the hunt ends.
    /// </summary>
    private bool _intruderOut;
    /// <summary>
    /// Set when Intrude asked the game for a hunt the night did not have; the CheckForHunt prefix
    /// then lets it through.
    /// </summary>
    private bool _huntCaused;
    /// <summary>
    /// Marks that doppelsLetThru was raised here for one CheckForHunt call, so only this module's
    /// raise is put back afterwards.
    /// </summary>
    private bool _raisedDoppels;
    /// <summary>
    /// The roster was forced into the spawn queue; the queue is cleared once the hunt has spawned.
    /// </summary>
    private bool _queuedIntruders;
    /// <summary>
    /// The last watcher state sent, re-sent to a guest who joins later.
    /// </summary>
    private DoorWatcherState? _lastWatchers;
    /// <summary>
    /// Filled by the tally prefix and read by its postfix, so the report and book are written only
    /// when this tally completes the day.
    /// </summary>
    private bool _completedBefore;
    private int _completingNight;
    /// <summary>
    /// Stopwatch ticks of the last door advance, 0 after a scene load so the next advance counts as
    /// one tick.
    /// </summary>
    private long _lastTick;
    /// <summary>
    /// Review rows owed by a bite: Row for a perfect review, Stock for a stock review; (-1, -1)
    /// when none is owed.
    /// </summary>
    private (int Row, int Stock) _reviewOwed = (-1, -1);
    /// <summary>
    /// Time.time of the last hunt end, -1 when none has ended since the night was built.
    /// </summary>
    private double _huntEndedAt = -1;
    private double _huntStartedAt = -1;
    /// <summary>
    /// Time.time of the last landed penalty, -1 when none landed tonight.
    /// </summary>
    private double _lastBiteAt = -1;
    /// <summary>
    /// When to turn the hunters toward the hunt door, -1 when no lure is pending.
    /// </summary>
    private double _lureAt = -1;
    /// <summary>
    /// The monster ids the save met before tonight, used for the watcher body, first-threat checks
    /// and the intruder roster.
    /// </summary>
    private IReadOnlyList<int> _sent = Array.Empty<int>();
    /// <summary>
    /// Monsters forced into the spawn queue when a door causes a hunt.
    /// </summary>
    private IReadOnlyList<int> _intruderRoster = Array.Empty<int>();

    public DoorsModule(OvertimeConfig config) : base("Doors")
    {
        _config = config;
        _stage = new DoorStage(Log);
        _watchers = new DoorWatcherStage(Log);
        _reportLine = new DoorReportLine(Log);
        // Dialogue and misc-text pack gate; while it is not open, the email key, the neighbour's
        // call and door reviews are skipped.
        _words = new PackGate(Log, "Dialogue", "Misc Text").OnEveryMachine();
        // Stored once so Apply and Revert add and remove the same delegate object.
        _tick = Tick;
    }

    /// <summary>
    /// The Harmony patch classes nested below, applied and removed with the module.
    /// </summary>
    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(NightBuiltPatch), typeof(SceneReadyPatch), typeof(CustomerSpawnPatch),
        typeof(HuntSpawnPatch), typeof(CheckForHuntPatch), typeof(PressPatch),
        typeof(WalkThroughPatch), typeof(HuntEndPatch), typeof(HazardPatch), typeof(BusPatch), typeof(FakeBusPatch),
        typeof(TallyPatch), typeof(ReviewPatch), typeof(MailPatch), typeof(MailOpenedPatch),
        typeof(LightsBackPatch), typeof(ReportQuotaPatch), typeof(ReportCustomersPatch),
        typeof(SoundTriggerPatch), typeof(WatcherHitPatch), typeof(WatcherDiePatch), typeof(FootstepPatch),
    };

    /// <summary>Whether Open Doors is switched on, with new content on.</summary>
    private bool On => _config.GetBool("00 Overtime", "New Content")
        && _config.GetBool("45 Story Variety", "Open Doors");
    /// <summary>
    /// The strength setting is a percentage, so 150 becomes 1.5.
    /// </summary>
    private double Strength => _config.GetInt("45 Story Variety", "Open Door Strength") / 100.0;

    protected override void Apply()
    {
        // Apply fails outright when the channel module is not live, since every publish broadcasts
        // through it.
        _channel = ChannelModule.Live ?? throw new InvalidOperationException("the channel is not loaded");
        // These three ids carry door state, the end-of-day report and watchers; each handler
        // returns at once on the host.
        _channel.Handle(WireMessageId.Doors, OnState);
        _channel.Handle(WireMessageId.DoorReport, OnReport);
        _channel.Handle(WireMessageId.DoorWatcher, OnWatchers);
        _channel.GuestGreeted += OnGuestGreeted;
        _stage.EmailShown += OnEmailShown;
        // Tick runs on every machine so the stages animate there too; door logic inside it is
        // host-only.
        OvertimeDriver.AddSlow(_tick);
        _live = this;
        Log.Info(
            $"Open Doors is {(On ? $"on, strength {_config.GetInt("45 Story Variety", "Open Door Strength")}%" : "off")}, " +
            $"watching {string.Join(", ", DoorCatalogue.All.Select(d => d.Name))}");
    }

    protected override void Revert()
    {
        _channel?.Forget(WireMessageId.Doors);
        _channel?.Forget(WireMessageId.DoorReport);
        _channel?.Forget(WireMessageId.DoorWatcher);
        if (_channel != null) _channel.GuestGreeted -= OnGuestGreeted;
        _stage.EmailShown -= OnEmailShown;
        OvertimeDriver.RemoveSlow(_tick);
        // Puts back any spawn array still swapped out, so the game is not left with the single
        // door point.
        RestoreSpawns();
        _stage.SceneChanged();
        _watchers.SceneChanged();
        _live = null;
    }

    /// <summary>The book for the save that is open, read once per save and seed.</summary>
    private DoorBook? Book()
    {
        // Without an open save there is no book; otherwise it is read once and cached per slot and
        // seed.
        var save = SaveManager.Instance;
        if (save == null) return null;
        int slot = SaveManager.CurrentSaveSlot;
        int seed = StoryVarietyModule.SaveSeed(save);
        if (_book == null || _bookSlot != slot || _bookSeed != seed)
        {
            _book = DoorsStore.Read(slot, seed, out var warning);
            _bookSlot = slot;
            _bookSeed = seed;
            // A warning still leaves a book in place, so the save's doors run from an empty record
            // this session.
            if (warning != null) Log.Warning($"{warning}, so this save's doors start from nothing this session");
            else Log.Info($"slot {slot} (seed {seed}): {_book.Incidents.Count} times a door cost this save something");
        }
        return _book;
    }

    /// <summary>Tonight's doors. It runs once per night and only on the host.</summary>
    private void NightBuilt(CurrentDayManager? day)
    {
        // Only the host builds nights, and a repeated SetUpDay for the same day number changes
        // nothing.
        if (day == null || !GameRefs.IsHost || SaveManager.Instance == null || day.curDay == _night) return;
        var save = SaveManager.Instance;
        int saveSeed = StoryVarietyModule.SaveSeed(save);
        int slot = SaveManager.CurrentSaveSlot;
        _night = day.curDay;
        _endless = day.endlessMode;
        // Door openings, speaker picks and watcher variants all draw from this seed, so the same
        // save, slot and night play out the same way.
        _nightSeed = StorySeed.For(saveSeed, slot, _night);
        _soundSignTaken = false;
        // Watched needs the module on, Story Variety full tonight, and a night kind DoorNights
        // accepts.
        _watching = On && StoryVarietyModule.FullTonight && DoorNights.Watched(_night, _endless);
        _closed = false;
        _tonight.Clear();
        _customerCame = false;
        _customerSlot = -1;
        _huntDoor = null;
        _huntBrought = false;
        _huntEndedAt = -1;
        _huntStartedAt = -1;
        _lastBiteAt = -1;
        _soon.Clear();
        _intruders = 0;
        _intruderOut = false;
        _huntCaused = false;
        _intruderRoster = Array.Empty<int>();
        _raisedDoppels = false;
        _queuedIntruders = false;
        // Endless mode reads which monsters were met from a different record than the story
        // nights.
        _sent = _endless
            ? Overtime.Features.Scares.HarmlessTurnModule.EndlessSentBefore(save, _night)
            : UnpredictHuntModule.SentBefore(save, _night);
        _watcherBody = DoorWatcher.Body(_sent, _nightSeed);
        // Per-night state is reset while resolved scene objects are kept, so a second night in the
        // same scene needs no new lookups.
        foreach (var watch in _doors.Values)
        {
            watch.Opening = null;
            watch.Openings = 0;
            watch.DarkUntil = 0;
            watch.Trail = false;
            watch.Watcher = null;
            watch.Unclaimed = null;
        }
        // Last night's presses and walk-throughs must not name tonight's openers.
        _openers.Clear();
        _walkers.Clear();
        // The book is read whenever the module is on and the night is a watched kind, even if
        // Story Variety is not full tonight, so an owed email can still be found.
        var book = On && DoorNights.Watched(_night, _endless) ? Book() : null;
        _emailAbout = book?.EmailOwed(_night);
        _emailKey = _emailAbout == null || !_words.Open ? null : DoorAftermath.EmailFor(_emailAbout);
        if (_emailAbout != null)
            Log.Info($"night {_night}: the manager has something to say about night {_emailAbout.Night}" +
                     (_emailKey == null ? ", but the pack is held for a guest" : $" ({_emailKey})"));
        Log.Info($"night {_night}: " + (_watching
            ? $"the doors are watched, {(_sent.Count == 0 ? "the save has met nothing yet, so a person stands outside" : $"a {_watcherBody} stands outside")}" +
              (DoorNights.StoryNights.Contains(_night) ? ", nobody new walks in tonight" : string.Empty)
            : $"the doors are not watched ({WhyNotWatched()})"));
        // An empty state and watcher list go out at once so guests drop last night's display.
        Publish(null, DoorStepKind.Nothing, DoorCue.None, DoorPenalty.None);
        PublishWatchers();
    }

    /// <summary>Why the doors are not watched tonight, for the log. The build's own checks are not repeated here, only named.</summary>
    private string WhyNotWatched()
    {
        // Checks run in the order the watched flag is built; past the first two, night 1 or below
        // is named the tutorial and any other night the last night.
        if (!On) return "Open Doors is off";
        if (!StoryVarietyModule.FullTonight) return StoryVarietyModule.NotFullTonight ?? "Story Variety is not on Full";
        if (_night <= 1) return "the tutorial";
        return "the last night";
    }

    /// <summary>Advances every watched door. It does nothing unless the night is watched and this is the host.</summary>
    private void Tick()
    {
        // Both stages tick on every machine before any host or watched check.
        _stage.Tick();
        _watchers.Tick();
        // Delayed actions run even when the night is unwatched or closed, so queued spawns and
        // lures still finish.
        if (_soon.Count > 0) Soon();
        if (!_watching || _closed) return;
        var now = Stopwatch.GetTimestamp();
        // With a 1 s tick, a call 0.4 s after the last returns here; guests also stop here, and
        // _lastTick is only moved by the host.
        if (now - _lastTick < TickSeconds * Stopwatch.Frequency || !GameRefs.IsHost) return;
        // A stalled frame is clamped: a 10 s gap counts as 3 s, so an opening cannot jump past a
        // stage it should have shown.
        double seconds = _lastTick == 0 ? TickSeconds : Math.Min(LongestStep, (now - _lastTick) / (double)Stopwatch.Frequency);
        _lastTick = now;
        var day = CurrentDayManager.Instance;
        // Once the game has moved past the built night, no door advances.
        if (day == null || day.curDay != _night) return;
        bool changed = false;
        // Every door is advanced even after one reports a change, since the flags are joined with
        // |=.
        foreach (var spot in DoorCatalogue.All) changed |= Watching(Door(spot), day, seconds);
        changed |= Lure();
        // Notice, warn and bite publish themselves; this covers shut doors, new openings, fizzles
        // and dark expiry, one publish per tick at most.
        if (changed) Publish(null, DoorStepKind.Nothing, DoorCue.None, DoorPenalty.None);
    }

    /// <summary>The watched door, looked up in the scene the first tick it is needed and not again.</summary>
    private Watch Door(DoorSpot spot)
    {
        // Watch state is created lazily, the first time a catalogued door is ticked.
        if (!_doors.TryGetValue(spot.Key, out var watch))
        {
            watch = new Watch(spot);
            _doors[spot.Key] = watch;
        }
        // Lookup is retried each tick while the root is missing; once Missing is set it is not
        // tried again until a scene load clears the map.
        if (watch.Root == null && !watch.Missing) Resolve(watch);
        return watch;
    }

    private void Resolve(Watch watch)
    {
        // Looks the door up by its full scene path.
        var found = GameObject.Find(watch.Spot.ScenePath);
        if (found == null)
        {
            watch.Missing = true;
            Once($"{watch.Spot.Name} ({watch.Spot.ScenePath}) is not in this scene, so it is not watched");
            return;
        }
        watch.Root = found;
        // A gate's animator sits on the gap object while its press is the separate switch found by
        // path.
        if (watch.Spot.Works == DoorWorks.Gate)
        {
            // The gate is two objects: the gap's animator drives it, the switch's interactable is the press.
            watch.Animator = found.GetComponent<Animator>();
            watch.Door = GameObject.Find(GateSwitch)?.GetComponent<Interactable>();
        }
        else
        {
            watch.Door = found.GetComponent<Interactable>();
            // A child named Door carries the animator when present; otherwise any animator below
            // the root, including inactive ones.
            var leaf = found.transform.Find("Door");
            watch.Animator = leaf == null ? found.GetComponentInChildren<Animator>(true) : leaf.GetComponent<Animator>();
        }
        // The nearest restock shelf is fixed at lookup, so every raid at this door takes from the
        // same rack.
        watch.Shelf = NearestShelf(watch.Spot);
        // A door lacking either part is marked missing, and Watching skips it from then on.
        if (watch.Animator == null || watch.Door == null)
        {
            watch.Missing = true;
            Once($"{watch.Spot.Name} has no Animator or no Interactable where level4 had them, so it is not watched");
        }
    }

    /// <summary>Whether an open is in the way now: the animator is showing it, which is the door and not the press.</summary>
    private static bool Open(Watch watch)
    {
        // A missing or disabled animator reads as shut; otherwise the layer-0 state's short hash
        // is matched against the door kind's open states.
        var animator = watch.Animator;
        if (animator == null || !animator.isActiveAndEnabled) return false;
        return DoorCatalogue.ReadsOpen(watch.Spot.Works, animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
    }

    /// <summary>Advances one door; true when what is shown of it changed.</summary>
    private bool Watching(Watch watch, CurrentDayManager day, double seconds)
    {
        // Unresolved or missing doors never change what is shown.
        if (watch.Missing || watch.Root == null) return false;
        bool changed = false;
        // Dark ends by time; the change is reported so the publish clears the dark countdown.
        if (watch.DarkUntil > 0 && Time.time >= watch.DarkUntil) { watch.DarkUntil = 0; changed = true; }
        if (!Open(watch))
        {
            // Recorded on every shut tick; when the door next opens, only what was heard since
            // this time can be named as its opener.
            watch.LastSeenShut = Time.time;
            // An unclaimed door that is shut by anyone is dropped, and the log line is skipped
            // when the claim itself had already swung it shut.
            if (watch.Unclaimed != null)
            {
                if (!watch.Unclaimed.Shut)
                    Log.Info($"{watch.Spot.Name}, opened by {watch.Opener}, was shut before any player had been by it, " +
                             "and it cost nothing");
                watch.Unclaimed = null;
            }
            // A shut door with an opening ends it: Shut logs and removes its watcher, and true
            // makes Tick publish the change.
            if (watch.Opening == null) return changed;
            Shut(watch);
            watch.Opening = null;
            return true;
        }
        // How it came open is read the first time it is seen open, while the cause is still being heard.
        if (watch.Opening == null && watch.Unclaimed == null)
        {
            // The opener is fixed once per opening, on the first open tick, from what was heard at
            // this door.
            watch.Opener = _openers.Opened(watch.Spot.Key, watch.LastSeenShut);
            if (!DoorOpeners.TheCrews(watch.Opener.Kind))
            {
                // Nothing of the crew's was heard near it: another guest left it open. It costs nothing,
                // and it goes shut on its own if nobody comes.
                watch.Unclaimed = new DoorClaim();
                Log.Info($"{watch.Spot.Name} was opened by {watch.Opener}: it costs nothing until a player has been by " +
                         "it, and swings shut on its own");
            }
        }
        // An unclaimed door never builds an opening; it only waits to be claimed or to swing shut.
        if (watch.Unclaimed != null) return Unclaimed(watch, seconds) || changed;
        if (watch.Opening == null)
        {
            // Seeded from the night seed, door key and count, so a second opening of the same door
            // plays differently but repeatably; the first opening uses count 0.
            watch.Opening = new DoorOpening(DoorOpening.SeedFor(_nightSeed, watch.Spot.Key, watch.Openings++));
            Log.Info($"{watch.Spot.Name} is open (opening {watch.Openings} tonight, opened by {watch.Opener})");
            changed = true;
        }
        // The opening gets the clamped seconds and, each tick, fresh conditions and fresh chances
        // of what a penalty could do.
        var step = watch.Opening.Advance(seconds, Conditions(day), Chances(day, watch));
        switch (step.Kind)
        {
            // Steps that publish their own state return false so Tick does not send a second,
            // eventless publish.
            case DoorStepKind.Notice:
                Log.Verbose($"{watch.Spot.Name} has stood open {Clock(watch.Opening.OpenSeconds)} and is named on every screen");
                Publish(watch.Spot, DoorStepKind.Notice, step.Cue, DoorPenalty.None);
                return false;
            case DoorStepKind.Warn:
                Warned(watch, step);
                return false;
            case DoorStepKind.Bite:
                Bitten(watch, step.Penalty, day);
                return false;
            // A fizzle publishes nothing itself, so true makes Tick send the cleared state.
            case DoorStepKind.Fizzle:
                Log.Info($"{watch.Spot.Name} gave every warning, and by the time it was due nothing at all could happen");
                Unwatch(watch);
                return true;
        }
        return changed;
    }

    /// <summary>A door opened by something other than the crew: claimed once a player has been by it, or swung shut on its own.</summary>
    private bool Unclaimed(Watch watch, double seconds)
    {
        // Decides each tick whether a door opened by someone outside the crew becomes the crew's
        // or is swung shut.
        var door = watch.Spot;
        _walkers.TryGetValue(door.Key, out var walker);
        // A body that has walked away stops counting as being in the way, or the door would stand open forever.
        bool gone = walker == null || Flat(walker.position, door) > 2f;
        // The claim gets the nearest player distance, whether the walker has left, and whether the
        // doorway is clear, and returns a step.
        switch (watch.Unclaimed!.Advance(seconds, NearestPlayer(door), gone, !SomethingInDoorway(door)))
        {
            case ClaimStep.Claimed:
                watch.Unclaimed = null;
                Log.Info($"{door.Name}, opened by {watch.Opener}, is the crew's now: a player has been by it and " +
                         "left it open");
                return false;
            case ClaimStep.Shut:
                var handle = watch.Door;
                var runner = GameRefs.Runner;
                // The door is pressed shut through the game's own RPC only when its handle still
                // takes a press and is live; otherwise it stays open and unclaimed state is
                // already cleared.
                if (handle != null && runner != null && handle.interactable && GameRefs.IsLive(handle))
                {
                    handle.Rpc_Interact(runner.LocalPlayer);
                    Log.Info($"{door.Name}, opened by {watch.Opener}, swung shut on its own " +
                             "8s after it was clear");
                }
                else
                {
                    Log.Info($"{door.Name}, opened by {watch.Opener}, could not be swung shut (the door will not take " +
                             "a press), so it stays open and costs nothing");
                }
                return false;
        }
        return false;
    }

    /// <summary>Metres on the floor, ignoring height, so the doorway being below the camera counts as being in it.</summary>
    private static float Flat(Vector3 at, DoorSpot door)
    {
        // Height is ignored: 3 m east and 4 m north of the middle is 5 m whatever the floor level.
        var dx = at.x - door.Middle.X;
        var dz = at.z - door.Middle.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The nearest player and how far away; a missing list reads as nobody.</summary>
    private static float NearestPlayer(DoorSpot door)
    {
        // With no player list, or no players, the result stays float.MaxValue, so any 2 m test
        // fails.
        var players = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
        var nearest = float.MaxValue;
        if (players != null)
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null) nearest = Math.Min(nearest, Flat(players[i].transform.position, door));
        return nearest;
    }

    /// <summary>Anything on the door tile: a player, a pet, a browsing guest or the hunt. No class test, only distance and liveness.</summary>
    private bool SomethingInDoorway(DoorSpot door)
    {
        // Players, the recorded walker, pets, browsing guests and hunt enemies each count when
        // within 2 m of the door middle on the floor.
        if (NearestPlayer(door) <= 2f) return true;
        if (_walkers.TryGetValue(door.Key, out var walker) && walker != null && Flat(walker.position, door) <= 2f)
            return true;
        var pets = CurrentDayManager.Instance == null ? null : CurrentDayManager.Instance.allPets;
        for (int i = 0; pets != null && i < pets.Count; i++)
            if (pets[i] != null && Flat(pets[i].transform.position, door) <= 2f) return true;
        var shoppers = StoreManager.Instance == null ? null : StoreManager.Instance.allBrowsingNpcs;
        for (int i = 0; shoppers != null && i < shoppers.Count; i++)
            if (shoppers[i] != null && Flat(shoppers[i].transform.position, door) <= 2f) return true;
        var enemies = GameRefs.Hunt == null ? null : GameRefs.Hunt.allEnemies;
        for (int i = 0; enemies != null && i < enemies.Count; i++)
            if (enemies[i] != null && Flat(enemies[i].transform.position, door) <= 2f) return true;
        return false;
    }

    /// <summary>A player pressed the handle, which names the opener.</summary>
    private void Pressed(Interactable door, PlayerRef player)
    {
        // Presses on anything that is not a resolved watched door are ignored.
        var spot = SpotOf(door);
        if (spot != null)
            _openers.Heard(spot.Key,
                new DoorOpener(DoorOpenerKind.Player, player.PlayerId, null, null, null), Time.time);
    }

    /// <summary>A door dragging something bigger: a pet, a monster, or a body the door does not know.</summary>
    private void WalkedInto(CanEnterDoor walker, Collider? other)
    {
        // The door is found from the entered collider's parent Interactable; a collider outside
        // any watched door gives nothing.
        var door = SpotOf(other == null ? null : other.gameObject.GetComponentInParent<Interactable>());
        if (door == null || walker == null) return;
        var pet = walker.GetComponentInParent<Pet>();
        var body = walker.transform.root;
        // A pet parent wins, then an enemy field or parent component, and anything else is a
        // passer named by its root.
        var opener = pet != null
            ? new DoorOpener(DoorOpenerKind.Pet, -1, pet.gameObject.name, pet.petName, null)
            : walker.enemy != null || walker.GetComponentInParent<Enemy>() != null
                ? new DoorOpener(DoorOpenerKind.Monster, -1, null, null, body.gameObject.name)
                : new DoorOpener(DoorOpenerKind.Passer, -1, null, null, body.gameObject.name);
        _openers.Heard(door.Key, opener, Time.time);
        // The body's root is kept so Unclaimed can tell when it has walked away.
        _walkers[door.Key] = body;
    }

    /// <summary>The watched spot with this interactable.</summary>
    private DoorSpot? SpotOf(Interactable? door)
    {
        // Only doors already resolved in the map can match.
        if (door == null) return null;
        foreach (var watch in _doors.Values)
            if (watch.Door != null && watch.Door.Pointer == door.Pointer) return watch.Spot;
        return null;
    }

    /// <summary>Tonight's conditions at the configured strength.</summary>
    private DoorConditions Conditions(CurrentDayManager day) => new(_night, _endless, Strength);

    /// <summary>Footsteps behind the player and a rustling bush both count, and the one nearer the watched door is the one spent.</summary>
    private void Heard(Vector3 at, string what)
    {
        // Turns a forest sound into an early first warning for the nearest eligible open door.
        var day = CurrentDayManager.Instance;
        // Host only, watched nights only, one sound sign per night, and only on the built night.
        if (!GameRefs.IsHost || !_watching || _soundSignTaken || day == null || day.curDay != _night) return;
        var open = new List<Watch>();
        var signs = new List<OpenDoorSign>();
        foreach (var watch in _doors.Values)
        {
            // Candidates are crew openings still running; the two lists share an index, so the
            // returned index points into both.
            if (watch.Opening == null || watch.Unclaimed != null || watch.Opening.Finished) continue;
            open.Add(watch);
            signs.Add(new OpenDoorSign(watch.Spot.Outside.X, watch.Spot.Outside.Z,
                watch.Opening.Noticed, watch.Opening.Stage));
        }
        // A negative result means no open door qualifies for this sound.
        int heard = SoundSigns.Door(signs, at.x, at.z, _soundSignTaken);
        if (heard < 0) return;
        var watched = open[heard];
        // The opening is asked for its next step right now, out of its normal timing.
        var step = watched.Opening!.SignNow(Conditions(day), Chances(day, watched));
        // Only a warning is given early.
        if (step.Kind != DoorStepKind.Warn) return;
        // The sign is spent only when a warning was actually given.
        _soundSignTaken = true;
        Log.Info($"{what} {Vector3.Distance(at, new Vector3(watched.Spot.Outside.X, watched.Spot.Outside.Y, watched.Spot.Outside.Z)):0}m from " +
                 $"{watched.Spot.Name}, which has stood open {Clock(watched.Opening.OpenSeconds)}: that was its first sign");
        Warned(watched, step);
    }

    /// <summary>What a penalty at this door could do right now.</summary>
    private DoorChances Chances(CurrentDayManager day, Watch watch)
    {
        // Gathers what each penalty could do at this door right now, for the opening to choose
        // from.
        var store = StoreManager.Instance;
        bool huntRunning = store != null && store.inHunt;
        var tokens = Tokens(day);
        // With an allowance of 3, one slam on earlier nights and one tonight leaves 1.
        int slamsLeft = DoorDeck.SlamsPerSave - (Book()?.SlamsBefore(_night) ?? 0)
                          - _tonight.Count(i => i.Penalty == DoorPenalty.Slam);
        // Endless mode counts the first threat as met once any hunt was done; story nights count
        // met monsters.
        bool firstThreats = _endless
            ? SaveManager.Instance != null && SaveManager.Instance.huntsDone > 0
            : _sent.Count > 0;
        bool customerCame = _customerCame;
        // An extra customer needs none yet tonight, no hunt running, the extra-customer module
        // able to stamp, and queue room.
        bool room = !customerCame && !huntRunning
                    && ExtraCustomerModule.CanStampTonight
                    && DoorQueue.CanAddCustomer(_night, _endless, tokens, day.curOccurrence);
        // Raidable means a nearest shelf with at least 4 products, or a rat prefab that can be
        // network-spawned.
        bool raidable = watch.Shelf != null && watch.Shelf.productsOnShelf >= 4
            || CanSpawn(EventManager.Instance == null ? null : EventManager.Instance.rat);
        bool intruder = store != null && !huntRunning && WhyNoIntruder(day, store, tokens) == null;
        var moment = Moment(store, day);
        string? held = DoorFairness.WhyHeld(moment);
        // The hold reason is logged only when a door past stage 0 becomes held after not being
        // held, then stored so it is not logged again while it lasts.
        if (held != null && watch.Opening is { Stage: > 0 } && watch.HeldFor == null)
            Log.Info($"{watch.Spot.Name}: {watch.Opening.Penalty} waits, {held}");
        if (watch.Opening != null) watch.HeldFor = held;
        // In endless mode the night has seen a visitor once a door customer came or the hunt was
        // brought.
        bool sawHunt = _endless && (_customerCame || _huntBrought);
        return new DoorChances(room, raidable, slamsLeft, intruder, firstThreats, held != null, sawHunt);
    }

    /// <summary>A reason for not sending an intruder, or null when one can come; everything the move reads goes through one place.</summary>
    private string? WhyNoIntruder(CurrentDayManager day, StoreManager store, List<string>? tokens)
    {
        // Null means an intruder may come; every reason comes from DoorIntruder with the same
        // situation and moment Intrude uses.
        if (SaveManager.Instance == null) return "no save";
        return DoorIntruder.WhyNot(Intruder(day, store, tokens!), Moment(store, day), ThreatBook.Tonight(day), Time.time);
    }

    /// <summary>
    /// Builds the intruder situation from the save, the session, the queue and tonight's hunt
    /// flags.
    /// </summary>
    private IntruderSituation Intruder(CurrentDayManager day, StoreManager store, List<string>? tokens)
    {
        var save = SaveManager.Instance;
        var session = GameRefs.Runner?.SessionInfo;
        // The save slot number prefixes the two PlayerPrefs flags below, each read as set only
        // when it holds 1.
        string prefix = SaveManager.CurrentSaveSlot.ToString(CultureInfo.InvariantCulture);
        // Crew size comes from the session's player count when the session is valid, and from the
        // player managers.
        int crew = HuntBudget.Crew(session is { IsValid: true } ? session.PlayerCount : 0,
            store.playerMans == null ? 0 : store.playerMans.Count);
        return new IntruderSituation(_night, _endless, crew, save == null ? 0 : save.huntsDone,
            PlayerPrefs.GetInt(prefix + "SpawnedDemented", 0) == 1,
            PlayerPrefs.GetInt(prefix + "SpawnedJackInTheBox", 0) == 1,
            _sent, DoorQueue.HuntAhead(tokens, day.curOccurrence) > day.curOccurrence,
            day.alreadyCausedHunt, store.huntHappened || store.inHunt || _huntStartedAt >= 0,
            DoorQueue.BeatsStillAhead(_night, _endless, day.curOccurrence));
    }

    /// <summary>Whether a hunt is on or coming, and how long since one ended and since a door last bit.</summary>
    private DoorMoment Moment(StoreManager? store, CurrentDayManager day)
    {
        // Whether a hunt is running or expected, and seconds since the last hunt end and the last
        // bite.
        float now = Time.time;
        // A hunt counts as running when the store says so, or when hazard lights came up after the
        // last recorded end.
        bool inHunt = store != null && store.inHunt
                      || _huntStartedAt >= 0 && _huntStartedAt > _huntEndedAt;
        // Monsters are expected when doppels are let through or a hunt was caused, and the next
        // queued event is the hunt.
        bool monstersExpected = store != null && (store.doppelsLetThru > 0 || _huntCaused)
                                && DoorQueue.HuntIsNext(Tokens(day), day.curOccurrence);
        // Seconds since the hunt ended read -1 during a hunt or when none has ended; seconds since
        // a bite read -1 when none landed.
        return new DoorMoment(inHunt, monstersExpected,
            _huntEndedAt < 0 || inHunt ? -1 : now - _huntEndedAt,
            _lastBiteAt < 0 ? -1 : now - _lastBiteAt);
    }

    /// <summary>Each queued name's text, for the places the door work asks what the night owes.</summary>
    private static List<string> Tokens(CurrentDayManager day)
    {
        // Copies the game's occurrence queue into a managed list on each call, empty when the
        // queue is missing.
        var queue = day.listOfOccurrences;
        var occurrences = new List<string>(queue == null ? 0 : queue.Count);
        for (int i = 0; queue != null && i < queue.Count; i++) occurrences.Add(queue[i]);
        return occurrences;
    }

    /// <summary>
    /// A warning marks a mud trail, logs the stage and publishes before the watcher moves in.
    /// </summary>
    private void Warned(Watch watch, DoorStep step)
    {
        // A trail stays shown on this door until the next night is built.
        if (step.Cue == DoorCue.MudTrail) watch.Trail = true;
        Log.Info($"{watch.Spot.Name} has stood open {Clock(watch.Opening!.OpenSeconds)}: warning " +
                 $"{step.Stage} of 3, {step.Cue} " +
                 $"({(step.Penalty == DoorPenalty.None ? "nothing can happen yet" : $"{step.Penalty} is coming")})");
        Publish(watch.Spot, DoorStepKind.Warn, step.Cue, step.Penalty);
        // The body outside moves to this warning's stage.
        Stand(watch, step.Stage);
    }

    /// <summary>A penalty landing; what the game will not take falls back to a raid or a slam.</summary>
    private void Bitten(Watch watch, DoorPenalty penalty, CurrentDayManager day)
    {
        // The chosen penalty is tried first; if it fails, a raid and then a slam are tried, each
        // only if different and possible now.
        Diagnostics.Doing($"door {watch.Spot.Key} {penalty}");
        bool landed = Land(watch, penalty, day);
        foreach (var fallback in new[] { DoorPenalty.ShelfRaid, DoorPenalty.Slam })
        {
            // Once any penalty lands the rest are skipped, so a failed extra customer followed by
            // a landed raid never reaches the slam.
            if (landed || fallback == penalty || !DoorDeck.Possible(fallback, _night, _endless, Chances(day, watch))) continue;
            Log.Info($"{penalty} at {watch.Spot.Name} could not go through the game, so {fallback} instead");
            penalty = fallback;
            landed = Land(watch, penalty, day);
        }
        // The watcher leaves whether or not anything landed.
        Unwatch(watch);
        if (!landed)
        {
            Log.Info($"{watch.Spot.Name} came to {penalty}, which the game would not take, so nothing happened");
            Publish(null, DoorStepKind.Nothing, DoorCue.None, DoorPenalty.None);
            return;
        }
        // Only a landed penalty is recorded, with the whole seconds the door stood open.
        var incident = new DoorIncident(_night, watch.Spot.Key, penalty, (int)watch.Opening!.OpenSeconds);
        _tonight.Add(incident);
        _lastBiteAt = Time.time;
        string summary = DoorAftermath.Summary(incident);
        Log.Warning($"night {_night}: {summary}");
        NightPlanModule.Note(summary);
        // A review is owed only when the content has a perfect-review row for this penalty at this
        // door; a later bite replaces an unspent one.
        int perfect = DoorContent.PerfectReviewFor(penalty, watch.Spot);
        if (perfect > 0)
        {
            _reviewOwed = (perfect, DoorContent.TierReviewFor(penalty, watch.Spot));
        }
        Publish(watch.Spot, DoorStepKind.Bite, DoorCue.None, penalty);
    }

    /// <summary>
    /// Sends each penalty to the call that lands it; any other value lands nothing.
    /// </summary>
    private bool Land(Watch watch, DoorPenalty penalty, CurrentDayManager day)
    {
        switch (penalty)
        {
            case DoorPenalty.ExtraCustomer:
                return SlipIn(watch, day);
            case DoorPenalty.ShelfRaid:
                return Raid(watch);
            case DoorPenalty.Slam:
                return Slam(watch);
            case DoorPenalty.LeftOpen:
                return Intrude(watch, day);
            default:
                return false;
        }
    }

    /// <summary>The next new speaker, in a queue slot the game itself carries out; a night with none to give nothing arrives.</summary>
    private bool SlipIn(Watch watch, CurrentDayManager day)
    {
        // Speakers are tried in turn from a seeded start, so the same night offers the same one
        // first; AddNext returns the queue slot, or a negative number to refuse.
        var speakers = DoorContent.Speakers().ToList();
        int first = new SeededRandom(StorySeed.Stream(_nightSeed, "door visitor")).Next(speakers.Count);
        for (int i = 0; i < speakers.Count; i++)
        {
            var speaker = speakers[(first + i) % speakers.Count];
            int already = ExtraCustomerModule.AddNext(day, speaker);
            if (already < 0) continue;
            _customerCame = true;
            _customerSlot = already;
            _customerDoor = watch.Spot;
            Log.Info($"{speaker.Person} will come in through {watch.Spot.Name} as the next customer");
            return true;
        }
        return false;
    }

    /// <summary>Half of a well-stocked shelf taken, and rats and trash thrown in at the door; tonight's hunt comes in that way.</summary>
    private bool Raid(Watch watch)
    {
        // Takes from the door's shelf and queues network spawns just inside the door; true when
        // either happens.
        var shelf = watch.Shelf;
        int taken = 0;
        if (shelf != null && shelf.shelfMan != null && shelf.productsOnShelf >= 4)
        {
            // Half rounded down is taken: 7 products lose 3.
            taken = shelf.productsOnShelf / 2;
            shelf.shelfMan.RemoveRandomItems(taken);
        }
        var rat = EventManager.Instance == null ? null : EventManager.Instance.rat;
        var trash = Trash();
        int things = (CanSpawn(rat) ? RatsIn : 0) + (CanSpawn(trash) ? 1 : 0);
        // The raid fails only when nothing was taken and nothing can be spawned.
        if (taken == 0 && things == 0) return false;
        var inside = watch.Spot.Inside;
        float at = Time.time;
        for (int i = 0; i < RatsIn && CanSpawn(rat); i++)
        {
            // The index is copied so each queued action keeps its own spread offset.
            int n = i;
            _soon.Add((at + SpawnBeat * (i + 1), () => SpawnOne(rat, inside, n)));
        }
        if (CanSpawn(trash)) _soon.Add((at + SpawnBeat * (RatsIn + 1), () => SpawnOne(trash, inside, RatsIn)));
        // The raid also sets the door the hunt comes through, even on a night whose hunt has not
        // been brought.
        _huntDoor = watch.Spot;
        if (_words.Open && PhoneCallModule.RingSetPiece("DoorNeighbour"))
            Log.Info($"the neighbour is ringing about {watch.Spot.Name}");
        Log.Info($"{watch.Spot.Name}: {taken} products off {(shelf == null ? "no shelf" : shelf.gameObject.name)}, " +
                 $"{things} things in; tonight's hunt will come in that way");
        return true;
    }

    /// <summary>One press through the game's own handle, which shuts the door.</summary>
    private bool Slam(Watch watch)
    {
        // Presses the handle through the game's RPC and shows the door dark for 60 s; false when
        // the handle cannot take a press.
        var handle = watch.Door;
        var runner = GameRefs.Runner;
        if (handle == null || runner == null || !handle.interactable || !GameRefs.IsLive(handle)) return false;
        handle.Rpc_Interact(runner.LocalPlayer);
        watch.DarkUntil = Time.time + DarkSeconds;
        return true;
    }

    /// <summary>The one place that decides a door brings the night's hunt, or a hunt the night did not have, or nothing.</summary>
    private bool Intrude(Watch watch, CurrentDayManager day)
    {
        // Lands the LeftOpen penalty as either tonight's hunt brought forward or a hunt the night
        // did not have.
        var store = StoreManager.Instance;
        if (store == null || SaveManager.Instance == null) return false;
        var situation = Intruder(day, store, Tokens(day));
        var way = DoorIntruder.Way(situation);
        // The same WhyNot check Chances used is repeated at the moment of landing, and a None way
        // lands nothing.
        if (DoorIntruder.WhyNot(situation, Moment(store, day), ThreatBook.Tonight(day), Time.time) != null || way == IntruderWay.None)
            return false;
        if (way == IntruderWay.CauseHunt)
        {
            var hunt = GameRefs.Hunt;
            // The points table depends on crew size and is copied out of the game's array; a
            // missing table gives no points.
            var table = hunt == null ? null : situation.Crew < 2
                ? hunt.monsterSingleplayerDifficultyPoints
                : hunt.monsterDifficultyPoints;
            var points = new int[table == null ? 0 : table.Length];
            for (int i = 0; i < points.Length; i++) points[i] = table![i];
            // An empty roster means no hunt is caused and the penalty does not land.
            var roster = DoorIntruder.Roster(_sent, points, situation.Crew);
            if (roster.Count == 0) return false;
            // The game's own call for a hunt the night did not have.
            day.HuntCaused();
            // After HuntCaused, a HUNT token must lie ahead of the current place, or the door
            // would promise a hunt that never comes.
            if (DoorQueue.HuntAhead(Tokens(day), day.curOccurrence) <= day.curOccurrence)
            {
                // The queue closing this instant must not leave the watched door brought to a hunt that never comes.
                Log.Warning($"HuntCaused put no HUNT token after place {day.curOccurrence} tonight, so nothing comes in");
                return false;
            }
            // These flags make the CheckForHunt prefix let the caused hunt through and force this
            // roster.
            _huntCaused = true;
            _intruderRoster = roster;
        }
        // Both ways finish by moving the HUNT token up to now, so the hunt comes through this
        // door.
        if (!BringHunt(watch, day)) return false;
        _intruders++;
        _intruderOut = true;
        // The ledger entry stays open until HuntEnded closes it.
        ThreatBook.Ledger.Took(ThreatSource.DoorIntruder, Time.time);
        Log.Info($"the intruder comes in through {watch.Spot.Name}: " + (way == IntruderWay.CauseHunt
            ? "a hunt the night did not have, the spider and " + HuntMix.Describe(_intruderRoster)
            : "tonight's own hunt, brought forward"));
        return true;
    }

    /// <summary>Moves tonight's hunt up to now, and it comes in through this door.</summary>
    private bool BringHunt(Watch watch, CurrentDayManager day)
    {
        // With the current place at 2 and the hunt at 5, index 5 is removed and HUNT is inserted
        // at 2 so it comes next; the removal comes first and stays valid because the hunt lies
        // ahead.
        var queue = day.listOfOccurrences;
        int ahead = DoorQueue.HuntAhead(Tokens(day), day.curOccurrence);
        if (queue == null || ahead <= day.curOccurrence) return false;
        queue.RemoveAt(ahead);
        // A negative current place inserts at the front.
        queue.Insert(Math.Max(0, day.curOccurrence), "HUNT");
        _huntBrought = true;
        _huntDoor = watch.Spot;
        watch.DarkUntil = Time.time + DarkSeconds;
        Log.Info($"tonight's hunt moved from place {ahead} to {day.curOccurrence}, and it comes in through {watch.Spot.Name}");
        return true;
    }

    /// <summary>
    /// Only prefabs carrying a NetworkObject can go through the network spawn.
    /// </summary>
    private static bool CanSpawn(GameObject? prefab) =>
        prefab != null && prefab.GetComponent<NetworkObject>() != null;

    /// <summary>One thrown thing at the door, spawned through the network manager on the host.</summary>
    private static void SpawnOne(GameObject? prefab, DoorPoint at, int i)
    {
        // Spawns nothing off the host or without the network manager.
        var manager = FusionNetworkManager.Instance;
        var netObj = prefab == null ? null : prefab.GetComponent<NetworkObject>();
        if (manager == null || netObj == null || !GameRefs.IsHost) return;
        // Inside the shop, spread out a little so the things do not land on one another.
        var spot = new Vector3(at.X + 0.35f * i, at.Y + 0.2f, at.Z + 0.25f * i);
        manager.SpawnItem(netObj, spot, Quaternion.Euler(0f, 90f * i, 0f), null);
    }

    /// <summary>A body at its stage, only if there is floor to stand on and a view of the doorway.</summary>
    private void Stand(Watch watch, int stage)
    {
        // Finds floor outside the door with a clear view of the doorway and places the watcher
        // there.
        var door = watch.Spot;
        // Openings was raised when the opening was seeded, so the current opening is Openings - 1
        // and its placement is stable.
        var key = DoorOpening.SeedFor(_nightSeed, door.Key, watch.Openings - 1);
        // Stage 3 and later accept only the body's own reach; earlier stages accept anything down
        // to the next stage's distance plus 2 m.
        float requested = stage >= 3 ? DoorWatcher.Reach(_watcherBody, stage)
            : DoorWatcher.Distance(stage + 1) + 2;
        var middle = new Vector3(door.Middle.X, door.Middle.Y, door.Middle.Z);
        // Steps inward 1.5 m at a time: a reach of 12 with a floor of 8 tries 12, 10.5 and 9.
        for (float reach = DoorWatcher.Reach(_watcherBody, stage); reach >= requested - 0.01f; reach -= 1.5f)
        {
            if (!Ground(DoorWatcher.Place(door, stage, key, reach), out var feet)) continue;
            var eye = feet + Vector3.up * 1.5f;
            var to = eye - middle;
            // The spot is rejected when the line from the door middle to the eye hits something
            // more than 0.3 m short of the eye.
            if (Physics.Linecast(middle, eye, out var hit, -1, QueryTriggerInteraction.Ignore) &&
                hit.distance < to.magnitude - 0.3f) continue;
            var spot = new DoorPoint(feet.x, feet.y, feet.z);
            watch.Watcher = new WatcherShown(
                door.Key, stage, _watcherBody, Variant(), spot, DoorWatcher.FacingYaw(door, spot));
            Log.Verbose($"something stands {reach.ToString("0.0", CultureInfo.InvariantCulture)}m out from {door.Name} ({_watcherBody}, stage {stage})");
            PublishWatchers();
            return;
        }
        // With no spot found, the previous watcher, if any, stays where it stood.
        Once($"nowhere outside {door.Name} to stand at stage {stage} with a view of the doorway, so it stays where it was");
    }

    /// <summary>The floor along the ray down, found rather than assumed flat.</summary>
    private static bool Ground(DoorPoint place, out Vector3 feet)
    {
        // Casts down 8 m from 1.6 m and then from 3.5 m above; only ground with an up-normal above
        // 0.7, no steeper than about 46 degrees, counts.
        foreach (float above in new[] { 1.6f, 3.5f })
            if (Physics.Raycast(new Vector3(place.X, place.Y + above, place.Z), Vector3.down, out var hit,
                    8f, -1, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.7f)
            {
                feet = hit.point;
                return true;
            }
        feet = default;
        return false;
    }

    /// <summary>Which browsing guest a figure looks like, at most the first 255; anything else has no variant.</summary>
    private int Variant()
    {
        // Only a figure has a variant, picked from a per-night seed, so every stage shows the same
        // guest index.
        if (_watcherBody != WatcherBody.Figure) return 0;
        var guests = StoreManager.Instance == null ? null : StoreManager.Instance.allBrowsingNpcs;
        return guests == null ? 0
            : new SeededRandom(StorySeed.Stream(_nightSeed, "watcher figure")).Next(Math.Min(255, guests.Count));
    }

    /// <summary>Takes away the body standing outside this door, if there is one.</summary>
    private void Unwatch(Watch watch)
    {
        // Sends an updated watcher list only when a watcher was actually standing here.
        if (watch.Watcher == null) return;
        watch.Watcher = null;
        PublishWatchers();
    }

    private void Shut(Watch watch)
    {
        // A noticed opening that never finished is logged with how far its warnings got; a
        // finished one is not logged.
        var opening = watch.Opening!;
        if (opening.Noticed && !opening.Finished)
            Log.Info($"{watch.Spot.Name} was shut {Clock(opening.OpenSeconds)} after it opened" +
                     (opening.Stage == 0
                         ? ", before anything came"
                         : $", at warning {opening.Stage} of 3, and nothing came of it"));
        else if (!opening.Finished)
            Log.Verbose($"{watch.Spot.Name} was shut {Clock(opening.OpenSeconds)} after it opened");
        Unwatch(watch);
    }

    /// <summary>The bodies outside the doors as they stand now, sent from the host.</summary>
    private void PublishWatchers()
    {
        // Sends the watchers of resolved doors in catalogue order and shows them on the host too.
        if (!GameRefs.IsHost || _night < 0) return;
        var shown = new List<WatcherShown>();
        foreach (var spot in DoorCatalogue.All)
            if (_doors.TryGetValue(spot.Key, out var watch) && watch.Watcher != null)
                shown.Add(watch.Watcher);
        _lastWatchers = new DoorWatcherState(_night, shown);
        // The state is kept for late guests, broadcast, then shown locally.
        _channel!.Broadcast(WireMessageId.DoorWatcher, _lastWatchers.Encode());
        _watchers.Show(_lastWatchers);
    }

    private void OnWatchers(int sender, byte[] payload)
    {
        // Guests show what the host sends; the host's own broadcast is ignored here.
        if (GameRefs.IsHost) return;
        if (!DoorWatcherState.TryDecode(payload, out var state))
        {
            Once("a watcher send from the host did not read and was dropped");
            return;
        }
        _watchers.Show(state);
    }

    /// <summary>Before the game checks for a hunt: lets the caused hunt through and queues the intruders as a forced order.</summary>
    private void BeforeCheckForHunt(StoreManager? store)
    {
        // Acts once per caused hunt, and only when the game is not already letting doppels
        // through.
        if (!GameRefs.IsHost || !_huntCaused || store == null || store.doppelsLetThru != 0 || _queuedIntruders) return;
        // Raised to 1 for this call only; the postfix puts it back to 0.
        store.doppelsLetThru = 1;
        _raisedDoppels = true;
        // The roster is forced only into an empty queue.
        var queue = store.forceSpawnQueue;
        // The roster is queued only when the queue is empty, and the flag records that it was.
        if (queue != null && queue.Count == 0)
        {
            foreach (int id in _intruderRoster) queue.Add(id);
            _queuedIntruders = true;
        }
        Log.Info($"the hunt through {_huntDoor?.Name ?? "the door"} starts: the spider and {HuntMix.Describe(_intruderRoster)}");
    }

    private void AfterCheckForHunt(StoreManager? store)
    {
        // The flag is cleared whether or not the store was present.
        if (_raisedDoppels && store != null) store.doppelsLetThru = 0;
        _raisedDoppels = false;
    }

    private void Soon()
    {
        // Runs the first due action in list order and stops, so five lures queued 0.05 s apart
        // still run one per slow tick.
        float now = Time.time;
        for (int i = 0; i < _soon.Count; i++)
        {
            if (now < _soon[i].At) continue;
            var pending = _soon[i].Act;
            // Removed before running and followed by a return, so an action that queues more
            // cannot disturb the loop.
            _soon.RemoveAt(i);
            pending();
            return;
        }
    }

    private static GameObject? Trash()
    {
        // The first trash piece of the first browsing guest that has one, or null.
        var shoppers = StoreManager.Instance == null ? null : StoreManager.Instance.allBrowsingNpcs;
        for (int i = 0; shoppers != null && i < shoppers.Count; i++)
        {
            var guest = shoppers[i] == null ? null : shoppers[i].GetComponent<RegularBrowsingNPC>();
            var pieces = guest == null ? null : guest.trashPieces;
            if (pieces != null && pieces.Length > 0 && pieces[0] != null) return pieces[0];
        }
        return null;
    }

    /// <summary>The rack nearest this door's own place, so a raid there takes from THAT door and not whichever rack is first.</summary>
    private static RestockShelf? NearestShelf(DoorSpot door)
    {
        // The shelf nearest the door's inside point by straight distance; null when there are no
        // shelves.
        var all = Shelves.Instance == null ? null : Shelves.Instance.restockShelves;
        var at = new Vector3(door.Inside.X, door.Inside.Y, door.Inside.Z);
        RestockShelf? nearest = null;
        var distance = float.MaxValue;
        if (all == null) return null;
        foreach (var shelf in all)
        {
            if (shelf == null) continue;
            float d = Vector3.Distance(shelf.transform.position, at);
            if (d < distance) { distance = d; nearest = shelf; }
        }
        return nearest;
    }

    /// <summary>The customer a door let in spawns on a step just inside that door.</summary>
    private void BeforeCustomerSpawns(CurrentDayManager? day)
    {
        // Acts only on the host, for the one queue index the door customer took.
        if (!GameRefs.IsHost || day == null || _customerSlot < 0 || day.npcIndex != _customerSlot || _customerDoor == null)
            return;
        var store = StoreManager.Instance;
        if (store == null) return;
        // The step object is made once and reused; a scene load drops the reference.
        if (_step == null) _step = new GameObject("Overtime door step");
        _step.transform.position = new Vector3(_customerDoor.Inside.X, _customerDoor.Inside.Y, _customerDoor.Inside.Z);
        _heldSpawns = store.npcSpawnPoints;
        // For this one spawn the game sees a single spawn point; the postfix puts the held array
        // back.
        store.npcSpawnPoints = new Il2CppReferenceArray<Transform>(new Transform[] { _step.transform });
        Log.Info($"the next customer comes in through {_customerDoor.Name}");
        _customerSlot = -1; // One number, one customer, even if the game re-enters this for retries.
    }

    /// <summary>
    /// Restores the game's NPC spawn points if they were swapped.
    /// </summary>
    private void AfterCustomerSpawns()
    {
        if (_heldSpawns == null) return;
        var store = StoreManager.Instance;
        if (store != null) store.npcSpawnPoints = _heldSpawns;
        _heldSpawns = null;
    }

    /// <summary>The hunt spawns at the point nearest the door it comes through.</summary>
    private void BeforeHuntSpawns(HuntManager? hunt)
    {
        // Acts only on the host, with a hunt door set and spawn points present.
        if (!GameRefs.IsHost || hunt == null || _huntDoor == null || hunt.huntSpawnPoints == null ||
            hunt.huntSpawnPoints.Length == 0) return;
        var held = hunt.huntSpawnPoints;
        var outside = new Vector3(_huntDoor.Outside.X, _huntDoor.Outside.Y, _huntDoor.Outside.Z);
        Transform? nearest = null;
        float distance = float.MaxValue;
        // The point nearest the door's outside point is picked as the single spawn point.
        foreach (var point in held)
            if (point != null && Vector3.Distance(point.position, outside) < distance)
            {
                distance = Vector3.Distance(point.position, outside);
                nearest = point;
            }
        if (nearest == null) return;
        _heldHuntPoints = held;
        hunt.huntSpawnPoints = new Il2CppReferenceArray<Transform>(new Transform[] { nearest });
        // The lure is set for 3 s after the spawn.
        _lureAt = Time.time + LureAfterSeconds;
        Log.Info($"tonight's hunt comes out of the trees {distance:0}m from {_huntDoor.Name}");
    }

    private void AfterHuntSpawns(HuntManager? hunt)
    {
        // Restores the game's hunt spawn points and clears the forced queue that was filled for
        // this hunt.
        if (_heldHuntPoints != null && hunt != null) hunt.huntSpawnPoints = _heldHuntPoints;
        _heldHuntPoints = null;
        if (_queuedIntruders)
        {
            StoreManager.Instance?.forceSpawnQueue?.Clear();
            _queuedIntruders = false;
        }
    }

    /// <summary>Every hunter turned toward the door once the hunt has begun. Nothing else is touched.</summary>
    private bool Lure()
    {
        // Fires once per hunt spawn and always returns false, since turning hunters changes
        // nothing shown on the doors.
        if (_lureAt < 0 || Time.time < _lureAt || _huntDoor == null) return false;
        _lureAt = -1;
        var hunters = GameRefs.Hunt == null ? null : GameRefs.Hunt.allEnemies;
        var inside = new Vector3(_huntDoor.Inside.X, _huntDoor.Inside.Y, _huntDoor.Inside.Z);
        if (hunters == null) return false;
        Diagnostics.Doing($"door lure {_huntDoor.Key}");
        float at = Time.time;
        for (int i = 0; i < hunters.Count; i++)
        {
            var enemy = hunters[i];
            if (enemy == null) continue;
            // Each hunter is queued 0.05 s after the last, and its liveness is checked when its
            // turn runs.
            _soon.Add((at + 0.05 * i, () => { if (GameRefs.IsLive(enemy)) enemy.ChaseNonPlayerTarget(inside); }));
        }
        return false;
    }

    private void RestoreSpawns()
    {
        // Both after-spawn restores run, so Revert leaves no spawn array swapped.
        AfterCustomerSpawns();
        AfterHuntSpawns(GameRefs.Hunt);
    }

    /// <summary>The ledger row for this one review, or -1; every other review is written exactly as the game wrote it.</summary>
    private int ReviewRowFor(int reviewIndex, bool perfectReview, string? reviewLevel)
    {
        // Needs the host, an owed row, an ordinary review, the pack open and Extra Reviews on;
        // anything else keeps the game's index.
        if (!GameRefs.IsHost || _reviewOwed.Row <= 0 || !ContentIntegrity.IsOrdinaryReview(perfectReview, reviewIndex) ||
            !_words.Open || !_config.GetBool("60 Content", "Extra Reviews")) return -1;
        // A perfect review uses Row, any other uses Stock, making keys such as "Perfect Review 12"
        // or "{level} Stock Review 4".
        int row = perfectReview ? _reviewOwed.Row : _reviewOwed.Stock;
        string key = perfectReview
            ? $"Perfect Review {row.ToString(CultureInfo.InvariantCulture)}"
            : $"{reviewLevel} Stock Review {row.ToString(CultureInfo.InvariantCulture)}";
        if (row <= 0 || !GameText.HasMiscRow("Reviews", key)) return -1;
        // The owed review is spent once its row is found in the text.
        _reviewOwed = (-1, -1);
        Log.Info($"the review coming in is about the door ({key})");
        return row;
    }

    private void OnEmailShown(int night, string key)
    {
        // The owed email is marked sent only when it shows on tonight's night.
        if (GameRefs.IsHost && _emailAbout != null && night == _night) Book()?.MarkEmailed(_emailAbout.Night, night);
    }

    /// <summary>Whether the day was already complete before the tally, and which night is being completed.</summary>
    private void BeforeTally(StoreManager? store)
    {
        // A null store counts as already complete, so the postfix does nothing.
        _completedBefore = store == null || store.everyoneCompleted;
        _completingNight = GameRefs.SaveNight;
    }

    private void AfterTally(StoreManager? store)
    {
        // Only the tally that turns the day complete on the host writes the report and the book.
        if (_completedBefore || store == null || !store.everyoneCompleted || !GameRefs.IsHost) return;
        // A night this session never watched says nothing, rather than the last one it did.
        var report = _night == _completingNight ? DoorReport.From(_completingNight, _tonight) : null;
        // A null report clears the line shown at the end of the day.
        _reportLine.Report = report;
        if (report != null)
        {
            _channel!.Broadcast(WireMessageId.DoorReport, report.Encode());
            Log.Info($"night {_completingNight}: the report will say the doors cost {report.Things} thing" +
                     (report.Things == 1 ? string.Empty : "s"));
        }
        var book = Book();
        // A save that did not read back cleanly must not be written over.
        if (book == null || book.WasCorrupt || (_tonight.Count == 0 && _emailAbout == null &&
            book.Incidents.All(i => i.Night != _completingNight))) return;
        // Only incidents for the night being completed are committed.
        book.Commit(_completingNight, _tonight.Where(i => i.Night == _completingNight));
        // On a failed write the book stays in memory, so later nights this session still see it.
        if (!DoorsStore.Write(_bookSlot, book, out var warning))
            Log.Warning($"{warning}; the doors remember tonight until the game closes");
        Log.Info($"night {_completingNight} written for the doors: {_tonight.Count} times a door cost something");
    }

    private void OnReport(int sender, byte[] payload)
    {
        // Guests take the report from the host; the host set its own in AfterTally.
        if (GameRefs.IsHost) return;
        if (!DoorReport.TryDecode(payload, out var report))
        {
            Once("a door report from the host did not read and was dropped");
            return;
        }
        _reportLine.Report = report;
    }

    /// <summary>The end of the day closes every door that was still standing, bitten or not.</summary>
    private void CloseTheNight()
    {
        // Closes once per night on the host; both the real and fake end-of-day bus land here.
        if (!GameRefs.IsHost || _closed) return;
        _closed = true;
        // Dark countdowns and trails are kept; only openings and watchers go.
        foreach (var watch in _doors.Values) { watch.Opening = null; watch.Watcher = null; }
        Publish(null, DoorStepKind.Nothing, DoorCue.None, DoorPenalty.None);
        PublishWatchers();
    }

    /// <summary>The doors as they stand now, sent from the host; the last thing that happened is kept until something new does.</summary>
    private void Publish(DoorSpot? last, DoorStepKind kind, DoorCue cue, DoorPenalty penalty)
    {
        // Builds a snapshot of every resolved door and sends it; guests never publish.
        if (!GameRefs.IsHost || _night < 0) return;
        float now = Time.time;
        var shown = new List<DoorShown>();
        foreach (var spot in DoorCatalogue.All)
        {
            if (!_doors.TryGetValue(spot.Key, out var watch)) continue;
            var opening = watch.Opening;
            // Dark is sent as seconds left, 0 once the time has passed.
            float dark = watch.DarkUntil > now ? (float)(watch.DarkUntil - now) : 0f;
            shown.Add(new DoorShown(spot.Key, opening != null, opening?.Stage ?? 0, opening?.Penalty ?? DoorPenalty.None, dark, watch.Trail));
        }
        // Only a publish that carries a step moves the serial.
        if (kind != DoorStepKind.Nothing) _serial++;
        // An eventless publish carries the previous event forward, so after a bite and then a shut
        // the state still names the bite.
        _last = new DoorState(_night, _serial, shown, last?.Key ?? _last?.LastDoor,
            kind != DoorStepKind.Nothing ? kind : _last?.LastKind ?? kind,
            kind != DoorStepKind.Nothing ? cue : _last?.LastCue ?? cue,
            kind != DoorStepKind.Nothing ? penalty : _last?.LastPenalty ?? penalty, _emailKey,
            _huntDoor?.Key, _huntBrought);
        _channel!.Broadcast(WireMessageId.Doors, _last.Encode());
        _stage.Show(_last);
    }

    private void OnGuestGreeted(PlayerRef player)
    {
        // A guest who joins mid-night gets both the latest door state and watchers straight away.
        if (GameRefs.IsHost && _last != null) _channel!.SendToPlayer(player, WireMessageId.Doors, _last.Encode());
        if (GameRefs.IsHost && _lastWatchers != null) _channel!.SendToPlayer(player, WireMessageId.DoorWatcher, _lastWatchers.Encode());
    }

    private void OnState(int sender, byte[] payload)
    {
        // Guests show the host's door state; the host ignores its own broadcast.
        if (GameRefs.IsHost) return;
        if (!DoorState.TryDecode(payload, out var state))
        {
            Once("a door send from the host did not read and was dropped");
            return;
        }
        _stage.Show(state);
    }

    private void OnSceneReady()
    {
        _stage.SceneChanged();
        _watchers.SceneChanged();
        _doors.Clear(); // The doors are found again in the scene that was just loaded.
        _walkers.Clear();
        _openers.Clear();
        _step = null;
        _heldSpawns = null;
        _heldHuntPoints = null;
        _lureAt = -1;
        _lastTick = 0;
        _soon.Clear();
        _watching = false;
        // The host also forgets the night, so the next SetUpDay rebuilds even with the same day
        // number.
        if (GameRefs.IsHost) { _night = -1; _last = null; _lastWatchers = null; }
    }

    /// <summary>The hunt has ended: its end is noted, and an intruder's entry in the ledger is closed.</summary>
    private void HuntEnded()
    {
        // Runs wherever the end-of-hunt RPC runs, so every machine notes the end time.
        _huntEndedAt = Time.time;
        if (_intruderOut)
        {
            _intruderOut = false;
            ThreatBook.Ledger.Ended();
        }
    }

    /// <summary>The hazard lights coming up is the hunt beginning; the panel restyles to match.</summary>
    private void HazardLightsUp(StoreManager? store)
    {
        // Only the host records the start; every machine restyles the panel.
        if (GameRefs.IsHost) _huntStartedAt = Time.time;
        _stage.HuntPanel(store);
    }

    private void Once(string message)
    {
        // Logs a text the first time it is seen and ignores repeats.
        if (_told.Add(message)) Log.Info(message);
    }

    private static string Clock(double seconds)
    {
        // Whole minutes and padded seconds: 125.7 s reads 2:05.
        int whole = (int)seconds;
        return $"{whole / 60}:{whole % 60:00}";
    }

    /// <summary>
    /// Per-door state for one scene: resolved objects, tonight's opening and claim, and what is
    /// shown.
    /// </summary>
    private sealed class Watch
    {
        public Watch(DoorSpot spot) => Spot = spot;
        public DoorSpot Spot { get; }
        public GameObject? Root;
        public Interactable? Door;
        public Animator? Animator;
        /// <summary>
        /// Set when the door or its parts were not found; the door is then skipped until the next
        /// scene load.
        /// </summary>
        public bool Missing;
        /// <summary>
        /// Openings begun tonight, used to seed each one and to place its watcher.
        /// </summary>
        public int Openings;
        /// <summary>
        /// The crew opening in progress; null while shut or unclaimed.
        /// </summary>
        public DoorOpening? Opening;
        /// <summary>
        /// Time.time until which the door shows dark, 0 when not dark.
        /// </summary>
        public double DarkUntil;
        public bool Trail;
        public RestockShelf? Shelf;
        /// <summary>
        /// Why the penalty is held right now, or null; a change back from null lets the hold be
        /// logged again.
        /// </summary>
        public string? HeldFor;
        public WatcherShown? Watcher;
        public DoorOpener Opener;
        /// <summary>
        /// Claim state for a door opened outside the crew; while set, no opening runs.
        /// </summary>
        public DoorClaim? Unclaimed;
        /// <summary>
        /// Time.time when the door last read shut, the start of the window for naming its opener.
        /// </summary>
        public double LastSeenShut;
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    private static class NightBuiltPatch
    {
        /// <summary>
        /// Runs after higher-priority postfixes on SetUpDay, so the night is read as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CurrentDayManager __instance) => _live?.NightBuilt(__instance);
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    private static class SceneReadyPatch
    {
        /// <summary>
        /// Every scene load resets the module's scene-bound state.
        /// </summary>
        private static void Postfix() => _live?.OnSceneReady();
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.ActuallySpawnNPC))]
    private static class CustomerSpawnPatch
    {
        /// <summary>
        /// The prefix swaps the spawn point and the postfix puts it back around each NPC spawn.
        /// </summary>
        private static void Prefix(CurrentDayManager __instance) => _live?.BeforeCustomerSpawns(__instance);
        private static void Postfix() => _live?.AfterCustomerSpawns();
    }

    [HarmonyPatch(typeof(HuntManager), nameof(HuntManager.SpawnEnemies))]
    private static class HuntSpawnPatch
    {
        /// <summary>
        /// The same swap and restore is done for hunt spawn points around the enemy spawn.
        /// </summary>
        private static void Prefix(HuntManager __instance) => _live?.BeforeHuntSpawns(__instance);
        private static void Postfix(HuntManager __instance) => _live?.AfterHuntSpawns(__instance);
    }

    [HarmonyPatch(typeof(Interactable), nameof(Interactable.Rpc_Interact))]
    private static class PressPatch
    {
        /// <summary>
        /// Presses count only on watched nights and on the host.
        /// </summary>
        private static void Postfix(Interactable __instance, PlayerRef player)
        {
            // Our own lone-RPC replay is the host's doing and is not a player throwing a door open.
            if (_live != null && _live._watching && GameRefs.IsHost && !LoneRpcModule.Sending) _live.Pressed(__instance, player);
        }
    }

    [HarmonyPatch(typeof(CanEnterDoor), nameof(CanEnterDoor.OnTriggerEnter))]
    private static class WalkThroughPatch
    {
        private static void Postfix(CanEnterDoor __instance, Collider other)
        {
            // Walk-throughs are recorded only on watched nights and on the host.
            if (_live != null && _live._watching && GameRefs.IsHost) _live.WalkedInto(__instance, other);
        }
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CheckForHunt))]
    private static class CheckForHuntPatch
    {
        /// <summary>
        /// Wraps the game's hunt check so a caused hunt is let through for that one call.
        /// </summary>
        private static void Prefix(StoreManager __instance) => _live?.BeforeCheckForHunt(__instance);
        private static void Postfix(StoreManager __instance) => _live?.AfterCheckForHunt(__instance);
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_EndHunt))]
    private static class HuntEndPatch
    {
        /// <summary>
        /// The hunt end records its time and closes an intruder's ledger entry.
        /// </summary>
        private static void Postfix() => _live?.HuntEnded();
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_StartHazardLights))]
    private static class HazardPatch
    {
        /// <summary>
        /// Hazard lights mark the hunt's start.
        /// </summary>
        private static void Postfix(StoreManager __instance) => _live?.HazardLightsUp(__instance);
    }

    /// <summary>The end-of-day bus closes the night.</summary>
    [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_EODBus))]
    private static class BusPatch
    {
        /// <summary>
        /// The prefix closes the doors before the bus runs.
        /// </summary>
        private static void Prefix() => _live?.CloseTheNight();
    }

    [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_EODFakeBus))]
    private static class FakeBusPatch
    {
        /// <summary>
        /// The fake bus closes the night the same way.
        /// </summary>
        private static void Prefix() => _live?.CloseTheNight();
    }

    /// <summary>The tally runs once per day on every machine; the owed doors are written from here and nowhere else.</summary>
    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CheckWhosCompletedDay))]
    private static class TallyPatch
    {
        /// <summary>
        /// The prefix notes whether the day was already complete and which night it is.
        /// </summary>
        private static void Prefix(StoreManager __instance) => _live?.BeforeTally(__instance);
        private static void Postfix(StoreManager __instance) => _live?.AfterTally(__instance);
    }

    [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
    private static class ReviewPatch
    {
        /// <summary>
        /// Runs after normal-priority prefixes, so the index it receives is the one they left.
        /// </summary>
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void Prefix(ref int reviewIndex, bool perfectReview, string? reviewLevel)
        {
            int row = _live?.ReviewRowFor(reviewIndex, perfectReview, reviewLevel) ?? -1;
            // Only a positive row replaces the review index; otherwise the game's choice stands.
            if (row > 0) reviewIndex = row;
        }
    }

    /// <summary>Checking the mail lets the door's email be put in.</summary>
    [HarmonyPatch(typeof(EmailManager), nameof(EmailManager.Rpc_CheckMail))]
    private static class MailPatch
    {
        /// <summary>
        /// Checking or clicking mail lets the stage put in the door's email.
        /// </summary>
        private static void Postfix() => _live?._stage.ApplyEmail();
    }

    [HarmonyPatch(typeof(EmailManager), nameof(EmailManager.ClickEmail))]
    private static class MailOpenedPatch
    {
        private static void Postfix() => _live?._stage.ApplyEmail();
    }

    [HarmonyPatch(typeof(EndOfDayReport), nameof(EndOfDayReport.Rpc_ShowQuota))]
    private static class ReportQuotaPatch
    {
        /// <summary>
        /// The report line is shown both when the quota shows and before the customer report
        /// starts.
        /// </summary>
        private static void Postfix(EndOfDayReport __instance) => _live?._reportLine.Show(__instance);
    }

    [HarmonyPatch(typeof(EndOfDayReport), nameof(EndOfDayReport.Rpc_StartCustomerReport))]
    private static class ReportCustomersPatch
    {
        private static void Prefix(EndOfDayReport __instance) => _live?._reportLine.Show(__instance);
    }

    [HarmonyPatch(typeof(FlickeringLightsEvent), nameof(FlickeringLightsEvent.Rpc_FlickSwitch))]
    private static class LightsBackPatch
    {
        /// <summary>
        /// The lights flicking back clears the stage's dark and every door's dark countdown.
        /// </summary>
        private static void Postfix() { _live?._stage.LightsBack(); if (_live != null) foreach (var w in _live._doors.Values) w.DarkUntil = 0; }
    }

    /// <summary>A bush shaken in the trees, heard by the player who walked into it.</summary>
    [HarmonyPatch(typeof(PlayerManager), "OnTriggerEnter")]
    private static class SoundTriggerPatch
    {
        private static void Postfix(PlayerManager __instance, Collider other)
        {
            // Ignored when unwatched, once the night's sound sign is spent, or without both
            // parties.
            if (_live == null || !_live._watching || _live._soundSignTaken || __instance == null || other == null) return;
            // The trigger's parent is taken as the sound source.
            var sound = ((Component)other).transform.parent;
            if (sound == null) return;
            var networkObject = __instance.Object;
            if (networkObject == null || !networkObject.HasInputAuthority) return; // Somebody else's trigger says nothing about your ears.
            // Only triggers SoundSigns recognises by trigger and parent name count.
            if (!SoundSigns.IsSoundTrigger(((UnityEngine.Object)other).name, ((UnityEngine.Object)sound).name)) return;
            // A ShakeyBush child, when present, gives the sound's position; otherwise the
            // parent's.
            var emitter = sound.Find("ShakeyBush");
            _live.Heard((emitter == null ? sound : emitter).position, "a bush in the trees");
        }
    }

    /// <summary>The footsteps the game plays behind a player in the forest.</summary>
    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.PlayFootstep))]
    private static class FootstepPatch
    {
        private static void Postfix(PlayerManager __instance)
        {
            // Only a player in the forest, on watched nights before the sound sign is spent.
            if (_live == null || !_live._watching || _live._soundSignTaken || __instance == null || !__instance.inForest) return;
            var behind = __instance.forestBehindSFX;
            // The behind-player sound object must be active in the hierarchy for its position to
            // count.
            if (behind == null || !behind.activeInHierarchy) return;
            var instance = __instance.Object;
            // Only the player's own machine hears its footsteps; Heard then returns at once unless
            // this is the host.
            if (instance == null || !instance.HasInputAuthority) return;
            _live.Heard(behind.transform.position, $"footsteps behind {((UnityEngine.Object)__instance).name} in the trees");
        }
    }

    /// <summary>A hit on a spawned watcher is swallowed on the host, so it does nothing.</summary>
    [HarmonyPatch(typeof(Hittable), nameof(Hittable.Rpc_CMD_Hit))]
    private static class WatcherHitPatch
    {
        private static bool Prefix(Hittable __instance)
        {
            // Hits on anything else, or off the host, go through unchanged.
            if (!GameRefs.IsHost || !DoorWatcherStage.IsSpawnedWatcher(__instance)) return true;
            // The RPC is not sent on, and false skips the game's own hit code.
            __instance.InvokeRpc = false;
            return false;
        }
    }

    /// <summary>A spawned watcher cannot be killed: the death call is swallowed on the host.</summary>
    [HarmonyPatch(typeof(Hittable), nameof(Hittable.Rpc_CMD_Die))]
    private static class WatcherDiePatch
    {
        private static bool Prefix(Hittable __instance)
        {
            // Death calls on spawned watchers are swallowed the same way as hits.
            if (!GameRefs.IsHost || !DoorWatcherStage.IsSpawnedWatcher(__instance)) return true;
            __instance.InvokeRpc = false;
            return false;
        }
    }
}
