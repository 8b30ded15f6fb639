using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Night;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Features.Unpredict;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.Scares;

/// <summary>
/// A harmless being seen this night may turn into a hunt enemy of a kind the save has met. A tell comes
/// first - nearby lights fail or the being turns its head toward the witness - then it is handed to the
/// stalker or spawned where it stood, and <c>HuntManager.CheckEnemiesLeft</c> is held while it is out.
/// Off unless turned on.
/// </summary>
internal sealed partial class HarmlessTurnModule : ModuleBase
{
    private const float LookEvery = 0.5f, SteerEvery = 4f;

    private const float GuardAfterSeconds = 10f;
    private const float LightsReach = 10f, LightsReachFar = 25f;
    private const int MostLights = 4;

    /// <summary>
    /// Within this far of the computer the witness counts as busy at the counter.
    /// </summary>
    private const float BusyReach = 2.5f;
    private const float FaceDegreesPerSecond = 120f;

    // Where a player's focus is, a fair way above their feet.
    private const float EyeHeight = 1.6f;

    /// <summary>
    /// A line of sight blocked this close to the point looked at still counts as clear.
    /// </summary>
    private const float ClearWithin = 2f;

    /// <summary>Shown as a hint once a turned being has gone.</summary>
    private const string GoneHint = "They are gone. You are now safe.";

    /// <summary>
    /// Where each sighting's being is found on the day manager.
    /// </summary>
    private static readonly Dictionary<string, Func<CurrentDayManager, GameObject>> Subjects =
        new Dictionary<string, Func<CurrentDayManager, GameObject>>(StringComparer.Ordinal)
        {
            ["the ambulance"] = day => day.ambulance,
            ["the doppelganger at the pumps"] = day => day.doppelDrinkingPetrol,
            ["the dentist by the dumpster"] = day => day.night4Dentist,
            ["the dentist on the bus"] = day => day.dentistOnBus,
            ["the dentist on the roof"] = day => day.dentistOnRoof,
            ["the crawling dentist"] = day => day.crawlingDentist,
            ["the bathroom guy"] = day => day.bathroomGuy,
            ["the dentist in storage"] = day => day.dentistInStorage,
            ["the camouflaged monster"] = day => day.camouflagedMonster,
            ["the ten antlers"] = day => Figure(day.tenAntlers),
            // The shrine event's forest objects are a child of the EventManager, so they are found there.
            ["the antlers in the forest"] = day => Figure(ForestObjects()),
        };

    private static HarmlessTurnModule _live;
    private static nint _figuresOf;
    private static List<Transform> _figures;

    private readonly OvertimeConfig _config;
    private readonly Action _tick;

    private ChannelModule _channel;
    private int _night = -1;
    private int _scene;

    private IReadOnlyList<int> _sent = Array.Empty<int>();
    private readonly HashSet<string> _rolled = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<Pending> _pending = new List<Pending>();
    private float _lastTick = -1f;
    private float _huntStartedAt = -1f, _huntEndedAt = -1f;
    private float _guardUntil = -1f;
    private int _firstHuntNight;
    private string _whyNotTonight;
    private Computer _computer;
    private string _forced;
    private Turn _turn;
    private GuestTell _guest;
    private float _nextLook;
    private bool _spawning;
    private bool _endless;
    private ulong _nightSeed;

    /// <summary>A sighting that will turn, waiting for its moment.</summary>
    private sealed class Pending
    {
        public Pending(HarmlessSighting sighting, bool forced) { Sighting = sighting; Forced = forced; }

        public HarmlessSighting Sighting { get; }
        public bool Forced { get; }

        // When the witness was first found busy, so the wait can be given up on.
        public float BusySince { get; set; } = -1f;
        public string Held { get; set; }
    }

    private sealed class Turn
    {
        public HarmlessSighting Sighting;
        public GameObject Subject;
        public PlayerManager Witness;
        public int WitnessId;
        public int Kind;
        public TurnTell Tell;
        public List<Light> Lights;
        public Vector3 At;
        public float ComeAt;
        public float GoneAt;
        public float SteerAt;
        public bool Out;
        public Enemy Enemy;
        public GameObject Holder;
    }

    /// <summary>A being the guests are seeing, without the strategist that decided it.</summary>
    private sealed class GuestTell
    {
        public GameObject Subject;
        public int Witness;
        public bool Faces;
        public List<Light> Lights;
    }

    public HarmlessTurnModule(OvertimeConfig config) : base("Turns")
    {
        _config = config;
        _tick = Tick;
    }

    protected override IEnumerable<Type> PatchTypes { get; } = new[]
    {
        typeof(NightStartPatch),
        typeof(AmbulancePatch),
        typeof(PumpsPatch),
        typeof(DumpsterDentistPatch),
        typeof(BusPatch),
        typeof(RoofPatch),
        typeof(CrawlingPatch),
        typeof(BathroomPatch),
        typeof(StoragePatch),
        typeof(CamouflagedPatch),
        typeof(TenAntlersPatch),
        typeof(ForestAntlersPatch),
        typeof(HazardPatch),
        typeof(HuntEndPatch),
        typeof(EnemiesLeftPatch),
        typeof(SpawnOnePatch),
        typeof(DayEndPatch),
    };

    private bool On => _config.Scares != ScareLevel.Off && _config.GetBool("40 Scares", "Harmless Can Turn");

    private int Odds => _config.GetInt("40 Scares", "Harmless Turn Odds");

    /// <summary>
    /// The chance each sighting tonight has to turn.
    /// </summary>
    private double ChanceTonight =>
        ChaosState.On
            ? ChaosDial.TurnChance(_night, _endless, _firstHuntNight, Odds, 0)
            : HarmlessTurns.Tonight(
                _night, _endless, _firstHuntNight, Odds, HarmlessSightings.MostTonight(_night, _endless, _config.GetInt("40 Scares", "Night Scare Budget")));

    protected override void Apply()
    {
        // The channel module has to be applied before this one, or Apply throws.
        _channel = ChannelModule.Live ?? throw new InvalidOperationException("the channel is not loaded");

        _channel.Handle(WireMessageId.HarmlessTurn, OnMessage);

        OvertimeDriver.AddSlow(_tick);

        // Set last, so the patches reach this module only once the handler and tick are in place.
        _live = this;
        Log.Info("Harmless Can Turn is " + (On ? "on, odds " + Odds + "%" : "off"));
    }

    protected override void Revert()
    {
        _channel?.Forget(WireMessageId.HarmlessTurn);
        OvertimeDriver.RemoveSlow(_tick);
        _live = null;
    }

    private void StartNight(CurrentDayManager day)
    {
        var sceneHandle = day.gameObject.scene.handle;
        // The same day number in a different scene, such as after a reload, still counts as a new
        // night.
        if (day.curDay == _night && sceneHandle == _scene)
        {
            return;
        }

        // A new night can arrive without the old one's DayEnd having run through this, so whatever is
        // still out is swept before this night is set up.
        Drop("a new night");

        _rolled.Clear();
        _pending.Clear();
        _huntStartedAt = -1f;
        _huntEndedAt = -1f;
        _guardUntil = -1f;
        _computer = null;

        _night = day.curDay;
        _scene = sceneHandle;

        var slot = SaveManager.CurrentSaveSlot;
        var save = SaveManager.Instance;
        var saveSeed = StoryVarietyModule.SaveSeed(save);
        var slotName = slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _endless = day.endlessMode || SaveManager.GetGameMode(slot) >= 1;
        _nightSeed = StorySeed.For(saveSeed, slot, _night);

        // Endless keeps its record in PlayerPrefs under the slot's key, written by Spawned. Other
        // modes read it from the save.
        var record = _endless
            ? HuntsMet.Decode(PlayerPrefs.GetString(EndlessMetKey(slot), string.Empty))
            : UnpredictHuntModule.Record(save);
        _sent = record.Sent(saveSeed, _night);

        _firstHuntNight = 0;
        for (var night = 1; night < _night; night++)
        {
            // Sent(seed, n) counts what was sent before night n, so asking for night + 1 finds the
            // first night with a hunt on or before it. For example, a first hunt on night 3 gives
            // an empty list for 3 and a filled one for 4, so this yields 3. Only earlier nights
            // are searched; with none, the value stays 0.
            if (record.Sent(saveSeed, night + 1).Count > 0)
            {
                _firstHuntNight = night;
                break;
            }
        }

        _whyNotTonight = HarmlessTurns.WhyNotTonight(
            _night,
            _endless,
            save == null ? 0 : save.huntsDone,
            PlayerPrefs.GetInt(slotName + "SpawnedDemented", 0) == 1,
            PlayerPrefs.GetInt(slotName + "SpawnedJackInTheBox", 0) == 1,
            _sent);

        ThreatBook.Tonight(day);

        Log.Verbose("night " + _night + ": " + (_whyNotTonight ?? "sightings may turn, " +
            (ChanceTonight * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "% each, met " + HuntMix.Describe(_sent)));
    }

    private void Up(string id, CurrentDayManager day)
    {
        if (!GameRefs.IsHost || day == null)
        {
            return;
        }

        StartNight(day);

        // Marked before any chance is rolled, so a being that turns the odds down and is then seen again
        // is not given a second roll - including one that comes back after its own turn was cut short.
        if (!_rolled.Add(id))
        {
            return;
        }

        var sighting = HarmlessSightings.Find(id);
        var forced = string.Equals(_forced, id, StringComparison.Ordinal);
        if (sighting == null || !sighting.CanTurn)
        {
            return;
        }

        if (!forced)
        {
            if (!On || _whyNotTonight != null)
            {
                return;
            }

            var chance = ChanceTonight;
            if (!HarmlessTurns.Turns(_nightSeed, id, 0, chance))
            {
                Log.Verbose("night " + _night + ": " + id + " stays harmless");
                return;
            }
        }

        // A pending force is spent only when a sighting is queued. A forced id that finds no
        // sighting, or one that cannot turn, keeps the force.
        _forced = null;
        _pending.Add(new Pending(sighting, forced));
        Log.Verbose("night " + _night + ": " + id + " will not stay harmless" + (forced ? " (forced)" : string.Empty));
    }

    private void Force(string id)
    {
        _forced = id;

        // Lets a sighting already rolled this night be rolled again.
        _rolled.Remove(id);
    }

    // -- host side: deciding, telling, watching, coming up ---------------------

    private void Tick()
    {
        // A guest plays the tell the host names.
        if (_guest != null)
        {
            GuestTick();
        }

        if (_turn == null && _pending.Count == 0)
        {
            return;
        }

        var now = Time.time;
        // The first tick gives a step of 0, and a clock that went backwards gives 0 rather than a
        // negative turn.
        var step = _lastTick < 0 ? 0f : Math.Max(0f, now - _lastTick);
        _lastTick = now;

        if (!GameRefs.IsHost)
        {
            return;
        }

        if (_turn != null)
        {
            Advance(now, step);
            return;
        }

        if (now < _nextLook)
        {
            return;
        }

        _nextLook = now + LookEvery;

        var day = CurrentDayManager.Instance;
        // Sightings queued for another night are not looked at, but they stay in the queue until
        // StartNight clears it.
        if (day == null || day.curDay != _night)
        {
            return;
        }

        var moment = Moment(day, now);
        for (var i = 0; i < _pending.Count; i++)
        {
            var pending = _pending[i];

            // Unforced sightings wait while the feature is off.
            if (!pending.Forced && !On)
            {
                // Forced sightings go ahead even with the feature off.
                continue;
            }

            var subject = Subject(pending.Sighting.Id, day);
            if (subject == null || !subject.activeInHierarchy)
            {
                continue;
            }

            var at = subject.transform.position;
            var witness = Witness(subject, at);
            if (witness == null)
            {
                continue;
            }

            // The strategist has the last word; a held sighting stays in the queue so the rest are still read.
            var wanted = ThreatBook.Tonight(day).WhyNot(moment);
            // A change of reason is logged once; the same reason on later looks is not logged
            // again.
            if (wanted != null)
            {
                if (pending.Held != wanted)
                {
                    pending.Held = wanted;
                    Log.Verbose(pending.Sighting.Id + " waits: " + wanted);
                }
                continue;
            }

            // The busy time passed is 0 until the witness is first found busy. BusySince is only
            // ever set once per pending sighting.
            var wait = HarmlessTurns.Hold(Busy(witness), pending.BusySince < 0 ? 0f : now - pending.BusySince);
            if (wait == TurnHoldStep.Wait)
            {
                if (pending.BusySince < 0)
                {
                    pending.BusySince = now;
                    Log.Verbose(pending.Sighting.Id + " waits for " + Who(witness) + " to leave the counter");
                }
                continue;
            }

            // Removed before the GiveUp or Begin branch. Returning straight after means the
            // shifted index is never used, and at most one sighting is settled per look.
            _pending.RemoveAt(i);

            if (wait == TurnHoldStep.GiveUp)
            {
                Log.Info("night " + _night + ": " + pending.Sighting.Id + " stayed harmless, " + Who(witness) +
                    " never left the counter");
                return;
            }

            Begin(pending, subject, witness, day, now);
            return;
        }
    }

    /// <summary>
    /// What the strategist needs to know about this moment of the night.
    /// </summary>
    private ThreatMoment Moment(CurrentDayManager day, float now)
    {
        var store = StoreManager.Instance;
        var hunt = GameRefs.Hunt;
        var hunting = (store != null && store.inHunt) || (hunt != null && hunt.huntInProgress) ||
                      (_huntStartedAt >= 0 && _huntStartedAt > _huntEndedAt);

        return new ThreatMoment(
            now,
            HuntBudget.Crew(GameRefs.Runner?.SessionInfo is { IsValid: true } info ? info.PlayerCount : 0,
                store == null || store.playerMans == null ? 0 : store.playerMans.Count),
            hunting,
            HuntSoon(day) ? 0 : -1,
            hunting ? -1f : _huntEndedAt,
            ThreatLedger.Met(_endless, SaveManager.Instance == null ? 0 : SaveManager.Instance.huntsDone, _sent.Count));
    }

    /// <summary>
    /// Whether a hunt is the current or the next occurrence of the day.
    /// </summary>
    private static bool HuntSoon(CurrentDayManager day)
    {
        var roster = day.listOfOccurrences;
        if (roster == null)
        {
            return false;
        }

        // Only the current occurrence and the one after it are checked. A negative curOccurrence
        // starts at 0, but the window still ends at curOccurrence + 1.
        for (var i = Math.Max(0, day.curOccurrence); i < roster.Count && i <= day.curOccurrence + 1; i++)
        {
            if (string.Equals(roster[i], "HUNT", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static GameObject Subject(string id, CurrentDayManager day)
    {
        if (day == null || !Subjects.TryGetValue(id, out var find))
        {
            return null;
        }

        return find(day);
    }

    private static GameObject _forest;
    private static int _forestScene = -1;

    /// <summary>
    /// The shrine event's forest objects - a child of the EventManager. A changed scene is all it takes
    /// to look again.
    /// </summary>
    private static GameObject ForestObjects()
    {
        var manager = EventManager.Instance;
        var scene = manager == null ? -1 : manager.gameObject.scene.handle;
        if (scene != _forestScene)
        {
            _forestScene = scene;
            var shrine = manager == null ? null : manager.GetComponentInChildren<ShrineEvent>(true);
            _forest = shrine == null ? null : shrine.forestObjects;
        }

        return _forest;
    }

    /// <summary>
    /// The player the subject is plainly in view of, or null.
    /// </summary>
    private static PlayerManager Witness(GameObject subject, Vector3 at)
    {
        var store = StoreManager.Instance;
        var all = store?.playerMans;
        if (all == null)
        {
            return null;
        }

        var players = new List<Onlooker>(all.Count);
        var byId = new Dictionary<int, PlayerManager>();
        for (var i = 0; i < all.Count; i++)
        {
            var candidate = all[i];
            if (!GameRefs.IsLive(candidate) || candidate.downed)
            {
                continue;
            }

            var tf = candidate.transform;
            var position = tf.position;
            var forward = tf.forward;
            var id = candidate.Object.InputAuthority.PlayerId;
            byId[id] = candidate;
            players.Add(new Onlooker(id, position.x, position.z, forward.x, forward.z));
        }

        // The point looked at is one unit above where the being stands.
        var target = at + Vector3.up * 1f;
        var witnessId = HarmlessSightings.Witness(players, at.x, at.z, onlooker =>
        {
            var eye = byId[onlooker.Id].transform.position + Vector3.up * EyeHeight;

            // Every layer but Ignore Raycast, triggers ignored: a hit close to the point looked at, or on
            // the subject itself, still leaves it in view.
            return !Physics.Linecast(eye, target, out var hit, -5, QueryTriggerInteraction.Ignore)
                || Vector3.Distance(hit.point, target) < ClearWithin
                || hit.transform != null && hit.transform.IsChildOf(subject.transform);
        });

        return witnessId >= 0 && byId.TryGetValue(witnessId, out var player) ? player : null;
    }

    /// <summary>
    /// Whether the player is at the computer - by their own flag on their own machine, or by their
    /// distance to it on any machine.
    /// </summary>
    private bool Busy(PlayerManager player)
    {
        // lookingAtComputer is only read for the player this machine controls; everyone else is
        // judged by distance.
        if (player.Object.HasInputAuthority && player.lookingAtComputer)
        {
            return true;
        }

        if (_computer == null)
        {
            _computer = Computer.Instance;
        }

        return _computer != null && Vector3.Distance(_computer.transform.position, player.transform.position) < BusyReach;
    }

    private static string Who(PlayerManager player) =>
        player == null || player.Object == null ? "nobody" : "player " + player.Object.InputAuthority.PlayerId;

    private void Begin(Pending pending, GameObject subject, PlayerManager witness, CurrentDayManager day, float now)
    {
        var sighting = pending.Sighting;
        var hunt = GameRefs.Hunt;
        var costs = CostTable(hunt);
        var kind = HarmlessTurns.Kind(sighting.LooksLike, _sent, costs);

        // A forced turn falls back to the first kind.
        if (kind < 0 && pending.Forced)
        {
            kind = 0;
        }

        // A forced turn still stays harmless when there is no hunt manager.
        if (kind < 0 || hunt == null)
        {
            Log.Info("night " + _night + ": " + sighting.Id + " stayed harmless, nothing the save has met can come");
            return;
        }

        var at = subject.transform.position;
        var tell = HarmlessTurns.Tell(_nightSeed, sighting.Id, 0, sighting.Tells);

        var lights = tell == TurnTell.LightsFail ? LightsNear(at) : null;

        // A being that cannot face the witness gives the lights instead, if it has them.
        if (tell == TurnTell.Faces && !CanFace(subject))
        {
            tell = Contains(sighting.Tells, TurnTell.LightsFail) ? TurnTell.LightsFail : TurnTell.None;
            lights = tell == TurnTell.LightsFail ? LightsNear(at) : null;
        }

        // With no usable light in reach, Faces is tried instead, under the same CanFace rule.
        if (tell == TurnTell.LightsFail && (lights == null || lights.Count == 0))
        {
            tell = Contains(sighting.Tells, TurnTell.Faces) && CanFace(subject) ? TurnTell.Faces : TurnTell.None;
        }

        if (tell == TurnTell.None)
        {
            Log.Info("night " + _night + ": " + sighting.Id + " stayed harmless, it had no tell it could give here");
            return;
        }

        // Counted here, once.
        ThreatBook.Ledger.Took(ThreatSource.TurnedSighting, now);

        _turn = new Turn
        {
            Sighting = sighting,
            Subject = subject,
            Witness = witness,
            WitnessId = witness.Object.InputAuthority.PlayerId,
            Kind = kind,
            Tell = tell,
            Lights = lights,
            At = at,
            ComeAt = now + (float)HarmlessTurns.TellSeconds,
            GoneAt = now + (float)(HarmlessTurns.TellSeconds + HarmlessTurns.OutSeconds(_nightSeed, sighting.Id, 0)),
        };

        Diagnostics.Doing("harmless turn " + sighting.Id);

        // Guests find their own lights near the same point from the message, so each machine turns
        // off the lights it finds.
        Switch(lights, false);
        Send(TurnPhase.Tell);

        Log.Info("night " + _night + ": " + sighting.Id + " turned for " + Who(witness) + ", a " +
            HuntMix.Name(kind) + " in " + HarmlessTurns.TellSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
            "s (" + (tell == TurnTell.Faces ? "it faced them" : lights.Count + " lights failed") + ")");

        NightPlanModule.Note(pending.Sighting.Id + " was not just standing there");
    }

    private void Advance(float now, float step)
    {
        var turn = _turn;

        if (!turn.Out)
        {
            if (turn.Tell == TurnTell.Faces)
            {
                Face(turn.Subject, turn.Witness == null ? null : turn.Witness.transform, step);
            }

            if (now >= turn.ComeAt)
            {
                Come(turn, now);
            }

            return;
        }

        if (turn.Enemy == null || !turn.Enemy.gameObject.activeInHierarchy)
        {
            End("it was put down", hint: true);
            return;
        }

        if (now >= turn.GoneAt)
        {
            End("its time was up", hint: true);
            return;
        }

        if (now >= turn.SteerAt && turn.Witness != null && GameRefs.IsLive(turn.Witness) && !turn.Witness.downed)
        {
            turn.SteerAt = now + SteerEvery;

            // Without a target the enemy has nowhere to go.
            turn.Enemy.ChaseNonPlayerTarget(turn.Witness.transform.position);
        }
    }

    private void Come(Turn turn, float now)
    {
        // Handed to the stalker when it takes it; only otherwise is the enemy spawned here.
        if (StalkerModule.Live != null &&
            StalkerModule.Live.TakeOver(turn.Sighting.Id, turn.At, turn.WitnessId, allClear =>
            {
                Switch(turn.Lights, true);
                Send(allClear ? TurnPhase.Gone : TurnPhase.Cut, turn);
                if (allClear)
                {
                    ShowGoneHint();
                }
            }))
        {
            _turn = null;
            if (turn.Subject != null)
            {
                turn.Subject.SetActive(false);
            }

            Send(TurnPhase.Comes, turn);
            Log.Info("night " + _night + ": " + turn.Sighting.Id + " is out as the stalker");
            return;
        }

        var hunt = GameRefs.Hunt;
        // Kind indexes monsterObjs, so a kind past its end cannot be spawned.
        if (hunt == null || hunt.monsterObjs == null || turn.Kind >= hunt.monsterObjs.Length ||
            hunt.allEnemies == null || hunt.allEnemyHolders == null)
        {
            End("the hunt manager is not there", hint: false);
            return;
        }

        var before = hunt.allEnemies.Count;
        var beforeHolders = hunt.allEnemyHolders.Count;
        var spawned = hunt.enemiesSpawned;

        Diagnostics.Doing("harmless turn " + turn.Sighting.Id + ", SpawnEnemy " + turn.Kind);

        // SpawnEnemy's own count is put back afterwards, so this spawn does not count toward the hunt.
        _spawning = true;
        hunt.SpawnEnemy(turn.Kind);
        _spawning = false;
        // SpawnEnemy bumps enemiesSpawned, and the hunt reads that count. Writing back the value
        // taken before the spawn keeps this enemy from counting toward a real hunt.
        hunt.enemiesSpawned = spawned;

        // SpawnEnemy gives no result, so success is judged by both lists growing. If either did
        // not grow, nothing can be taken from their ends.
        if (hunt.allEnemies.Count <= before || hunt.allEnemyHolders.Count <= beforeHolders)
        {
            // Nothing was added, so SpawnEnemy refused.
            End("SpawnEnemy sent nothing", hint: false);
            return;
        }

        // The enemy and its holder are taken as the last entries, which assumes SpawnEnemy appends
        // to both lists.
        turn.Enemy = hunt.allEnemies[^1];
        turn.Holder = hunt.allEnemyHolders[^1];
        turn.Out = true;
        // The first steer comes one second after the spawn, then every SteerEvery seconds.
        turn.SteerAt = now + 1f;

        // CheckEnemiesLeft is held until a while after the being is due to go.
        _guardUntil = turn.GoneAt + GuardAfterSeconds;
        Place(turn.Enemy, Spot(hunt, turn.At, turn.Sighting.Place));

        if (turn.Subject != null)
        {
            turn.Subject.SetActive(false);
        }

        Send(TurnPhase.Comes);

        Log.Info("night " + _night + ": the " + HuntMix.Name(turn.Kind) + " is out where " + turn.Sighting.Id + " stood");
    }

    /// <summary>
    /// Where the enemy appears: the nearest ground when the sighting's place takes it, else the hunt spawn
    /// point nearest to where the being stood, or that spot itself when there are none.
    /// </summary>
    internal static Vector3 Spot(HuntManager hunt, Vector3 at, SightingPlace place)
    {
        var grid = AstarPath.active;
        if (grid != null)
        {
            var near = grid.GetNearest(at).position;

            // Ground is judged by horizontal and vertical offset separately, so the rule can tell
            // a roof from a spot beside the being.
            var horizontal = new Vector2(near.x - at.x, near.z - at.z).magnitude;
            if (HarmlessTurns.TakesNearestGround(place, horizontal, near.y - at.y))
            {
                return near;
            }
        }

        var best = at;
        var distance = float.MaxValue;
        var points = hunt.huntSpawnPoints;
        // With no spawn points, or none set, the being's own spot is kept.
        for (var i = 0; points != null && i < points.Length; i++)
        {
            if (points[i] != null && Vector3.Distance(points[i].position, at) < distance)
            {
                distance = Vector3.Distance(points[i].position, at);
                best = points[i].position;
            }
        }

        return best;
    }

    /// <summary>
    /// The path component is teleported so it does not pull the enemy back, and the transform is
    /// written as well.
    /// </summary>
    private static void Place(Enemy enemy, Vector3 spot)
    {
        if (enemy == null)
        {
            return;
        }

        var agent = enemy.GetComponent<Pathfinding.AIPath>();
        if (agent != null)
        {
            // The agent is moved first and the transform written after, so the agent does not pull
            // the enemy back to its old place.
            agent.Teleport(spot, true);
        }

        enemy.transform.position = spot;
    }

    private void End(string why, bool hint)
    {
        var turn = _turn;
        // _turn is cleared before anything else, so a second End reached from within this one, or
        // from a hook, does nothing. It also lets Send be given the turn explicitly.
        _turn = null;
        if (turn == null)
        {
            return;
        }

        if (turn.Holder != null)
        {
            var hunt = GameRefs.Hunt;
            if (hunt != null)
            {
                // Both are taken out of the hunt's lists before the holder is destroyed, so
                // nothing the game runs later finds an entry for an object that is gone.
                hunt.allEnemies?.Remove(turn.Enemy);
                hunt.allEnemyHolders?.Remove(turn.Holder);
            }

            FusionNetworkManager.Instance?.DestroyItem(turn.Holder);
        }

        Switch(turn.Lights, true);

        ThreatBook.Ledger.Ended();
        // The guard is set from now rather than from GoneAt. A turn cut early still holds
        // CheckEnemiesLeft for GuardAfterSeconds after it ends.
        _guardUntil = Time.time + GuardAfterSeconds;

        // Gone and the hint come only when the enemy was out; a turn cut during its tell sends
        // Cut.
        var gone = hint && turn.Out;
        Send(gone ? TurnPhase.Gone : TurnPhase.Cut, turn);

        // The hint is only shown after a being that was out has gone.
        if (gone)
        {
            ShowGoneHint();
        }

        Log.Info("night " + _night + ": " + turn.Sighting.Id + " is gone, " + why);
    }

    /// <summary>Ends a turn still going, without the hint.</summary>
    private void Drop(string why)
    {
        // Only the host owns a turn to end; on a guest this does nothing.
        if (_turn != null && GameRefs.IsHost)
        {
            End(why, hint: false);
        }
    }

    private static void ShowGoneHint()
    {
        var store = StoreManager.Instance;
        if (store != null)
        {
            store.AddHint(GoneHint);
            store.NextHint();
        }
    }

    // -- the head turn, which needs nothing from anyone else to have happened --

    /// <summary>
    /// Yaw only, turned toward the witness at a fixed rate.
    /// </summary>
    private static void Face(GameObject subject, Transform toward, float step)
    {
        if (subject == null || toward == null)
        {
            return;
        }

        var tf = subject.transform;
        var direction = toward.position - tf.position;
        direction.y = 0f;

        // Below 0.1 units apart there is no usable direction to face.
        if (direction.sqrMagnitude < 0.01f)
        {
            return;
        }

        // At 120 degrees a second, a step of 0.5 s turns at most 60 degrees.
        tf.rotation = Quaternion.RotateTowards(tf.rotation, Quaternion.LookRotation(direction), FaceDegreesPerSecond * step);
    }

    /// <summary>
    /// Whether the subject's renderers are centred on its own position, so turning it turns what is seen.
    /// </summary>
    private static bool CanFace(GameObject subject)
    {
        if (subject == null)
        {
            return false;
        }

        var parts = subject.GetComponentsInChildren<Renderer>();
        if (parts == null || parts.Length == 0)
        {
            return false;
        }

        var box = parts[0].bounds;
        for (var i = 1; i < parts.Length; i++)
        {
            box.Encapsulate(parts[i].bounds);
        }

        var own = subject.transform.position;
        // Renderers within one unit of the object's position, measured flat, count as centred.
        return new Vector2(box.center.x - own.x, box.center.z - own.z).magnitude <= 1f;
    }

    // -- lights, which nobody sees go anywhere specific ------------------------

    private static List<Light> LightsNear(Vector3 at)
    {
        var pair = new List<Light>();
        var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        var store = StoreManager.Instance;
        var hazard = store == null || store.hazardLights == null ? null : store.hazardLights.transform;
        var off = store == null || store.offLights == null ? null : store.offLights.transform;

        if (lights == null)
        {
            return pair;
        }

        // The near reach first, the far one only if nothing was found; hazard and off lights are left alone.
        foreach (var reach in new[] { LightsReach, LightsReachFar })
        {
            foreach (var light in lights)
            {
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy ||
                    Vector3.Distance(light.transform.position, at) > reach)
                {
                    continue;
                }

                // Lights under the hazard or off groups belong to the game's own light states and
                // are left alone.
                if (hazard != null && light.transform.IsChildOf(hazard) ||
                    off != null && light.transform.IsChildOf(off))
                {
                    continue;
                }

                pair.Add(light);
            }

            if (pair.Count > 0)
            {
                break;
            }
        }

        // Sorted nearest first before trimming, so the four kept are the closest.
        pair.Sort(delegate(Light a, Light b) { return Vector3.Distance(a.transform.position, at).CompareTo(Vector3.Distance(b.transform.position, at)); });
        if (pair.Count > MostLights)
        {
            pair.RemoveRange(MostLights, pair.Count - MostLights);
        }

        return pair;
    }

    private static void Switch(List<Light> lights, bool on)
    {
        if (lights == null)
        {
            return;
        }

        foreach (var light in lights)
        {
            if (light != null)
            {
                light.enabled = on;
            }
        }
    }

    // -- host -> guests ---------------------------------------------------------

    private void Send(TurnPhase phase, Turn turn = null)
    {
        turn ??= _turn;
        if (turn == null || _channel == null)
        {
            return;
        }

        _channel.Broadcast(WireMessageId.HarmlessTurn,
            new TurnMessage(phase, turn.Sighting.Id, turn.Tell, turn.WitnessId, turn.At.x, turn.At.y, turn.At.z).Encode());
    }

    private void OnMessage(int sender, byte[] payload)
    {
        if (GameRefs.IsHost || !TurnMessage.TryDecode(payload, out var message))
        {
            return;
        }

        var day = CurrentDayManager.Instance;
        var subject = Subject(message.SightingId, day);
        var at = new Vector3(message.X, message.Y, message.Z);

        switch (message.Phase)
        {
            case TurnPhase.Tell:
                // A new tell first gives back the lights of any earlier one, so a missed Gone or
                // Cut leaves no light dark.
                Switch(_guest?.Lights, true);
                _guest = new GuestTell
                {
                    Subject = subject,
                    Witness = message.Witness,
                    Faces = message.Tell == TurnTell.Faces && CanFace(subject),
                    Lights = message.Tell == TurnTell.LightsFail ? LightsNear(at) : null,
                };
                Switch(_guest.Lights, false);
                break;
            case TurnPhase.Comes:
                if (_guest != null)
                {
                    // Once the being is out it stops turning, but its lights stay off until Gone
                    // or Cut.
                    _guest.Faces = false;
                }

                if (subject != null)
                {
                    subject.SetActive(false);
                }

                break;
            case TurnPhase.Gone:
            case TurnPhase.Cut:
                Switch(_guest?.Lights, true);
                _guest = null;
                if (message.Phase == TurnPhase.Gone)
                {
                    ShowGoneHint();
                }

                break;
        }
    }

    private void GuestTick()
    {
        var now = Time.time;
        var step = _lastTick < 0 ? 0f : Math.Max(0f, now - _lastTick);

        _lastTick = now;

        if (_guest.Faces)
        {
            Face(_guest.Subject, PlayerTransform(_guest.Witness), step);
        }
    }

    private static Transform PlayerTransform(int playerId)
    {
        var store = StoreManager.Instance;
        var all = store?.playerMans;
        for (var i = 0; all != null && i < all.Count; i++)
        {
            var player = all[i];
            if (player != null && player.Object != null && player.Object.InputAuthority.PlayerId == playerId)
            {
                return player.transform;
            }
        }

        return null;
    }

    // -- hooks ------------------------------------------------------------------

    /// <summary>Hazard lights are the hunt's own marker, so a tell still counting down is the game's.</summary>
    private void HazardLights()
    {
        if (!GameRefs.IsHost)
        {
            return;
        }

        // Recorded even with no turn going, since Moment reads it to tell whether a hunt is on.
        _huntStartedAt = Time.time;
        if (_turn != null)
        {
            End("the hunt came", hint: false);
        }
    }

    /// <summary>Notes when the hunt ended.</summary>
    private void HuntEnded()
    {
        if (GameRefs.IsHost)
        {
            _huntEndedAt = Time.time;
        }
    }

    /// <summary>
    /// Whether <c>CheckEnemiesLeft()</c> is held: no hunt is on, and a turned being is out or has only
    /// just gone.
    /// </summary>
    private bool HoldEnemiesLeft(HuntManager hunt)
    {
        if (!GameRefs.IsHost || hunt == null || hunt.huntInProgress)
        {
            return false;
        }

        var store = StoreManager.Instance;
        if (store != null && store.inHunt)
        {
            return false;
        }

        // This reads as (_turn != null && _turn.Out) || still within the guard. A turn still
        // giving its tell does not hold the check.
        return _turn != null && _turn.Out || Time.time < _guardUntil;
    }

    /// <summary>
    /// Records each hunt kind the game spawns in Endless, so later nights know what the save has met.
    /// Spawns made by this module are skipped through the <c>_spawning</c> flag.
    /// </summary>
    private void Spawned(int kind)
    {
        var day = CurrentDayManager.Instance;
        var save = SaveManager.Instance;
        // Only kinds 0 to 2 are recorded; any other value is ignored.
        if (_spawning || !GameRefs.IsHost || day == null || save == null || kind < 0 || kind > 2)
        {
            return;
        }

        if (!day.endlessMode && SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1)
        {
            return;
        }

        var key = EndlessMetKey(SaveManager.CurrentSaveSlot);
        var met = HuntsMet.Decode(PlayerPrefs.GetString(key, string.Empty));
        // Record returns false when this night and kind are already held, so PlayerPrefs is only
        // written on a change.
        if (!met.Record(StoryVarietyModule.SaveSeed(save), day.curDay, kind))
        {
            return;
        }

        PlayerPrefs.SetString(key, met.Encode());
        PlayerPrefs.Save();
    }

    internal static string EndlessMetKey(int slot) => slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + "OvertimeEndlessHuntsMet";

    /// <summary>
    /// The hunt kinds the Endless record holds as sent before the given night; empty without a save.
    /// </summary>
    internal static IReadOnlyList<int> EndlessSentBefore(SaveManager save, int night) =>
        save == null
            ? Array.Empty<int>()
            : HuntsMet.Decode(PlayerPrefs.GetString(EndlessMetKey(SaveManager.CurrentSaveSlot), string.Empty)).Sent(StoryVarietyModule.SaveSeed(save), night);

    /// <summary>
    /// The difficulty points of each hunt kind, read off the manager the game already built.
    /// </summary>
    private static int[] CostTable(HuntManager hunt)
    {
        var all = hunt == null ? null : hunt.monsterDifficultyPoints;
        // The values are copied into a plain managed array, so later reads do not go through the
        // game's array.
        var copy = new int[all == null ? 0 : all.Length];
        for (var i = 0; i < copy.Length; i++)
        {
            copy[i] = all[i];
        }

        return copy;
    }

    private static bool Contains(IReadOnlyList<TurnTell> tells, TurnTell tell)
    {
        foreach (var offer in tells)
        {
            if (offer == tell)
            {
                return true;
            }
        }

        return false;
    }

    // -- the swaps --------------------------------------------------------------

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightStartPatch
    {
        private static void Postfix(CurrentDayManager __instance)
        {
            if (_live != null && __instance != null && GameRefs.IsHost)
            {
                _live.StartNight(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableAmbulance))]
    internal static class AmbulancePatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the ambulance", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableDoppelDrinkingPetrol))]
    internal static class PumpsPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the doppelganger at the pumps", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_SpawnDentistNearDumpster))]
    internal static class DumpsterDentistPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the dentist by the dumpster", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableDentistOnBus))]
    internal static class BusPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the dentist on the bus", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableDentistOnRoof))]
    internal static class RoofPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the dentist on the roof", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableCrawlingDentist))]
    internal static class CrawlingPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the crawling dentist", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableBathroomGuy))]
    internal static class BathroomPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the bathroom guy", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_EnableDentistInStorage))]
    internal static class StoragePatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the dentist in storage", __instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_Enable10Antlers))]
    internal static class TenAntlersPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the ten antlers", __instance);
    }

    [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_StartShrineEvent))]
    internal static class ForestAntlersPatch
    {
        private static void Postfix() => _live?.Up("the antlers in the forest", CurrentDayManager.Instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.Rpc_Day7))]
    internal static class CamouflagedPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Up("the camouflaged monster", __instance);
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_StartHazardLights))]
    internal static class HazardPatch
    {
        private static void Postfix() => _live?.HazardLights();
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_EndHunt))]
    internal static class HuntEndPatch
    {
        private static void Postfix() => _live?.HuntEnded();
    }

    [HarmonyPatch(typeof(HuntManager), nameof(HuntManager.CheckEnemiesLeft))]
    internal static class EnemiesLeftPatch
    {
        private static bool Prefix(HuntManager __instance)
        {
            if (_live == null || !_live.HoldEnemiesLeft(__instance))
            {
                return true;
            }

            // Reached only when no hunt is on, so an enemy list emptied by a turned being does not
            // set off the game's end-of-hunt check.
            _live.Log.Verbose("CheckEnemiesLeft held: no hunt is on, only a turned sighting's monster went");
            // Returning false skips the game's CheckEnemiesLeft entirely while the hold applies.
            return false;
        }
    }

    [HarmonyPatch(typeof(HuntManager), nameof(HuntManager.SpawnEnemy))]
    internal static class SpawnOnePatch
    {
        private static void Postfix(int enemyType) => _live?.Spawned(enemyType);
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
    internal static class DayEndPatch
    {
        private static void Postfix() => _live?.Drop("the night is over");
    }
}
