/*
 * Reworks a host's hunts for one save. A prefix on SpawnEnemies queues a swapped mix of monsters
 * and seeds Unity's random generator from the night's seed. A prefix on SpawnEnemy holds back each
 * monster the hunt tries to spawn while collecting is on. The SpawnEnemies postfix then plans
 * their arrivals, spawning some at once and leaving the rest to a coroutine. Monsters let through
 * are recorded per save slot in PlayerPrefs and feed later mixes, and a prefix on ActuallyDoHunt
 * can put a hunt's start off for a few seconds. The patches do nothing while the static _live is
 * null, that is, before Apply or after Revert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Unpredict;

/// <summary>
/// Swaps which monsters a hunt sends, spreads out when and where they arrive, and can hold a
/// hunt back a little longer.
/// </summary>
internal sealed class UnpredictHuntModule : ModuleBase
{
    /// <summary>
    /// The one applied instance the static Harmony patches reach. It is set in Apply and cleared in
    /// Revert.
    /// </summary>
    private static UnpredictHuntModule _live;

    private readonly OvertimeConfig _config;

    /// <summary>
    /// Scene handles last seen, starting at -1. A new handle means a new night and resets that
    /// night's hunt or lull counters.
    /// </summary>
    private int _huntScene = -1;
    private int _lullScene = -1;
    private bool _queued;
    private bool _seeded;
    /// <summary>
    /// Unity's random state from before this module seeded the generator; AfterSpawn puts it back
    /// so later draws are unaffected.
    /// </summary>
    private UnityEngine.Random.State _heldState;

    /// <summary>
    /// Counts hunts and lulls in the current scene. Each count is part of a seed stream name, so
    /// the second hunt of a night draws differently from the first.
    /// </summary>
    private int _huntsTonight;
    private int _lullsTonight;
    private bool _lullDone;

    /// <summary>
    /// True from BeforeSpawn until the SpawnEnemies postfix; while true, Hold swallows spawns into
    /// _held.
    /// </summary>
    private bool _collecting;
    /// <summary>
    /// Set only while Release calls SpawnEnemy itself, so Hold lets that call through instead of
    /// catching it again.
    /// </summary>
    private bool _releasing;
    private ulong _arrivalSeed;
    private readonly List<int> _held = new();

    /// <summary>
    /// Monsters still waiting to spawn, each with the Time.time it becomes due; _pendingHunt is the
    /// hunt they belong to.
    /// </summary>
    private readonly List<(Arrival Arrival, float Due)> _pending = new();
    private HuntManager _pendingHunt;
    /// <summary>
    /// Keeps a second release coroutine from being started while one is still looping.
    /// </summary>
    private bool _releaseRunning;

    public UnpredictHuntModule(OvertimeConfig config) : base("Hunts") => _config = config;

    protected override IEnumerable<Type> PatchTypes
    {
        get
        {
            yield return typeof(SpawnPatch);
            yield return typeof(SpawnOnePatch);
            yield return typeof(LullPatch);
        }
    }

    /// <summary>
    /// True only between a BeforeSpawn that queued monsters and the AfterSpawn that clears them.
    /// </summary>
    internal static bool QueuedThisHunt => _live != null && _live._queued;
    protected override void Apply() => _live = this;

    /// <summary>
    /// Restores the queue and random state first, then stops collecting and drops held monsters, so
    /// nothing is left half-staged when the module goes away.
    /// </summary>
    protected override void Revert()
    {
        AfterSpawn();
        _collecting = false;
        DropPending("Overtime was turned off");
        _live = null;
    }

    private static string WhyNot(CurrentDayManager day, string key)
    {
        if (day == null)
        {
            return "no night";
        }

        // Either the day's endless flag or a game mode of 1 or more counts as endless for the
        // gate.
        bool endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
        return UnpredictGate.WhyNot(GameRefs.IsHost, endless, day.curDay, StoryVarietyModule.LevelTonight,
            UnpredictGateSwitch(key), StoryVarietyModule.NotFullTonight);
    }

    private static bool UnpredictGateSwitch(string key)
        => _live != null && _live._config.GetBool("45 Story Variety", key);

    private static ulong NightSeed(CurrentDayManager day)
        => StorySeed.For(StoryVarietyModule.SaveSeed(SaveManager.Instance), SaveManager.CurrentSaveSlot, day.curDay);

    private void BeforeSpawn(HuntManager hunt)
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        StoreManager store = StoreManager.Instance;
        SaveManager save = SaveManager.Instance;
        // Any missing manager, or a gate reason for the "Hunt Mix" switch, leaves the hunt
        // entirely to the game, with no seeding and no collecting.
        if (hunt == null || store == null || save == null || WhyNot(day, "Hunt Mix") != null)
        {
            return;
        }

        // The first hunt of a new scene makes _huntsTonight 1, so its stream is named "hunt 1".
        int scene = day.gameObject.scene.handle;
        if (scene != _huntScene)
        {
            _huntScene = scene;
            _huntsTonight = 0;
        }

        _huntsTonight++;
        string slot = SaveManager.CurrentSaveSlot.ToString(CultureInfo.InvariantCulture);
        int players = store.playerMans == null ? 0 : store.playerMans.Count;
        HuntSituation situation = new(
            day.curDay,
            false,
            players == 1,
            save.huntsDone,
            PlayerPrefs.GetInt(slot + "SpawnedDemented") == 1,
            PlayerPrefs.GetInt(slot + "SpawnedJackInTheBox") == 1,
            store.forceSpawnQueue == null ? 0 : store.forceSpawnQueue.Count);

        string why = HuntMix.WhyVanilla(situation);
        ulong tonight = NightSeed(day);
        // Each hunt gets its own stream from the night seed, so replaying the same save, night and
        // hunt number gives the same mix, spawn points and arrivals.
        ulong seed = StorySeed.Stream(tonight, "hunt " + _huntsTonight.ToString(CultureInfo.InvariantCulture));
        // Unity's generator is seeded for the spawn points and handed back in AfterSpawn.
        _heldState = UnityEngine.Random.state;
        UnityEngine.Random.InitState(StorySeed.ForUnity(StorySeed.Stream(seed, "spawn points")));
        _seeded = true;
        // Stragglers from an earlier hunt are dropped here so they cannot spawn into this one.
        DropPending("a new hunt started");
        // Collected here, dealt in PlanArrivals once the hunt has spawned.
        _collecting = true;
        _arrivalSeed = seed;
        _held.Clear();
        // Collecting stays on in this case, so the game's own monsters are still held and staged
        // by PlanArrivals.
        if (why != null || store.forceSpawnQueue == null)
        {
            Log.Info($"night {day.curDay} hunt {_huntsTonight}: the game's own monsters " +
                     $"({why ?? "no queue"})");
            return;
        }

        // Solo play, meaning fewer than 2 players (including 0), reads the single-player point
        // table. The array is copied into a managed int[] for HuntMix.
        Il2CppStructArray<int> given = players < 2 ? hunt.monsterSingleplayerDifficultyPoints : hunt.monsterDifficultyPoints;
        int[] order = new int[given == null ? 0 : given.Length];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = given[i];
        }

        // What the game would have sent without this, and what that would have cost.
        IReadOnlyList<int> vanilla = HuntMix.Vanilla(day.curDay, situation.Solo);
        // The queued list is what HuntMix.Swap returns from the vanilla list, the point table, the
        // monsters already met and this hunt's seed.
        IReadOnlyList<int> mixed = HuntMix.Swap(vanilla, order, MetTonight(save, day), seed);
        foreach (int type in mixed)
        {
            store.forceSpawnQueue.Add(type);
        }

        // _queued is set only if something was added, so AfterSpawn clears the queue only when
        // this module filled it.
        _queued = mixed.Count > 0;
        NightPlanModule.Note("the hunt sent " + HuntMix.Describe(mixed));
        Log.Info($"night {day.curDay} hunt {_huntsTonight}: {HuntMix.Describe(mixed)} instead of " +
                 $"{HuntMix.Describe(vanilla)}, as many and {HuntMix.Price(mixed, order)} of its " +
                 $"{HuntMix.Price(vanilla, order)} points (met {HuntMix.Describe(MetTonight(save, day))})");
    }

    internal static string MetKey(int slot) => slot.ToString(CultureInfo.InvariantCulture) + "OvertimeHuntsMet";

    /// <summary>
    /// Loads the slot's record. Only a host outside endless play starts a record, and only when the
    /// record does not already track this save's seed.
    /// </summary>
    internal static HuntsMet Record(SaveManager save)
    {
        int slot = SaveManager.CurrentSaveSlot;
        string key = MetKey(slot);
        HuntsMet met = HuntsMet.Decode(PlayerPrefs.GetString(key, string.Empty));
        if (save == null || !GameRefs.IsHost || SaveManager.GetGameMode(slot) >= 1)
        {
            return met;
        }

        int saveSeed = StoryVarietyModule.SaveSeed(save);
        // A record started for another save seed is replaced below, so a reused slot does not
        // carry an old save's history.
        if (met.Tracks(saveSeed))
        {
            return met;
        }

        string s = slot.ToString(CultureInfo.InvariantCulture);
        bool demented = PlayerPrefs.GetInt(s + "SpawnedDemented") == 1;
        bool jack = PlayerPrefs.GetInt(s + "SpawnedJackInTheBox") == 1;
        // A new record is seeded from progress already made: the current day, hunts done and the
        // two spawned flags.
        IReadOnlyList<(int, int)> entries = HuntsMetSeed.For(save.curDay, save.huntsDone, demented, jack);
        met.Begin(saveSeed, entries);
        PlayerPrefs.SetString(key, met.Encode());
        PlayerPrefs.Save();

        // On night 1 nothing could have been missed, so only later nights log what the record was
        // seeded with.
        if (save.curDay > 1)
        {
            _live?.Log.Info($"slot {slot} night {save.curDay} had no record of what its hunts sent " +
                            $"({save.huntsDone} hunts, SpawnedDemented {(demented ? 1 : 0)}, " +
                            $"SpawnedJackInTheBox {(jack ? 1 : 0)}), so it starts with " +
                            $"{(entries.Count == 0 ? "nothing" : string.Join(", ", entries.Select(e => $"{HuntMix.Name(e.Item2)} by night {e.Item1}")))}");
        }

        return met;
    }

    /// <summary>
    /// What tonight's hunt has sent this save before, never this night.
    /// </summary>
    internal static IReadOnlyList<int> MetTonight(SaveManager save, CurrentDayManager day)
        => save == null || day == null ? new int[1] : Record(save).Met(StoryVarietyModule.SaveSeed(save), day.curDay);

    /// <summary>
    /// What a night's hunt report asks: what that night's hunts sent, and not one thing more, so
    /// what tonight's hunt has done since cannot go into what last night's report shows.
    /// </summary>
    internal static IReadOnlyList<int> SentBefore(SaveManager save, int night)
        => save == null ? Array.Empty<int>() : Record(save).Sent(StoryVarietyModule.SaveSeed(save), night);

    /// <summary>
    /// Notes one monster that actually spawned. Only types 0 to 2 are recorded, and only for a host
    /// outside endless play on night 1 or later.
    /// </summary>
    private static void Spawned(int type)
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        SaveManager save = SaveManager.Instance;
        if (!GameRefs.IsHost || day == null || save == null || day.endlessMode ||
            SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1 || day.curDay < 1 ||
            type is < 0 or > 2)
        {
            return;
        }

        HuntsMet met = Record(save);
        // The record is written back only when Record reports a change, so repeated spawns of a
        // known type cost no save.
        if (met.Record(StoryVarietyModule.SaveSeed(save), day.curDay, type))
        {
            PlayerPrefs.SetString(MetKey(SaveManager.CurrentSaveSlot), met.Encode());
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Returns true when the spawn is taken into _held and must not run now.
    /// </summary>
    private bool Hold(HuntManager hunt, int type)
    {
        // Type 2 is never held, and neither is any spawn when the hunt has fewer than 2 points,
        // since picking a point gives no choice then.
        if (!_collecting || _releasing || type == 2 || hunt == null ||
            hunt.huntSpawnPoints == null || hunt.huntSpawnPoints.Length < 2)
        {
            return false;
        }

        _held.Add(type);
        return true;
    }

    /// <summary>
    /// Runs once per SpawnEnemies. It turns the held monsters into a plan over the hunt's spawn
    /// points using the seed BeforeSpawn kept.
    /// </summary>
    private void PlanArrivals(HuntManager hunt)
    {
        if (!_collecting)
        {
            return;
        }

        // Collecting stops before any release, so spawns made below go through instead of being
        // held again.
        _collecting = false;
        if (_held.Count == 0 || hunt == null)
        {
            return;
        }

        CurrentDayManager day = CurrentDayManager.Instance;
        ArrivalPlan plan = HuntArrivals.Plan(_held.ToList(), hunt.huntSpawnPoints.Length, _arrivalSeed);
        _held.Clear();
        Log.Info($"night {(day == null ? 0 : day.curDay)} hunt {_huntsTonight} comes in " +
                 $"{plan.Entry}, {plan.Timing}: {plan.Describe(HuntMix.Name, PointName)}");

        // For example, at Time.time 10 an arrival with delay 0.3 spawns now, and one with delay 3
        // is due at 13.
        float now = Time.time;
        _pendingHunt = hunt;
        foreach (Arrival arrival in plan.Arrivals)
        {
            if (arrival.Delay < 0.5)
            {
                Release(hunt, arrival);
            }
            else
            {
                _pending.Add((arrival, now + (float)arrival.Delay));
            }
        }

        // The coroutine runs on FusionNetworkManager. Without that instance, pending arrivals wait
        // until the next hunt or Revert drops them.
        if (_pending.Count > 0 && !_releaseRunning && FusionNetworkManager.Instance != null)
        {
            _releaseRunning = true;
            FusionNetworkManager.Instance.StartCoroutine(ReleaseLater().WrapToIl2Cpp());
        }
    }

    private static string PointName(int point)
        => point >= 0 && point < HuntArrivals.PointNames.Count
            ? HuntArrivals.PointNames[point]
            : "from point " + point;

    /// <summary>
    /// Deals the rest of a staged hunt as the slots come open. The whole plan is worked out above,
    /// before anything spawns, so nothing here asks a hunt that has ended for a count again, and
    /// a stale plan after the next hunt has started is dropped rather than poured into it.
    /// </summary>
    private IEnumerator<object> ReleaseLater()
    {
        // Checks every quarter second, so an arrival can come up to about 0.25 s after it is due.
        while (_pending.Count > 0)
        {
            yield return new WaitForSeconds(0.25f);
            HuntManager hunt = _pendingHunt;
            // A destroyed hunt, a hunt that has ended, or a _pendingHunt cleared by DropPending
            // ends the loop and throws away what is left.
            if (hunt == null || hunt.WasCollected || !hunt.huntInProgress)
            {
                DropPending("the hunt is over");
                break;
            }

            // Once the spider has left, everything still held comes at once.
            bool spider = hunt.spiderAlreadyLeft;
            float now = Time.time;
            for (int i = 0; i < _pending.Count; i++)
            {
                if (spider || _pending[i].Due <= now)
                {
                    (Arrival Arrival, float) due = _pending[i];
                    // Stepping i back keeps the next entry from being skipped. With [A due 1, B
                    // due 5] at time 2, A is removed and i returns to 0 for B.
                    _pending.RemoveAt(i--);
                    Release(hunt, due.Arrival);
                }
            }
        }

        _releaseRunning = false;
    }

    /// <summary>
    /// Hands the game one monster to spawn on the point the plan says. The game draws its point
    /// from an array of transforms while it spawns, so the rest of that array is swapped out for
    /// the hold only while the spawn runs and then put back; the hunt's own point picking gets
    /// everything it asked for.
    /// </summary>
    private void Release(HuntManager hunt, Arrival arrival)
    {
        Il2CppReferenceArray<UnityEngine.Transform> points = hunt.huntSpawnPoints;
        if (points != null && arrival.Point >= 0 && arrival.Point < points.Length &&
            points[arrival.Point] != null)
        {
            // An out-of-range or null point leaves the array untouched, so the game picks from
            // every point as usual.
            hunt.huntSpawnPoints = new Il2CppReferenceArray<UnityEngine.Transform>(new[] { points[arrival.Point] });
        }

        // _releasing is set before SpawnEnemy so the SpawnEnemy prefix passes this call on to
        // Spawned rather than holding it.
        _releasing = true;
        try
        {
            hunt.SpawnEnemy(arrival.Kind);
        }
        finally
        {
            _releasing = false;
            hunt.huntSpawnPoints = points;
        }
    }

    private void DropPending(string why)
    {
        if (_pending.Count > 0)
        {
            Log.Info($"{_pending.Count} held monster(s) never came, {why}");
        }

        _pending.Clear();
        _pendingHunt = null;
    }

    /// <summary>
    /// Runs after each SpawnEnemies: it clears the forced queue this module filled and restores the
    /// random state saved in BeforeSpawn.
    /// </summary>
    private void AfterSpawn()
    {
        if (_queued)
        {
            StoreManager.Instance?.forceSpawnQueue?.Clear();
            _queued = false;
        }

        if (_seeded)
        {
            UnityEngine.Random.state = _heldState;
            _seeded = false;
        }
    }

    /// <summary>
    /// Returns false to cancel this start of the hunt after scheduling ActuallyDoHunt again `until`
    /// seconds later.
    /// </summary>
    private bool LetHuntStart(CurrentDayManager day)
    {
        if (day == null || !GameRefs.IsHost)
        {
            return true;
        }

        int scene = day.gameObject.scene.handle;
        if (scene != _lullScene)
        {
            _lullScene = scene;
            _lullsTonight = 0;
            _lullDone = false;
        }

        // The rescheduled call arrives with _lullDone set and is let through once, so a hunt is
        // put off at most once per start.
        if (_lullDone)
        {
            _lullDone = false;
            return true;
        }

        StoreManager store = StoreManager.Instance;
        // A lull applies only when doppelsLetThru is not 0 and the "Quiet Before The Hunt" gate
        // allows it.
        if (store == null || store.doppelsLetThru == 0 ||
            WhyNot(day, "Quiet Before The Hunt") != null)
        {
            return true;
        }

        _lullsTonight++;
        // The delay comes from the night seed and the lull count, so the same save and night
        // always wait the same amount.
        int until = HuntLull.Extra(NightSeed(day), _lullsTonight);
        if (until <= 0)
        {
            return true;
        }

        _lullDone = true;
        day.Invoke(nameof(CurrentDayManager.ActuallyDoHunt), until);
        Log.Info($"night {day.curDay}: the hunt waits {until}s more");
        return false;
    }

    [HarmonyPatch(typeof(HuntManager), nameof(HuntManager.SpawnEnemies))]
    internal static class SpawnPatch
    {
        /// <summary>
        /// Runs before other prefixes, so the queue and seed are in place before anything else sees
        /// the call.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HuntManager __instance)
        {
            if (_live != null && GameRefs.IsHost)
            {
                _live.BeforeSpawn(__instance);
            }
        }

        /// <summary>
        /// Runs after other postfixes, once every SpawnEnemy call of this hunt has been held or
        /// spawned.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HuntManager __instance)
        {
            _live?.PlanArrivals(__instance);
            _live?.AfterSpawn();
        }
    }

    [HarmonyPatch(typeof(HuntManager), nameof(HuntManager.SpawnEnemy))]
    internal static class SpawnOnePatch
    {
        private static bool Prefix(HuntManager __instance, int enemyType)
        {
            if (_live == null)
            {
                return true;
            }

            // Returning false skips the game's SpawnEnemy, so the held monster spawns only later
            // through Release.
            if (_live.Hold(__instance, enemyType))
            {
                return false;
            }

            Spawned(enemyType);
            return true;
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.ActuallyDoHunt))]
    internal static class LullPatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            _live == null || _live.LetHuntStart(__instance);
    }
}
