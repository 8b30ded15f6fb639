using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Endgame;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.Night;

/// <summary>
/// The night's plan, built once at setup, and the night's summary, written
/// out at the end of it.
///
/// The plan is held against the night, the save slot, the save's seed and
/// the mode, so every later setup of the same night gets the same plan.
///
/// The summary is noted on the host by whatever caused something during the
/// night, and the host broadcasts it when the day completes. Clients only
/// log what the host sent.
/// </summary>
internal sealed class NightPlanModule : ModuleBase
{
    private const string EndDayToken = "END DAY";
    private const int PubertStandNight = 4;
    private const double OwedAfter = 0.6;

    private static NightPlanModule? _live;

    private readonly OvertimeConfig _config;
    private ChannelModule? _channel;
    private NightPlan? _plan;
    private int _planSeed;
    private bool _planEndless;
    private ulong _endlessSeed;
    private NightSummary? _summary;
    private bool _owedPaid;
    private bool _fakeBusSet;
    private bool _toldHold;
    private int _planNight = -1;
    private int _planSlot = -1;
    private int _summarisedNight = -1;
    private int _oneOffsFrom = -1;
    private readonly Queue<System.Action> _oneOffs = new();

    public NightPlanModule(OvertimeConfig config) : base("Night")
    {
        _config = config;
    }

    public override bool Enabled => _config.GetBool("00 Overtime", "New Content");

    protected override IEnumerable<System.Type> PatchTypes => new[]
    {
        typeof(NightBuiltPatch), typeof(OccurrencePatch), typeof(DayCompletePatch),
        typeof(SceneReadyPatch)
    };

    protected override void Apply()
    {
        _channel = ChannelModule.Live;
        _channel?.Handle(WireMessageId.NightSummary, OnSummaryMessage);

        // What the endless nights are seeded from: time-based, so a loop is
        // not the same loop twice.
        _endlessSeed = (ulong)(uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32 |
                       (uint)Environment.TickCount;

        _live = this;
    }

    protected override void Revert()
    {
        _channel?.Forget(WireMessageId.NightSummary);

        _live = null;
        Forget();
    }

    internal static NightPlan? PlanFor(CurrentDayManager? day) => _live?.Plan(day);
    internal static void Note(string what)
    {
        var live = _live;
        if (live == null || !GameRefs.IsHost)
            return;

        live.Summary().Add(what);
    }

    private static bool IsStory => SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1;

    private NightPlan? Plan(CurrentDayManager? day)
    {
        // Only the host plans. Clients always get null here.
        if (day == null || !GameRefs.IsHost)
            return null;

        var save = SaveManager.Instance;
        var slot = SaveManager.CurrentSaveSlot;
        var night = day.curDay;
        var endless = day.endlessMode || !IsStory;
        var saveSeed = StoryVarietyModule.SaveSeed(save);

        // The cached plan is reused only while night, slot, save seed and mode all match. A change
        // in any one of them builds a fresh plan.
        if (_plan != null && _planNight == night && _planSlot == slot && _planSeed == saveSeed && _planEndless == endless)
            return _plan;

        // Somebody who is being held out of the pack is told to the host
        // once per sitting.
        var held = ChannelModule.Live?.WhyPackPeopleAreHeld();
        TellHostOnce(held);

        // Extra customers and calls stay off tonight while anyone is held out of the pack.
        var customersOn = held == null && ContentHealth.Current.WhyNot(CustomerCandidates.Needs) == null;
        var callsOn = held == null && ContentHealth.Current.WhyNot(new[] { "Dialogue" }) == null;
        var scares = _config.Scares >= ScareLevel.Vanilla;
        var reprises = _config.GetBool("60 Content", "Random Event Roller");

        var inputs = new NightInputs
        {
            Night = night,
            Endless = endless,

            // Chaos only ever applies in Endless.
            Chaos = endless && ChaosState.On,

            // The seed is per save as well as per night, so two new saves are
            // not the same run.
            Seed = endless
                ? EndgameModule.EndlessNightSeed(night) ??
                  StorySeed.Stream(_endlessSeed, night.ToString(CultureInfo.InvariantCulture))
                : StorySeed.For(saveSeed, slot, night),

            VeteranHost = SteamStory.HostFinishedStory(),

            CustomerCeiling = _config.GetInt("60 Content", "Extra Customers Per Night"),
            CustomersOn = customersOn && _config.GetBool("60 Content", "Extra Customers"),
            CallsOn = callsOn && _config.GetBool("65 Cut Content", "Extra Phone Lines"),
            // The number of lines that could actually be picked from: a call
            // already spent tonight is not there.
            CallAvailable = PhoneScripts.Eligible(night, endless, i => PhoneSpentElsewhere(i, night),
                null, StorySeed.ForSave(saveSeed, slot)).Count > 0,

            DoubleShiftCallAvailable = !PhoneSpentElsewhere("ManagerDoubleShift", night),

            ReprisesOn = reprises && scares,
            RepriseSpent = atlasSlot =>
                !EventTokens.Available(PlayerPrefs.GetInt(RepriseKey(atlasSlot)), night),
            RepriseLastFired = atlasSlot => RepriseBefore(atlasSlot, night),

            FakeBusAvailable = EventTokens.Available(PlayerPrefs.GetInt(FakeBusKey), night),
            PubertAvailable = PubertFree(save) && EventTokens.Available(PlayerPrefs.GetInt(PubertKey), night),

            SystemsOn = reprises && scares,
            MetPeople = Overtime.Features.Content.Customers.ExtraCustomerModule.PeopleMetBefore(night),

            FewerCustomers = Overtime.Features.Consequences.ConsequencesModule.FewerCustomers(night, endless),
        };

        _plan = NightPlanner.Plan(inputs);

        // The set piece rides on top of the plan rather than changing it,
        // so every number measured above is unchanged by it.
        SetPieceOverlay.Apply(_plan, Overtime.Features.SetPieces.SetPieceModule.Tonight(day, inputs), inputs);

        if (endless)
            EndgameModule.ShapeEndless(_plan, day, inputs.CustomersOn);

        _planNight = night;
        _planSlot = slot;
        _planSeed = saveSeed;
        _planEndless = endless;

        _summary = new NightSummary(night)
        {
            Variant = _plan.SetPiece != null
                ? $"set piece {_plan.SetPiece.Name}"
                : _plan.Variant == NightVariant.None ? null : NightVariants.Name(_plan.Variant),
        };
        // A new plan resets the one-off line-up, the surprise and the fake bus, and re-arms the
        // summary for this night.
        _summarisedNight = -1;
        _oneOffsFrom = -1;
        _oneOffs.Clear();
        _owedPaid = false;
        _fakeBusSet = false;

        Log.Info((inputs.VeteranHost ? "veteran host, " : string.Empty) + _plan.Describe());
        return _plan;
    }

    /// <summary>
    /// Said to the host when somebody is being held out of the pack, once
    /// per sitting.
    /// </summary>
    private void TellHostOnce(string? held)
    {
        if (held == null || _toldHold)
            return;

        var text = _channel?.PackHoldNote();
        if (text == null)
            return;

        _toldHold = true;
        Features.Polish.HistoryLines.Show("Overtime", text);
        Log.Info("told the host: " + text);
    }

    private NightSummary Summary() =>
        _summary ?? (_summary = new NightSummary(CurrentDayManager.Instance == null ? 0 : CurrentDayManager.Instance.curDay));

    /// <summary>Builds the plan once the game has set the day up.</summary>
    private void OnNightBuilt(CurrentDayManager day)
    {
        // The plan waits until network spawning has finished, because SetUpDay can run before the
        // day is ready.
        if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn)
            return;

        Plan(day);
    }

    private void LineUpOneOffs(CurrentDayManager day, NightPlan plan)
    {
        var count = day.listOfOccurrences?.Count ?? 0;
        // Nights with fewer than 3 occurrences get no one-offs, and _oneOffsFrom stays -1.
        if (count < 3)
            return;

        // Two occurrences into the night at the earliest, and further in
        // as the night runs longer.
        _oneOffsFrom = 2 + (int)(plan.SystemsPlace * Math.Max(1, count - 4));

        if (plan.NuisanceVisitor)
            _oneOffs.Enqueue(SendNuisance);

        if (plan.PubertStand)
            _oneOffs.Enqueue(() => SetUpPubert(day));

        if (plan.ExtraThief)
            _oneOffs.Enqueue(() => SendThief(day));
    }

    /// <summary>
    /// Must be placed before the occurrence is played: the end of the day
    /// reads endOfDayFakeOut when it plays.
    /// </summary>
    private void BeforeOccurrence(CurrentDayManager day)
    {
        var plan = _plan;
        if (plan is not { FakeBus: true } || _fakeBusSet || day == null || !GameRefs.IsHost ||
            day.curDay != _planNight)
            return;

        var store = StoreManager.Instance;
        if (store == null)
            return;

        var occurrences = day.listOfOccurrences;
        var current = day.curOccurrence;

        if (occurrences == null || current < 0 || current >= occurrences.Count ||
            !string.Equals(occurrences[current], EndDayToken, StringComparison.Ordinal))
            return;

        // The bus pulls up, then doesn't, and the night goes on.
        store.endOfDayFakeOut = true;
        _fakeBusSet = true;
        // Storing the night uses up the fake bus token, and EventTokens reads it for later nights.
        PlayerPrefs.SetInt(FakeBusKey, plan.Night);
        Note("the bus that pulled up was not the bus");

        Log.Info($"night {plan.Night}: the fake bus is waiting at the end of the shift");
    }

    private void AfterOccurrence(CurrentDayManager day)
    {
        var plan = _plan;
        if (plan == null || day == null || !GameRefs.IsHost || day.curDay != _planNight)
            return;

        // Lined up once the occurrence count they are measured against is in.
        if (_oneOffsFrom < 0 && (plan.NuisanceVisitor || plan.PubertStand || plan.ExtraThief))
            LineUpOneOffs(day, plan);

        var hunt = GameRefs.Hunt;
        var alreadyHunting = hunt != null && hunt.huntInProgress;

        // The line-up waits out a hunt that is already running.
        if (_oneOffs.Count > 0 && _oneOffsFrom >= 0 && day.curOccurrence >= _oneOffsFrom && !alreadyHunting)
            _oneOffs.Dequeue()();

        // A night that has come up with nothing by this far in is owed a
        // surprise.
        PayWhatIsOwed(day, plan);
    }

    private void PayWhatIsOwed(CurrentDayManager day, NightPlan plan)
    {
        // A surprise is owed only once per night, and only when nothing has been noted yet.
        if (_owedPaid || Summary().Any)
            return;

        var count = day.listOfOccurrences?.Count ?? 0;
        // Example: with 10 occurrences the surprise becomes due from occurrence 6 onward, since 6
        // is at least 10 * 0.6.
        if (count == 0 || day.curOccurrence < count * OwedAfter)
            return;

        if (Overtime.Features.Surprises.SurpriseModule.Owe())
        {
            _owedPaid = true;
            Log.Info($"night {plan.Night} had nothing yet, so a surprise was owed and paid");
        }
    }

    private void SendNuisance()
    {
        var store = StoreManager.Instance;
        if (store == null)
            return;

        store.SpawnNuisanceNPC();
        Note("a nuisance came in on a night nobody sends one");
        Log.Info($"night {_planNight}: a lone nuisance");
    }

    /// <summary>Sets up Pubert's stand the way the game's own Pubert night does.</summary>
    private void SetUpPubert(CurrentDayManager day)
    {
        // This is checked again at run time, because Pubert may have died after the plan was made.
        if (!PubertFree(SaveManager.Instance))
            return;

        day.Rpc_EnablePubert(PubertStandNight);
        PlayerPrefs.SetInt(PubertKey, _planNight);
        Note("Pubert set up his stand again");

        Log.Info($"night {_planNight}: Pubert's stand");
    }

    private void SendThief(CurrentDayManager day)
    {
        day.SpawnThief();
        Note("a second thief");
        Log.Info($"night {_planNight}: a second thief");
    }

    /// <summary>
    /// Writes the night's summary once when the day completes, and sends it
    /// to the clients.
    /// </summary>
    private void OnDayComplete()
    {
        var day = CurrentDayManager.Instance;
        if (!GameRefs.IsHost || day == null || _summary == null || day.curDay == _summarisedNight)
            return;

        // The night is marked as summarised before broadcasting, so a second CompleteDay on the
        // same night sends nothing.
        _summarisedNight = day.curDay;

        var line = _summary.Line();
        Log.Warning(line);
        _channel?.Broadcast(WireMessageId.NightSummary, _summary.Encode());
    }

    private void OnSummaryMessage(int senderPlayerId, byte[] payload)
    {
        // The host does not echo its own broadcast.
        if (GameRefs.IsHost)
            return;

        if (NightSummary.TryDecode(payload, out var line))
            Log.Warning($"the host's {line}");
    }

    private void OnSceneReady() => Forget();

    private void Forget()
    {
        _plan = null;
        _planNight = -1;
        _summary = null;
        _oneOffsFrom = -1;
        _oneOffs.Clear();
        _owedPaid = false;
        _fakeBusSet = false;
        _toldHold = false;
    }

    private static bool PubertFree(SaveManager? save)
    {
        // Either record of Pubert's death rules the stand out.
        if (PlayerPrefs.GetInt(SaveManager.CurrentSaveSlot + "PubertKilled") == 1)
            return false;

        var killed = save == null ? null : save.npcsKilled;
        if (killed == null)
            return true;

        for (var i = 0; i < killed.Count; i++)
        {
            if (killed[i] != null && killed[i].IndexOf("Pubert", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        }

        return true;
    }

    /// <summary>The prefix shared by every Overtime key, per save slot.</summary>
    internal static string OnceKey(string name) => SaveManager.CurrentSaveSlot + "Overtime" + name;

    /// <summary>A base reprise's atlas slot's most recent night, kept per save slot.</summary>
    internal static string RepriseKey(int atlasSlot) => OnceKey("Reprise." + atlasSlot);

    /// <summary>What <see cref="RepriseKey"/> held before its last write.</summary>
    private static string RepriseEarlierKey(int atlasSlot) => RepriseKey(atlasSlot) + ".before";

    /// <summary>Notes in the diagnostics file which plan the night's event list was built from.</summary>
    internal static void RecordBuiltNight(int night, NightPlan plan) =>
        Diagnostics.Marker("night " + night + " built from its plan: " + plan.Describe());

    /// <summary>Writes the slot's night and keeps what it replaced.</summary>
    internal static void RecordReprise(int atlasSlot, int night)
    {
        var before = PlayerPrefs.GetInt(RepriseKey(atlasSlot));
        // Rewriting the same night keeps the older value, so RepriseBefore can still find the
        // earlier night.
        if (before == night)
            return;

        PlayerPrefs.SetInt(RepriseEarlierKey(atlasSlot), before);
        PlayerPrefs.SetInt(RepriseKey(atlasSlot), night);
    }

    /// <summary>
    /// The night a slot's reprise last fired before <paramref name="night"/>.
    /// When the key already names this night, the remembered earlier night
    /// is the answer.
    /// </summary>
    private static int RepriseBefore(int atlasSlot, int night)
    {
        var occupant = PlayerPrefs.GetInt(RepriseKey(atlasSlot));
        // When the key names a different night, that night is the last firing.
        if (occupant != night)
            return occupant;

        return PlayerPrefs.GetInt(RepriseEarlierKey(atlasSlot));
    }

    private static string FakeBusKey => OnceKey("FakeBus");
    private static string PubertKey => OnceKey("PubertStand");

    /// <summary>True when this night's phone line has already been spent.</summary>
    private static bool PhoneSpentElsewhere(string id, int night)
    {
        var key = SaveManager.CurrentSaveSlot + "OvertimePhone." + id;

        return !EventTokens.Available(PlayerPrefs.GetInt(key), night);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightBuiltPatch
    {
        private static void Postfix(CurrentDayManager __instance)
        {
            _live?.OnNightBuilt(__instance);
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.PlayNextOccurence))]
    internal static class OccurrencePatch
    {
        private static void Prefix(CurrentDayManager __instance)
        {
            _live?.BeforeOccurrence(__instance);
        }

        private static void Postfix(CurrentDayManager __instance)
        {
            _live?.AfterOccurrence(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
    internal static class DayCompletePatch
    {
        private static void Postfix()
        {
            _live?.OnDayComplete();
        }
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        private static void Postfix()
        {
            _live?.OnSceneReady();
        }
    }
}
