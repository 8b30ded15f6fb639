using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Features.Content.Customers;
using Overtime.Features.Endgame;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Consequences;

/// <summary>
/// Night N-1 shapes night N.
///
/// Writing happens once per night, when the store tallies its own day, and a
/// night's plan is read from the ledger kept for the save. Every hook is gated
/// on the host and guarded on the objects it needs.
/// </summary>
internal sealed class ConsequencesModule : ModuleBase
{
  private static ConsequencesModule? _live;
  private readonly OvertimeConfig _config;

  // The ledger read for the current slot and seed, and tonight's tally.
  private ConsequenceLedger? _ledger;
  private int _ledgerSlot = -1;
  private int _ledgerSeed;
  private NightTally? _tally;

  /// <summary>
  /// The planned echoes for tonight and the night, slot and seed they were
  /// planned under, so every place that asks tonight reads the same plan.
  /// </summary>
  private EchoPlan? _plan;
  /// <summary>
  /// A plan is reused only while night, slot and seed all match; _planNight -1 forces a fresh plan.
  /// </summary>
  private int _planNight = -1, _planSlot = -1, _planSeed;
  private bool _planTold;

  /// <summary>Messages already logged, so each is said only once.</summary>
  private readonly HashSet<string> _told = new(StringComparer.Ordinal);

  public ConsequencesModule(OvertimeConfig config) : base("Consequences") => _config = config;

  /// <summary>
  /// The whole module hangs on the master content switch; On is the feature's own switch within it.
  /// </summary>
  public override bool Enabled => _config.GetBool("00 Overtime", "New Content");

  internal static ConsequencesModule? Live => _live;

  protected override IEnumerable<Type> PatchTypes => new[]
  {
    typeof(DiedPatch), typeof(ServedPatch), typeof(WalkedOutPatch), typeof(WavedOnPatch), typeof(HandedBackPatch),
    typeof(TallyPatch), typeof(ReviewPatch), typeof(NightBuiltPatch), typeof(SceneReadyPatch)
  };

  protected override void Apply()
  {
    _live = this;
    Log.Info("Consequences is " + (On ? "on" : "off") + ", " + ConsequenceContent.Speakers().Count()
      + " people and " + ConsequenceContent.Calls().Count() + " calls it can send, up to " + Settings.PerNight + " a night");
  }

  protected override void Revert()
  {
    _live = null;
    _tally = null;
    _plan = null;
    _planNight = -1;
    // _firedTonight is cleared here as well as on a new plan, so a re-applied module starts with
    // nothing landed.
    _firedTonight.Clear();
  }

  /// <summary>
  /// How many fewer customers tonight's plan asks for. None in endless while
  /// the book is left shut.
  /// </summary>
  internal static int FewerCustomers(int night, bool endless)
  {
    // Story nights always plan; endless nights plan only while the book is kept.
    var planned = !endless || EndgameModule.KeepsTheBookInEndless;
    return planned ? _live?.PlanFor(night)?.FewerCustomers ?? 0 : 0;
  }

  // --- seams -------------------------------------------------------------

  private bool On => _config.GetBool("46 Consequences", "Consequences");
  private ConsequenceSettings Settings => new()
  {
    On = On,
    PerNight = _config.GetInt("46 Consequences", "Echoes Per Night"),
    CleanStreak = _config.GetInt("46 Consequences", "Clean Streak Nights"),
    NervousAfter = _config.GetInt("46 Consequences", "Kills Before A Nervous Night"),
  };

  /// <summary>
  /// Game mode below 1 counts as story; anything else is endless.
  /// </summary>
  private static bool IsStory => SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1;
  /// <summary>
  /// Every note and write is gated here, so guests and shut books record nothing.
  /// </summary>
  private bool Keeping => GameRefs.IsHost && (IsStory || EndgameModule.KeepsTheBookInEndless) && SaveManager.Instance != null && On;

  /// <summary>
  /// The save's ledger, or null off the host, before a save loads, when the
  /// feature is off, or in endless while the book is left shut.
  /// </summary>
  internal ConsequenceLedger? Book() => Keeping ? Ledger() : null;

  internal static PhoneScript? CallFor(int night)
  {
    var call = _live?.PlanFor(night)?.Call;
    return call == null ? null : ConsequenceContent.FindCall(call.CallId);
  }

  internal Echo? CustomerEchoFor(int night) => PlanFor(night)?.Customer;

  /// <summary>The phone picked a speaker up, which is what is heard of it.</summary>
  internal static void Rang(string callId)
  {
    var live = _live;
    var call = live?._plan?.Call;
    if (call != null && string.Equals(call.CallId, callId, StringComparison.Ordinal))
      live!.Fire(call, call.Summary);
  }

  /// <summary>Whoever the director put to the counter tonight is tonight's person.</summary>
  internal void WentIn(CustomerSpec? spec)
  {
    var echo = _plan?.Customer;
    if (echo == null || spec == null) return;
    // A copy return is matched by the dialogue id placed tonight, because its spec is built at
    // placement, not taken from the echo.
    if (echo.Customer?.DialogueId == spec.DialogueId
      || (echo.Kind == EchoKind.CopyReturn && ConsequenceCustomers.Placed == spec.DialogueId))
      Fire(echo, echo.Kind == EchoKind.CopyReturn ? echo.Summary + ", as " + spec.DatabaseName : echo.Summary);
  }

  /// <summary>
  /// Whether a person has been killed, either in the save's own list or in the
  /// ledger.
  /// </summary>
  internal bool Dead(string person)
  {
    var save = SaveManager.Instance;
    var killed = save == null ? null : save.npcsKilled;
    if (killed != null)
      for (int i = 0; i < killed.Count; i++)
        if (string.Equals(killed[i], person, StringComparison.Ordinal)) return true;

    // Reads the cached ledger without loading it, so before the first load only the save's own
    // list counts.
    var ledger = _ledger;
    if (ledger != null)
      foreach (int night in ledger.Nights)
        foreach (var e in ledger.On(night))
          if (e.Kind == Consequence.HumanKilled && string.Equals(e.Person, person, StringComparison.Ordinal)) return true;
    return false;
  }

  /// <summary>The seed for a night of the loaded save, or zero without one.</summary>
  internal ulong NightSeed(int night)
  {
    var save = SaveManager.Instance;
    return save == null ? 0UL : StorySeed.For(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, night);
  }

  internal void LogOnce(string message)
  {
    if (_told.Add(message)) Log.Info(message);
  }

  private ConsequenceLedger? Ledger()
  {
    var save = SaveManager.Instance;
    if (save == null) return null;
    int slot = SaveManager.CurrentSaveSlot;
    int seed = StoryVarietyModule.SaveSeed(save);
    // The cached ledger is reused only for the same slot and seed; a new save in the same slot
    // reads afresh.
    if (_ledger != null && _ledgerSlot == slot && _ledgerSeed == seed) return _ledger;

    _ledger = ConsequenceStore.Read(slot, seed, out string? problem);
    _ledgerSlot = slot;
    _ledgerSeed = seed;
    // A corrupt or unreadable ledger is still cached, so the warning appears once per slot and
    // seed.
    if (problem != null) Log.Warning(problem + ", so this save's past is forgotten this session and the nights play as they ship");
    else Log.Info("slot " + slot + " (seed " + seed + ") remembers " + _ledger.Nights.Count + " nights");
    return _ledger;
  }

  private EchoPlan? PlanFor(int night)
  {
    if (!GameRefs.IsHost || SaveManager.Instance == null) return null;
    int slot = SaveManager.CurrentSaveSlot;
    int seed = StoryVarietyModule.SaveSeed(SaveManager.Instance);
    if (_plan != null && _planNight == night && _planSlot == slot && _planSeed == seed) return _plan;

    string? packs = Net.ChannelModule.Live?.WhyPackPeopleAreHeld();
    var health = ContentHealth.Current;
    var echoNight = new EchoNight
    {
      Night = night,
      Story = IsStory,
      Endless = !IsStory,
      EndlessKept = EndgameModule.KeepsTheBookInEndless,
      NightSeed = StorySeed.For(seed, slot, night),
      SaveStream = StorySeed.ForSave(seed, slot),
      Settings = Settings,
      PeopleOn = packs == null && health.WhyNot(CustomerCandidates.Needs) == null
        && _config.GetBool("60 Content", "Extra Customers"),
      CallsOn = packs == null && health.WhyNot(new[] { "Dialogue" }) == null
        && _config.GetBool("65 Cut Content", "Extra Phone Lines"),
      ReviewsOn = health.WhyNot(new[] { "Misc Text" }) == null
        && _config.GetBool("60 Content", "Extra Reviews"),
      Dead = Dead,
      Met = id => ExtraCustomerModule.HappenedBefore(id, night),
    };
    // The ledger is passed only when the book is kept and the feature is on; otherwise the plan is
    // made without history.
    _plan = ConsequencePlanner.Plan(
      echoNight, (IsStory || EndgameModule.KeepsTheBookInEndless) && On ? Ledger() : null);
    _planNight = night;
    _planSlot = slot;
    _planSeed = seed;
    _planTold = false;
    // A new plan means a new night, so landed echoes from an earlier plan no longer count.
    _firedTonight.Clear();
    return _plan;
  }

  /// <summary>
  /// The night's shape is known here, so the night plan is made and tonight's
  /// echoes are planned and logged once.
  /// </summary>
  private void NightBuilt(CurrentDayManager day)
  {
    if (day == null || !GameRefs.IsHost || (!IsStory && !EndgameModule.KeepsTheBookInEndless)) return;
    NightPlanModule.PlanFor(day);
    var plan = PlanFor(day.curDay);
    // _planTold keeps a night built more than once from logging and noting its nervous night
    // twice.
    if (plan == null || _planTold) return;
    _planTold = true;
    Log.Info(plan.Describe() + " (seed " + StoryVarietyModule.SaveSeed(SaveManager.Instance!) + ")");
    foreach (var e in plan.Echoes)
      if (e.Kind == EchoKind.NervousNight) NightPlanModule.Note(e.Summary);
  }

  /// <summary>Marks an echo as landed tonight and leaves its note, each once.</summary>
  private void Fire(Echo? echo, string? note)
  {
    // HashSet.Add fails for an id already landed, so each echo is noted and logged once a night.
    if (echo == null || !_firedTonight.Add(echo.Id)) return;
    NightPlanModule.Note(note);
    Log.Info("night " + _planNight + ": " + echo.Id + ", answering night " + echo.CauseNight + " (" + echo.Cause + ")");
  }

  /// <summary>Tonight's tally, opened on the first thing noted tonight.</summary>
  private NightTally Tally() => _tally ??= new NightTally(GameRefs.SaveNight);

  /// <summary>
  /// The network object's id where there is one; otherwise the object's own
  /// pointer, and zero for no object at all.
  /// </summary>
  private static ulong Key(Fusion.NetworkBehaviour? behaviour)
  {
    var obj = behaviour == null ? null : behaviour.Object;
    if (obj != null) return obj.Id.Raw;
    // Without a network object the native pointer stands in, which only identifies the object
    // while it lives.
    return behaviour == null ? 0UL : (ulong)((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)behaviour).Pointer.ToInt64();
  }

  private static string SpeakerId(StoreBrowseBehaviour browse)
  {
    var speaker = browse == null ? null : browse.dialogueInteractable;
    return speaker == null ? string.Empty : speaker.dialogueId ?? string.Empty;
  }

  /// <summary>
  /// Falls back to the killed id string when the database name is empty.
  /// </summary>
  private static string Person(StoreBrowseBehaviour browse)
    => browse == null ? string.Empty : (string.IsNullOrEmpty(browse.idDatabaseName) ? browse.killedIDString ?? string.Empty : browse.idDatabaseName);

  private void Note(ulong customer, Consequence kind, string dialogueId, string person, bool driver = false)
  {
    // The tally refuses repeats, so only a newly noted event is logged.
    if (!Tally().Note(customer, kind, dialogueId, person, driver)) return;
    Log.Verbose("night " + Tally().Night + ": " + new ConsequenceEvent(kind, dialogueId, person, driver)?.ToString());
  }

  private void Died(Hittable hit)
  {
    var browse = hit == null ? null : hit.browseScript;
    // Kills the game itself does not punish are not recorded.
    if (!Keeping || browse == null || hit!.dontPunishForKilling) return;
    var kind = browse.isThief ? Consequence.ThiefKilled : browse.isDoppelganger ? Consequence.DoppelgangerKilled : Consequence.HumanKilled;
    Note(Key(browse), kind, SpeakerId(browse), Person(browse));
  }

  private void Served(TransactionManager till)
  {
    var browse = till == null ? null : till.curNpcScript;
    if (!Keeping || browse == null) return;
    Note(Key(browse), browse.isDoppelganger ? Consequence.CopyThrough : Consequence.ServedClean, SpeakerId(browse), Person(browse));
  }

  private void WalkedOut(StoreBrowseBehaviour browse)
  {
    if (!Keeping || browse == null || browse.isThief || !browse.waitingAtCounter) return;
    // Only a customer whose patience has run out has walked out.
    if (!PatienceRule.RanOut(browse.curPatience)) return;
    var kind = browse.isDoppelganger ? Consequence.CopyThrough : Consequence.HumanTurnedAway;
    Note(Key(browse), kind, SpeakerId(browse), Person(browse));
  }

  /// <summary>The driver of a car that is done at the window.</summary>
  private void WavedOn(Car car)
  {
    if (!Keeping || car == null || car!.alreadyFaded) return;
    var speaker = car.npc;
    var browse = speaker == null ? null : speaker.pathfindScript;
    if (browse == null) return;
    var kind = browse.isDoppelganger ? Consequence.CopyThrough : Consequence.ServedClean;
    Note(Key(car), kind, speaker!.dialogueId ?? string.Empty, Person(browse), driver: true);
  }

  /// <summary>A thief holding stolen goods who is told to hand them back.</summary>
  private void HandedBack(DialogueInteractable speaker, string question)
  {
    var browse = speaker == null ? null : speaker.pathfindScript;
    // Only a thief holding stolen goods answered with "Reject" counts as talked down.
    if (!Keeping || browse == null || !browse.isThief || !browse.hasStolenItems || !string.Equals(question, "Reject", StringComparison.Ordinal)) return;
    Note(Key(browse), Consequence.ThiefTalkedDown, speaker!.dialogueId ?? string.Empty, Person(browse));
  }

  /// <summary>
  /// The night is written once: on the tally that sets everyoneCompleted. A
  /// tally that finds it already set has nothing new to say.
  /// </summary>
  private void BeforeTally(StoreManager store)
  {
    // Null counts as already completed, so AfterTally writes nothing for it.
    _completedBefore = store == null || store.everyoneCompleted;
    // The night is captured before the tally, since the tally may move the save to the next night.
    _completingNight = GameRefs.SaveNight;
  }

  private void AfterTally(StoreManager store)
  {
    if (_completedBefore || store == null || !store!.everyoneCompleted || !Keeping) return;
    var ledger = Ledger();
    // A corrupt ledger is never written over, so the unreadable file survives for inspection.
    if (ledger == null || ledger!.WasCorrupt) return;

    int night = _completingNight;
    // A tally from another night is ignored and the night is written with no events.
    var events = _tally != null && _tally.Night == night ? _tally.Events : Array.Empty<ConsequenceEvent>();
    // What actually ran tonight, plus tonight's nervous-night echoes.
    var fired = new List<string>();
    if (_plan != null && _planNight == night)
    {
      fired.AddRange(_firedTonight);
      foreach (var e in _plan.Echoes)
        if (e.Kind == EchoKind.NervousNight && !fired.Contains(e.Id)) fired.Add(e.Id);
    }
    // Story arcs that landed tonight are recorded too.
    foreach (string id in StoryArcsModule.FiredOn(night))
      if (!fired.Contains(id)) fired.Add(id);

    // A write that fails leaves the night in memory until the game closes.
    ledger.Commit(night, events, fired);
    // The ledger is committed before writing, so a failed write still leaves the night in memory.
    if (!ConsequenceStore.Write(_ledgerSlot, ledger, out string? problem)) Log.Warning(problem + "; tonight is remembered until the game closes");
    Log.Info("night " + night + " written: " + Count(events, Consequence.HumanKilled) + " shot, "
      + Count(events, Consequence.CopyThrough) + " copies through, " + Count(events, Consequence.HumanTurnedAway)
      + " left at the counter, " + Count(events, Consequence.ServedClean) + " served, " + fired.Count
      + " echoes (" + string.Join(", ", fired) + ")");
    // Cleared only after a write attempt, so the next night's first note opens a fresh tally.
    _tally = null;
  }

  private bool _completedBefore;
  private int _completingNight;

  /// <summary>The echoes that have landed tonight, each once.</summary>
  private readonly HashSet<string> _firedTonight = new(StringComparer.Ordinal);

  private static int Count(IReadOnlyList<ConsequenceEvent> events, Consequence kind)
  {
    int n = 0;
    foreach (var e in events) if (e.Kind == kind) n++;
    return n;
  }

  /// <summary>A new scene starts with a fresh tally and nothing landed yet.</summary>
  private void OnSceneReady()
  {
    // Plan itself is kept; only the tally, landed echoes and logged flag start over.
    _tally = null;
    _firedTonight.Clear();
    _planTold = false;
  }

  // --- reviews -----------------------------------------------------------

  /// <summary>
  /// The review row tonight's review echo asks for: "Perfect Review n" for a
  /// perfect review, "&lt;Level&gt; Stock Review n" otherwise. Returns -1 to leave
  /// the store's own pick, and marks the echo as landed when it places a row.
  /// </summary>
  private int ReviewRowFor(int reviewIndex, bool perfectReview, string reviewLevel)
  {
    // Only ordinary reviews are replaced, and only when every machine can read the rows.
    if (!Keeping || !ContentIntegrity.IsOrdinaryReview(perfectReview, reviewIndex) || !ReviewRows.EveryMachineReads) return -1;
    int night = GameRefs.SaveNight;
    var echo = PlanFor(night)?.Review;
    // One review echo a night: once landed, later reviews keep the store's own pick.
    if (echo == null || _firedTonight.Contains(echo.Id)) return -1;

    int row = perfectReview ? echo.PerfectRow : echo.TierRow;
    // A row of zero or less means the echo asks for nothing of this kind.
    if (row <= 0) return -1;

    // A row the game table does not have is left alone.
    string needs = perfectReview ? "Perfect Review " + row.ToString(CultureInfo.InvariantCulture) : reviewLevel + " Stock Review " + row.ToString(CultureInfo.InvariantCulture);
    if (!GameText.HasMiscRow("Reviews", needs))
    {
      LogOnce(needs + " is not in the review table, so " + echo.Id + " waits");
      return -1;
    }
    Diagnostics.Doing("consequence review " + echo.Id);

    Fire(echo, echo.Summary);
    return row;
  }

  // --- patches -----------------------------------------------------------

  [HarmonyPatch(typeof(Hittable), nameof(Hittable.Rpc_Die))]
  internal static class DiedPatch
  {
    private static void Prefix(Hittable __instance) => _live?.Died(__instance);
  }

  [HarmonyPatch(typeof(TransactionManager), nameof(TransactionManager.Rpc_CompleteTransaction))]
  internal static class ServedPatch
  {
    private static void Prefix(TransactionManager __instance) => _live?.Served(__instance);
  }

  [HarmonyPatch(typeof(StoreBrowseBehaviour), nameof(StoreBrowseBehaviour.Rpc_CancelPatience))]
  internal static class WalkedOutPatch
  {
    private static void Prefix(StoreBrowseBehaviour __instance) => _live?.WalkedOut(__instance);
  }

  [HarmonyPatch(typeof(Car), nameof(Car.Rpc_CarDone))]
  internal static class WavedOnPatch
  {
    private static void Prefix(Car __instance) => _live?.WavedOn(__instance);
  }

  [HarmonyPatch(typeof(DialogueInteractable), nameof(DialogueInteractable.AskQuestion))]
  internal static class HandedBackPatch
  {
    private static void Prefix(DialogueInteractable __instance, string question) => _live?.HandedBack(__instance, question);
  }

  [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CheckWhosCompletedDay))]
  internal static class TallyPatch
  {
    // The night is written only on the call that sets everyoneCompleted.
    private static void Prefix(StoreManager __instance) => _live?.BeforeTally(__instance);
    private static void Postfix(StoreManager __instance) => _live?.AfterTally(__instance);
  }

  [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
  internal static class ReviewPatch
  {
    // Before the game's own placement, not after it.
    [HarmonyPriority(Priority.VeryLow)]
    private static void Prefix(ref int reviewIndex, bool perfectReview, string reviewLevel)
    {
      int row = _live?.ReviewRowFor(reviewIndex, perfectReview, reviewLevel) ?? -1;
      // Rows of zero or less leave the game's own index in place.
      if (row > 0) reviewIndex = row;
    }
  }

  [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
  internal static class NightBuiltPatch
  {
    // After the other postfixes on the night's set-up.
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(CurrentDayManager __instance) => _live?.NightBuilt(__instance);
  }

  [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
  internal static class SceneReadyPatch
  {
    private static void Postfix() => _live?.OnSceneReady();
  }
}
