/*
 * Varies the story nights a host builds by hooking day set-up, night generation, the
 * everyone-completed tally and the lobby settings screen. Before SetUpDay it fixes tonight's level
 * from the chosen pick and how far this player has played, decides whether the night varies, pins
 * night one's save seed and, with replay on, seeds Unity's random state from a night seed. After
 * GenerateNight it rewrites the game's list of customers from a planned slate, and after SetUpDay
 * it may move the event, logs the outcome and puts the random state back. The hooks share instance
 * fields through the static _live, which Apply sets and Revert clears, and progress and pins are
 * kept in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content.Customers;
using Overtime.Features.Polish;
using Overtime.Features.Tutorials;
using Overtime.Features.Unpredict;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Story;

// The story nights a host builds, and who is a doppelganger on them.
// The decision is written to the session log.
internal sealed class StoryVarietyModule : ModuleBase
{
    /// <summary>
    /// Every hook below reaches the module through _live, so each one does nothing while the module
    /// is reverted.
    /// </summary>
    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(NightSeedPatch),
        typeof(NightOneSeedPatch),
        typeof(NightBuiltPatch),
        typeof(LobbyScreenPatch),
        typeof(SlotResetPatch),
        typeof(NightDonePatch),
        typeof(NightSeenPatch),
        typeof(GuestNightDonePatch),
    };

    /// <summary>
    /// Read from config on each access, solo or lobby pick depending on GameRefs.IsSolo; _chosen is
    /// the copy frozen at BeforeSetUp.
    /// </summary>
    private Overtime.Logic.StoryVarietyLevel Chosen =>
        ChosenFrom(SoloChoices.StoryVariety(GameRefs.IsSolo));

    private Overtime.Logic.StoryVarietyLevel ChosenFrom(Overtime.Logic.ChoiceEntry entry)
    {
        return StoryVariety.Parse(_config.GetChoice(entry.Section, entry.Key));
    }

    /// <summary>
    /// Only OnLevelChanged uses this, to predict the next night. On a host with a save it asks the
    /// slot's Auto pins for the current night, falling back to PlayedTo; elsewhere night is 0 and
    /// PlayedTo is used directly.
    /// </summary>
    private Overtime.Logic.StoryVarietyLevel Level
    {
        get
        {
            var save = GameRefs.IsHost ? SaveManager.Instance : null;
            int night = save == null ? 0 : save.curDay;
            return StoryVariety.Resolve(Chosen, false, save == null ? PlayedTo() : Pins(SaveManager.CurrentSaveSlot).Peek(save.seed, night, PlayedTo()), night);
        }
    }

    // How far this player has seen the story played, and when the story has been finished,
    // that counts as played to night 13.
    private int PlayedTo()
    {
        // Read is given a way to derive the mark from the local history slots.
        int mark = _playedToMark.Read(() => PlayedToMark.FromSlots(LocalHistory.Slots()));
        // Finishing the story lifts the stored mark as well as the result, e.g. a mark of 7
        // becomes 13 and is raised in the store; a mark already at 13 or above is returned as it
        // is.
        if (FinishedStory() && mark < 13)
        {
            _playedToMark.Raise(13);
            mark = 13;
        }
        return mark;
    }

    /// <summary>
    /// Per-night build results: cleared in BeforeSetUp, filled by Vary only when the night was
    /// rebuilt, and read by Tell. _built stays null when Vary bailed out, which makes Tell skip the
    /// summary line.
    /// </summary>
    private Overtime.Logic.FlipNight _flips;
    private Overtime.Logic.FlipSettings _flipSettings;
    private IReadOnlyDictionary<int, string> _builtStamps;
    private bool _toldPool;

    /// <summary>
    /// Snapshots taken in BeforeSetUp, so a config change mid-night only affects the next night set
    /// up; the static accessors report these snapshots.
    /// </summary>
    private Overtime.Logic.StoryVarietyLevel _chosen;
    private Overtime.Logic.StoryVarietyLevel _level;
    private Overtime.Logic.StoryLevers _levers;

    /// <summary>
    /// True only on a SetUpDay where the day was not already set up; MoveEvent is gated on it.
    /// </summary>
    private bool _firstPass;
    private int _night;
    private int _playedTo;
    private Overtime.Logic.StoryNightOutcome _built;
    private Overtime.Logic.StoryNightDecision _decision;

    /// <summary>
    /// Set by BeforeTally and NightSeenPatch respectively, so the counters know which night
    /// finished.
    /// </summary>
    private int _tallyNight; // the night the everyone-done tally is about
    private int _seenNight; // the night the host last named, and whether it was the endless night
    private bool _seenEndless;

    /// <summary>
    /// Deduplicates LogOnce warnings by exact text.
    /// </summary>
    private readonly HashSet<string> _loggedProblems = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Keys built from kind, slot, seed, night and picks; entries are only ever added, so each
    /// distinct line is logged once while the module lives.
    /// </summary>
    private readonly HashSet<string> _toldNights = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The same delegate instance is added to and removed from the driver's slow tick.
    /// </summary>
    private readonly Action _soloTick;
    private string _soloNotice;
    private float _soloGiveUpAt;
    private float _soloNextTry;
    /// <summary>
    /// The notice is retried every 0.5 seconds of real time for up to 20 seconds, about 40
    /// attempts.
    /// </summary>
    private const float SoloNoticePatience = 20f;
    private const float SoloRetrySeconds = 0.5f;
    /// <summary>
    /// Identity of the last catalogued pool; Catalogue rebuilds only when pointer or length
    /// differs.
    /// </summary>
    private IntPtr _cachedPool = IntPtr.Zero;
    private int _cachedPoolLength = -1;
    /// <summary>
    /// _customers and _bodies are indexed by pool position; _indexOf maps a native Npc pointer back
    /// to that position.
    /// </summary>
    private List<StoryCustomer> _customers = new List<StoryCustomer>();
    private List<string> _bodies = new List<string>();
    private Dictionary<IntPtr, int> _indexOf = new Dictionary<IntPtr, int>();
    /// <summary>
    /// Npc pointer to stamp for tonight; replaced with a fresh dictionary in every BeforeSetUp.
    /// </summary>
    private Dictionary<IntPtr, string> _stamps = new Dictionary<IntPtr, string>();
    private readonly PlayedToMark _playedToMark = new PlayedToMark(new PrefsPlayedToStore());
    /// <summary>
    /// Starts true so an AfterTally with no BeforeTally before it counts nothing.
    /// </summary>
    private bool _tallyCompletedBefore = true;

    private readonly NightOneSeedPin _nightOneSeed = new NightOneSeedPin(new PrefsSeedStore());

    /// <summary>
    /// Unity's random state before the night was seeded; meaningful only while _seeded is true.
    /// </summary>
    private UnityEngine.Random.State _heldState;
    private bool _seeded;

    private readonly OvertimeConfig _config;
    private readonly LobbyChoiceRow _row;
    /// <summary>
    /// Takes the shared config; the lobby row and the solo tick are made here once and live as long
    /// as the module.
    /// </summary>
    public StoryVarietyModule(OvertimeConfig config)
        : base("Story")
    {
        _config = config;
        // The row edits the LobbyTitle choice in the "00 Overtime" section, the same key Apply
        // watches.
        _row = new LobbyChoiceRow(config, LobbyTitle, "00 Overtime", LobbyTitle, StoryVariety.Choices);
        _soloTick = ShowSoloNotice;
    }

    private const string LobbyTitle = "Story Variety";

    /// <summary>
    /// The one active instance; the static Harmony classes and accessors go through it.
    /// </summary>
    private static StoryVarietyModule _live;

    // Scenes whose event has already been moved, so a second set-up of the same night leaves it.
    private readonly HashSet<int> _movedEventScenes = new HashSet<int>();
    /// <summary>
    /// Last scene handle the solo notice was given for.
    /// </summary>
    private int _soloToldScene = -1;

    /// <summary>
    /// With no live module this is save.seed; otherwise the night-one pin answers, given save.seed
    /// to fall back on. A null save gives 0.
    /// </summary>
    internal static int SaveSeed(SaveManager save)
    {
        if (save == null) return 0;
        var live = _live;
        return live == null ? save.seed : live._nightOneSeed.Read(save.seed);
    }

    // Tonight's pick is the one tonight plays on.
    internal static bool FullTonight => _live != null && _live._level == Overtime.Logic.StoryVarietyLevel.Full;
    /// <summary>
    /// The played-to value tonight was dealt under, frozen in BeforeSetUp.
    /// </summary>
    internal static int PlayedToTonight => _live == null ? 0 : _live._playedTo;

    // Why tonight is not Full.
    internal static string NotFullTonight => _live?.WhyNotFullTonight();
    /// <summary>
    /// Both report Off when the module is not live.
    /// </summary>
    internal static Overtime.Logic.StoryVarietyLevel LevelTonight => _live == null ? Overtime.Logic.StoryVarietyLevel.Off : _live._level;
    internal static Overtime.Logic.StoryVarietyLevel LevelChosen => _live == null ? Overtime.Logic.StoryVarietyLevel.Off : _live._chosen;

    // True for a person the story night leans on.
    internal static bool StoryLeansOn(string person) =>
        _live != null && person != null && _live._storyPeople.Contains(person);

    /// <summary>
    /// Replaced whenever Catalogue reads a new pool.
    /// </summary>
    private ISet<string> _storyPeople = new HashSet<string>(StringComparer.Ordinal);
    // Set when tonight is built.
    internal static string StampFor(Npc npc)
    {
        var live = _live;
        // Looks up by the Npc's native pointer, so a wrapper for the same native object finds the
        // stamp.
        return live != null && npc != null && live._stamps.TryGetValue(npc.Pointer, out string stamp) ? stamp : null;
    }
    // Dialogue ids of the people who turned tonight.
    private HashSet<string> _turned = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Filled by Vary when a pick and the planned customer differ in doppelganger flag.
    /// </summary>
    internal static bool TurnedTonight(string dialogueId) =>
        _live != null && dialogueId != null && _live._turned.Contains(dialogueId);

    /// <summary>
    /// Null input yields an empty list, so game fields can be passed straight in.
    /// </summary>
    private static List<string> Strings(Il2CppStringArray array)
    {
        var list = new List<string>();
        if (array == null) return list;
        for (int i = 0; i < array.Length; i++) list.Add(array[i]);
        return list;
    }
    private static List<string> Strings(Il2CppSystem.Collections.Generic.List<string> list)
    {
        var result = new List<string>();
        if (list == null) return result;
        for (int i = 0; i < list.Count; i++) result.Add(list[i]);
        return result;
    }

    /// <summary>
    /// Does nothing unless a state is held, so BeforeSetUp, AfterSetUp and Revert can all call it
    /// without restoring a stale state twice.
    /// </summary>
    private void Unseed()
    {
        if (!_seeded) return;
        UnityEngine.Random.state = _heldState;
        _seeded = false;
    }

    /// <summary>
    /// Decoded from PlayerPrefs on every call, so pins written by PinAuto are seen at once.
    /// </summary>
    private static AutoNightPins Pins(int slot) => AutoNightPins.Decode(PlayerPrefs.GetString(PinsKey(slot), string.Empty));

    /// <summary>
    /// Invariant culture keeps the key stable, e.g. slot 2 gives "2OvertimeAutoNights".
    /// </summary>
    private static string PinsKey(int slot) => slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + "OvertimeAutoNights";

    /// <summary>
    /// Only Auto nights from 1 up are pinned. The encoding is compared before and after, so
    /// PlayerPrefs is written and saved only when MarkFor changed something.
    /// </summary>
    private void PinAuto(int saveSeed, int night, int playedTo)
    {
        if (_chosen != Overtime.Logic.StoryVarietyLevel.Auto || night < 1) return;
        int slot = SaveManager.CurrentSaveSlot;
        var pins = Pins(slot);
        string before = pins.Encode();
        pins.MarkFor(saveSeed, night, playedTo);
        string after = pins.Encode();
        if (after != before)
        {
            PlayerPrefs.SetString(PinsKey(slot), after);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Returns the played-to value the night is dealt under. On any pick but Auto it is the current
    /// mark. On Auto the slot's pins decide, keyed by seed and night; night 1 uses the pinned
    /// night-one seed and, with none pinned yet, the current mark.
    /// </summary>
    private int DealtUnder(SaveManager save, int night)
    {
        int playedTo = PlayedTo();
        if (Chosen != Overtime.Logic.StoryVarietyLevel.Auto) return playedTo;
        int slot = SaveManager.CurrentSaveSlot;
        if (night == 1)
            return _nightOneSeed.TryPeek(slot, out int seed) ? Pins(slot).Peek(seed, night, playedTo) : playedTo;
        return Pins(slot).Peek(save.seed, night, playedTo);
    }

    /// <summary>
    /// Records whether everyone had completed before the game's check; a null store counts as
    /// already completed.
    /// </summary>
    private void BeforeTally(StoreManager store)
    {
        _tallyCompletedBefore = store == null || store.everyoneCompleted;
        _tallyNight = GameRefs.SaveNight;
    }

    // Counts the night once, when the tally turns to everyone completed.
    private void AfterTally(StoreManager store)
    {
        // Counts only the change from not completed to completed, e.g. false before and true after
        // counts once, while later calls that start true are ignored.
        if (_tallyCompletedBefore || store == null || !store.everyoneCompleted) return;
        // Only a host, on night 1 or later, in game mode 0 counts here; guests count in
        // GuestNightDone.
        if (!GameRefs.IsHost || _tallyNight < 1 || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) != 0)
            return;
        Played(PlayedToMark.Counted(_tallyNight, false), "hosting");
    }
    /// <summary>
    /// Logs only when Raise reports the mark moved up, so repeating a counted night is silent.
    /// </summary>
    private void Played(int night, string how)
    {
        if (night >= 1 && _playedToMark.Raise(night))
            Log.Info("this player has now played the story to night " + night
                + " (the last one " + how + "); hosting on Auto, nights up to it can change from here on");
    }
    [HarmonyPatch(typeof(StoreManager), "CheckWhosCompletedDay")]
    internal static class NightDonePatch
    {
        private static void Prefix(StoreManager __instance) => _live?.BeforeTally(__instance);
        private static void Postfix(StoreManager __instance) => _live?.AfterTally(__instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_UpdateCurDayAndOccurrence")]
    internal static class NightSeenPatch
    {
        /// <summary>
        /// Records what the host last announced, for GuestNightDone to count.
        /// </summary>
        private static void Prefix(int __0, bool __2)
        {
            // __2 is endless mode.
            var live = _live;
            if (live != null)
            {
                live._seenNight = __0;
                live._seenEndless = __2;
            }
        }
    }
    /// <summary>
    /// Guests have no tally of their own, so the night comes from the last host announcement.
    /// </summary>
    private void GuestNightDone()
    {
        // Host is counted in AfterTally.
        if (GameRefs.IsHost) return;
        Played(PlayedToMark.Counted(_seenNight, _seenEndless), "in somebody else's lobby");
    }
    [HarmonyPatch(typeof(EndOfDayReport), "Rpc_EnableNextDayBTN")]
    internal static class GuestNightDonePatch
    {
        private static void Postfix() => _live?.GuestNightDone();
    }

    /// <summary>
    /// Both the lobby and solo keys re-log the level when changed; _live is set last so hooks only
    /// reach a watched module.
    /// </summary>
    protected override void Apply()
    {
        _config.Watch("00 Overtime", LobbyTitle, OnLevelChanged);
        _config.Watch("00 Overtime", "Solo Story Variety", OnLevelChanged);
        _live = this;
    }
    [HarmonyPatch(typeof(CreateLobbySettings), "OnEnable")]
    internal static class LobbyScreenPatch
    {
        private static void Postfix(CreateLobbySettings __instance) => _live?._row.Show(__instance);
    }
    /// <summary>
    /// The solo notice and the held random state are put away before _live is cleared, since
    /// nothing reaches the instance afterward.
    /// </summary>
    protected override void Revert()
    {
        _config.Unwatch("00 Overtime", LobbyTitle, OnLevelChanged);
        _config.Unwatch("00 Overtime", "Solo Story Variety", OnLevelChanged);
        StopSoloNotice();
        Unseed();
        _live = null;
    }

    /// <summary>
    /// Only logs what the next night would be; the night in progress keeps its snapshots.
    /// </summary>
    private void OnLevelChanged()
    {
        _row.Refresh();
        // What the next night will be played like.
        var level = Level;
        Log.Info("Story Variety is " + StoryVariety.ChoiceFor(Chosen)
            + (Chosen == StoryVarietyLevel.Auto
                ? " (" + StoryVariety.ChoiceFor(level) + " here, this host has played to night " + PlayedTo() + ")" : string.Empty)
            + ", " + LeversFor(level) + ", from the next night that is set up");
    }

    /// <summary>
    /// Reads the five lever toggles from config on each call.
    /// </summary>
    private Overtime.Logic.StoryLevers LeversFor(Overtime.Logic.StoryVarietyLevel level) =>
        Overtime.Logic.StoryVariety.Levers(level,
            _config.GetBool("45 Story Variety", "Replay Same Night"),
            _config.GetBool("45 Story Variety", "Alternate Tells"),
            _config.GetBool("45 Story Variety", "Shuffle Queue"),
            _config.GetBool("45 Story Variety", "Doppel Or Human"),
            _config.GetBool("45 Story Variety", "Story Beats"));

    /// <summary>
    /// Reads the flip toggles and share from config, plus whether the story is finished and whether
    /// extra customers can be stamped tonight.
    /// </summary>
    private Overtime.Logic.FlipSettings FlipsFor(Overtime.Logic.StoryVarietyLevel level) =>
        Overtime.Logic.FlipSettings.For(level,
            _config.GetBool("45 Story Variety", "Anyone Can Be Either"),
            _config.GetInt("45 Story Variety", "Either Kind Share"),
            FinishedStory(),
            _config.GetBool("45 Story Variety", "Whole Pool Nights"),
            _config.GetBool("45 Story Variety", "Copies Slip Differently"),
            ExtraCustomerModule.CanStampTonight);

    /// <summary>
    /// A hook set on StoryVariety wins; without one, any unlocked endless mode counts as finished.
    /// </summary>
    private static bool FinishedStory()
    {
        var fin = Overtime.Logic.StoryVariety.HostFinishedStory;
        return fin == null ? SaveManager.EndlessModeUnlocked > 0 : fin();
    }

    /// <summary>
    /// NightSeed is derived from save seed, slot and night; SaveStream from save seed and slot
    /// alone, so it is the same on every night of a save.
    /// </summary>
    private static ulong NightSeed(SaveManager save, int night) =>
        StorySeed.For(save.seed, SaveManager.CurrentSaveSlot, night);

    private static ulong SaveStream(SaveManager save) =>
        StorySeed.ForSave(save.seed, SaveManager.CurrentSaveSlot);

    /// <summary>
    /// The order matters: the pinned seed is put back into save.seed before anything reads it, the
    /// event is moved only on the first pass of a varied and built night with beats on, then the
    /// night is logged, the random state restored and the pin released.
    /// </summary>
    private void AfterSetUp(CurrentDayManager day)
    {
        var save = GameRefs.IsHost ? SaveManager.Instance : null;
        RestoreNightOneSeed();
        string eventNote = null;
        if (_decision.Varies && _levers.Beats && _firstPass && _built != null
            && day != null && save != null)
        {
            eventNote = MoveEvent(day, NightSeed(save, _night));
        }
        Tell(day, save, eventNote);
        TellSolo(day, save);
        // Put the random state back to where it was before the night was seeded.
        Unseed();
        _nightOneSeed.Release();
    }

    /// <summary>
    /// Resets all per-night state, then takes the snapshots. A guest takes the night from the day
    /// manager, a host from the save. DealtUnder is used only for a host with a save in mode 0 on
    /// night 1 or later.
    /// </summary>
    private void BeforeSetUp(CurrentDayManager day)
    {
        if (_seeded)
            Unseed();
        _built = null;
        _flips = null;
        _flipSettings = null;
        _builtStamps = null;
        _stamps = new Dictionary<IntPtr, string>();
        _turned = new HashSet<string>(StringComparer.Ordinal);
        _nightOneSeed.Release();
        _firstPass = day != null && !day.alreadySetUpDay;
        bool host = GameRefs.IsHost;
        var save = host ? SaveManager.Instance : null;
        int mode = save == null ? 0 : SaveManager.GetGameMode(SaveManager.CurrentSaveSlot);
        _night = save != null ? save.curDay : (day != null ? day.curDay : 0);
        _playedTo = host && save != null && mode == 0 && _night >= 1 ? DealtUnder(save, _night) : PlayedTo();
        _chosen = Chosen;
        _level = StoryVariety.Resolve(_chosen, false, _playedTo, _night);
        _levers = LeversFor(_level);
        // A host without a save gets a NoNight decision directly; otherwise StoryNightGate
        // decides.
        _decision = host && save == null
            ? new StoryNightDecision(StoryNightKind.NoNight, "no save is loaded on the host")
            : StoryNightGate.Decide(host, mode, _night, _level, _levers);
        if (!_decision.Varies) return;
        // Night 1 pins the save seed for the slot; any other varied night drops the slot's pin.
        if (_night == 1) PinNightOneSeed(save);
        else _nightOneSeed.Drop(SaveManager.CurrentSaveSlot);
        // With replay on, Unity's global random state is replaced for the rest of SetUpDay by one
        // derived from the night seed, and the old state is held for Unseed.
        if (!_levers.Replay) return;
        ulong nightSeed = NightSeed(save, _night);
        _heldState = UnityEngine.Random.state;
        UnityEngine.Random.InitState(StorySeed.ForUnity(nightSeed));
        _seeded = true;
        if (_toldNights.Add("replay " + SaveManager.CurrentSaveSlot + " " + save.seed + " " + _night))
            Log.Info("night " + _night + " is built from seed " + nightSeed.ToString("x16")
                + " (save seed " + save.seed + ", slot " + SaveManager.CurrentSaveSlot + ")");
    }

    /// <summary>
    /// The first pin for a slot draws from Unity's random before any night seeding, in 0 to 9998
    /// because the integer Range excludes its upper bound; later calls reuse the pinned value. The
    /// pinned seed overwrites save.seed.
    /// </summary>
    private void PinNightOneSeed(SaveManager save)
    {
        int slot = SaveManager.CurrentSaveSlot;
        bool first = !_nightOneSeed.Holds(slot);
        int seed = _nightOneSeed.Pin(slot, () => UnityEngine.Random.Range(0, 9999));
        if (first)
            Log.Info("night 1 of slot " + slot + ": the save's seed is " + seed + " from the start of the night");
        save.seed = seed;
    }

    /// <summary>
    /// Only acts while a pin is held and a host save exists.
    /// </summary>
    private void RestoreNightOneSeed()
    {
        var save = GameRefs.IsHost ? SaveManager.Instance : null;
        if (_nightOneSeed.IsPinned && save != null) save.seed = _nightOneSeed.Read(save.seed);
    }

    // Moves the night's event, once per scene, and says where it went.
    private string MoveEvent(CurrentDayManager day, ulong nightSeed)
    {
        // Works on a managed copy of the occurrence list; the scene set stops a second set-up of
        // the same scene moving the event again.
        var occurrences = day.listOfOccurrences;
        int scene = day.gameObject.scene.handle;
        if (occurrences == null || !_movedEventScenes.Add(scene)) return null;
        var order = new List<string>(occurrences.Count);
        for (int i = 0; i < occurrences.Count; i++) order.Add(occurrences[i]);
        int to = StoryEventTiming.Move(order, _night, day.endlessMode, nightSeed);
        // A negative index from StoryEventTiming.Move means the event stays.
        if (to < 0) return null;
        // The game's list is changed by remove then insert, e.g. from 4 to 1 gives "event at 1,
        // not 4".
        int from = order.IndexOf("EVENT");
        occurrences.RemoveAt(from);
        occurrences.Insert(to, "EVENT");
        return "event at " + to + ", not " + from;
    }

    private void Tell(CurrentDayManager day, SaveManager save, string eventNote)
    {
        // A night that does not vary is warned about once per scene, kind and night; an Off night
        // still gets its task-force line.
        if (!_decision.Varies)
        {
            int scene = day == null ? 0 : day.gameObject.scene.handle;
            int night = _night >= 1 ? _night : (day != null ? day.curDay : 0);
            if (_toldNights.Add("skip " + scene + " " + _decision.Kind + " " + night))
                Log.Warning(StoryNightSummary.Skipped(night, _decision));
            if (_decision.Kind == StoryNightKind.Off)
                TellTaskForce(save, _decision.Reason, null, null, null);
            return;
        }
        // Nothing more is said when Vary did not build the night.
        if (_built == null || save == null) return;
        TellTaskForce(save, WhyNotFullTonight(), _flipSettings, _flips?.Slate, _builtStamps);
        // Picks and stamps are in the key, so a night rebuilt differently is logged again; a moved
        // event forces the line even when the key was seen.
        string key = "told " + SaveManager.CurrentSaveSlot + " " + save.seed + " " + _night + " "
            + string.Join(",", _built.Slate) + " " + string.Join(",", _stamps.Values);
        if (!_toldNights.Add(key) && eventNote == null) return;
        string level = StoryVariety.ChoiceFor(_level)
            + (_chosen == Overtime.Logic.StoryVarietyLevel.Auto ? " by Auto, played to night " + _playedTo : string.Empty);
        string turned = StoryNightSummary.Turned(_flips);
        // Joins the event note and the turned note with "; " when both exist.
        string notes = turned == null ? eventNote : eventNote == null ? turned : eventNote + "; " + turned;
        Log.Warning(StoryNightSummary.Line(_night, level, save.seed, _built.Report, notes));
    }

    private void TellTaskForce(SaveManager save, string notFull, Overtime.Logic.FlipSettings settings,
        IReadOnlyList<int> slate, IReadOnlyDictionary<int, string> stamps)
    {
        if (save == null) return;
        // A null line from IdentityFlips means there is nothing to report; the rest is logged once
        // per slot, seed and text.
        string line = IdentityFlips.TaskForceLine(_night, notFull, settings, SaveStream(save), _customers, slate, stamps);
        if (line != null && _toldNights.Add("task force " + SaveManager.CurrentSaveSlot + " " + save.seed + " " + line))
            Log.Info(line + " (save seed " + save.seed + ", slot " + SaveManager.CurrentSaveSlot + ")");
    }

    // On a solo night, says once per scene which picks are in effect.
    private void TellSolo(CurrentDayManager day, SaveManager save)
    {
        // Waits until the day is no longer waiting on network spawn, then speaks once per scene.
        if (day == null || save == null || day._waitingOnNetworkSpawn || !GameRefs.IsSolo) return;
        int scene = day.gameObject.scene.handle;
        if (scene == _soloToldScene) return;
        _soloToldScene = scene;
        var soloSkip = SoloChoices.SkipTutorials(true);
        var lobbySkip = SoloChoices.SkipTutorials(false);
        string chosen = StoryVariety.ChoiceFor(Chosen);
        string level = StoryVariety.ChoiceFor(_level);
        string skip = TutorialSkip.ChoiceFor(TutorialSkip.ParseMode(_config.GetChoice(soloSkip.Section, soloSkip.Key)));
        // Counts as endless when the day says so or the slot's game mode is 1 or more.
        bool endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
        Log.Warning(SoloChoices.LogLine(chosen, level, skip,
            StoryVariety.ChoiceFor(ChosenFrom(SoloChoices.StoryVariety(false))),
            TutorialSkip.ChoiceFor(TutorialSkip.ParseMode(_config.GetChoice(lobbySkip.Section, lobbySkip.Key))),
            endless));
        _soloNotice = SoloChoices.Notice(chosen, level, skip, endless);
        _soloGiveUpAt = Time.realtimeSinceStartup + SoloNoticePatience;
        _soloNextTry = 0f;
        OvertimeDriver.RemoveSlow(_soloTick);
        // Shown at once if the dialogue history accepts it; otherwise the slow tick keeps trying.
        if (!HistoryLines.Show("Overtime", _soloNotice))
            OvertimeDriver.AddSlow(_soloTick);
    }

    /// <summary>
    /// Runs on the slow tick, at most every 0.5 seconds, and stops on success, on a cleared notice
    /// or after 20 seconds.
    /// </summary>
    private void ShowSoloNotice()
    {
        if (_soloNotice == null)
        {
            StopSoloNotice();
            return;
        }
        if (Time.realtimeSinceStartup < _soloNextTry) return;
        _soloNextTry = Time.realtimeSinceStartup + SoloRetrySeconds;
        if (HistoryLines.Show("Overtime", _soloNotice))
        {
            StopSoloNotice();
            return;
        }
        if (Time.realtimeSinceStartup > _soloGiveUpAt)
        {
            Log.Info("the solo night's dialogue history never came up, so which picks are in effect is only in the log");
            StopSoloNotice();
        }
    }

    private void StopSoloNotice()
    {
        OvertimeDriver.RemoveSlow(_soloTick);
        _soloNotice = null;
    }

    // What tonight is short of Full, or null when it is Full.
    private string WhyNotFullTonight()
    {
        if (_level == Overtime.Logic.StoryVarietyLevel.Full) return null;
        return StoryVariety.WhyNotFull(_chosen == Overtime.Logic.StoryVarietyLevel.Auto ? _chosen : _level, _playedTo, _night);
    }

    /// <summary>
    /// Rewrites the game's list of customers in place. Every early return leaves the game's night
    /// untouched and _built null, with each reason warned once.
    /// </summary>
    private void Vary(EndlessGenerationManager generation, Il2CppSystem.Collections.Generic.List<Npc> tonight)
    {
        if (!_decision.Varies) return;
        if (generation == null || tonight == null)
        {
            LogOnce("GenerateNight handed over no night, so tonight plays as the game builds it");
            return;
        }
        var save = SaveManager.Instance;
        if (save == null)
        {
            LogOnce("the save went away while the night was built, so tonight plays as the game builds it");
            return;
        }
        var pool = generation.allRandomSpawningNpcs;
        if (pool == null || pool.Length == 0)
        {
            LogOnce("the story pool could not be read, so the nights play as the game builds them");
            return;
        }
        Catalogue(pool);

        // The game's own picks as pool indices; an Npc not found in the pool gives -1.
        var gameSlate = new List<int>(tonight.Count);
        for (int i = 0; i < tonight.Count; i++)
        {
            var npc = tonight[i];
            gameSlate.Add(npc != null && _indexOf.TryGetValue(npc.Pointer, out int index) ? index : -1);
        }

        // SaveSeed is used so night 1 is pinned under the pinned seed.
        PinAuto(SaveSeed(save), _night, _playedTo);
        ulong nightSeed = NightSeed(save, _night);
        // FullThrough is the played-to night on Auto and 13 on any other pick.
        var night = new StoryNight(_night, generation.curDifficulty + 2, Strings(save.spawnedBefore), Strings(save.npcsKilled))
        {
            FullThrough = _chosen == Overtime.Logic.StoryVarietyLevel.Auto ? _playedTo : 13,
        };
        _flipSettings = FlipsFor(_level);
        var build = StoryNightBuild.Make(_customers, _bodies, gameSlate, night, _levers, _flipSettings, _storyPeople,
            GeneratedCastIndex.Current, nightSeed, SaveStream(save));
        var plan = build.Plan;
        // The plan must match the game's length slot for slot, or nothing is applied.
        if (plan.Slate.Count != tonight.Count)
        {
            LogOnce("a planned night came out a different length from the game's, so it was dropped");
            return;
        }

        var flips = build.Flips;
        var slate = flips.Slate;
        // A slot is replaced only when its pick differs from the game's. A body is marked turned
        // when the pick and the planned customer differ in doppelganger flag, e.g. planned index 5
        // human and pick 8 doppelganger adds the body of 8.
        for (int i = 0; i < tonight.Count; i++)
        {
            int pick = slate[i];
            if (pick >= 0 && pick != gameSlate[i])
                tonight[i] = pool[pick];
            int planned = plan.Slate[i];
            if (pick >= 0 && planned >= 0 && pick != planned
                && _customers[pick] != null && _customers[planned] != null
                && _customers[pick].Doppel != _customers[planned].Doppel && _bodies[pick] != null)
                _turned.Add(_bodies[pick]);
        }
        // Stamps come keyed by pool index and are stored by that Npc's pointer for StampFor.
        foreach (var stamp in build.Stamps)
            _stamps[pool[stamp.Key].Pointer] = stamp.Value;

        _flips = flips;
        _builtStamps = build.Stamps;
        _built = plan;

        // Each change note is logged once per slot, seed, night and resulting slate.
        if (flips.Changed
            && _toldNights.Add("turned " + SaveManager.CurrentSaveSlot + " " + save.seed + " " + _night + " " + string.Join(",", slate)))
            Log.Info("night " + _night + " (seed " + nightSeed.ToString("x16") + "): " + string.Join("; ", flips.Notes));
        if (plan.Changed
            && _toldNights.Add("plan " + SaveManager.CurrentSaveSlot + " " + save.seed + " " + _night + " " + string.Join(",", plan.Slate)))
            Log.Info("night " + _night + " (seed " + nightSeed.ToString("x16") + ", " + _levers + "): " + string.Join("; ", plan.Notes));
    }

    // Reads the story pool into customers, cached per pool.
    private void Catalogue(Il2CppReferenceArray<Npc> pool)
    {
        if (pool.Pointer == _cachedPool && pool.Length == _cachedPoolLength) return;
        var customers = new List<StoryCustomer>(pool.Length);
        var bodies = new List<string>(pool.Length);
        var indexOf = new Dictionary<IntPtr, int>();
        int disagreeing = 0;
        for (int i = 0; i < pool.Length; i++)
        {
            var npc = pool[i];
            if (npc == null)
            {
                customers.Add(null);
                bodies.Add(null);
                continue;
            }
            var speaker = NpcCatalogue.Speaker(npc.prefab);
            bodies.Add(speaker == null ? null : speaker.dialogueId);
            var browse = npc.prefab == null ? null : npc.prefab.GetComponentInChildren<StoreBrowseBehaviour>(true);
            // The browse component's flag wins over the Npc's own; mismatches are only counted for
            // the log.
            bool doppel = browse != null ? browse.isDoppelganger : npc.isDoppelganger;
            if (browse != null && browse.isDoppelganger != npc.isDoppelganger)
                disagreeing++;
            customers.Add(new StoryCustomer(npc.id, doppel, npc.difficulty, npc.onlySpawnAfterThisDay,
                npc.onlySpawnBeforeThisDay, npc.alwaysOnlySpawnOnThisDay, npc.alwaysOnlySpawnOnThisIndex,
                Strings(npc.mustBeAliveToSpawn), Strings(npc.mustHaveSpawnedBefore)));
            indexOf[npc.Pointer] = i;
        }
        _customers = customers;
        _bodies = bodies;
        _indexOf = indexOf;
        _storyPeople = StoryPeople.StoryLinked(customers, StoryPeople.NamedByTheGame);
        _cachedPool = pool.Pointer;
        _cachedPoolLength = pool.Length;
        // Info the first time, Verbose on later rebuilds.
        string line = "story pool has " + customers.Count + " customers, " + _storyPeople.Count
            + " people the story leans on, and " + disagreeing + " assets whose doppelganger flag disagrees with their body";
        if (_toldPool)
        {
            Log.Verbose(line);
            return;
        }
        _toldPool = true;
        Log.Info(line);
    }

    private void LogOnce(string message)
    {
        if (_loggedProblems.Add(message))
            Log.Warning(message);
    }

    /// <summary>
    /// The prefix runs first so seeding happens before other prefixes; the postfix runs last so
    /// restoring follows every other postfix.
    /// </summary>
    [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
    internal static class NightSeedPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CurrentDayManager __instance) => _live?.BeforeSetUp(__instance);

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CurrentDayManager __instance) => _live?.AfterSetUp(__instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
    internal static class NightOneSeedPatch
    {
        /// <summary>
        /// Runs ahead of other postfixes, putting the pinned seed back into save.seed early.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix() => _live?.RestoreNightOneSeed();
    }

    [HarmonyPatch(typeof(EndlessGenerationManager), "GenerateNight")]
    internal static class NightBuiltPatch
    {
        private static void Postfix(EndlessGenerationManager __instance, Il2CppSystem.Collections.Generic.List<Npc> __result)
            => _live?.Vary(__instance, __result);
    }

    /// <summary>
    /// Resetting a slot drops its night-one pin and deletes its Auto pins and the hunt module's key
    /// for that slot.
    /// </summary>
    [HarmonyPatch(typeof(SaveSystem), "ResetSave")]
    internal static class SlotResetPatch
    {
        private static void Postfix(int __0)
        {
            _live?._nightOneSeed.Drop(__0);
            foreach (string key in new[] { PinsKey(__0), UnpredictHuntModule.MetKey(__0) })
            {
                if (PlayerPrefs.HasKey(key))
                    PlayerPrefs.DeleteKey(key);
            }
        }
    }

    /// <summary>
    /// One PlayerPrefs int per slot; TryRead returns false when the key is missing, so a stored 0
    /// is told apart from none.
    /// </summary>
    private sealed class PrefsSeedStore : INightOneSeedStore
    {
        private const string Suffix = "OvertimeNightOneSeed";

        private static string Key(int slot) =>
            slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + Suffix;

        public bool TryRead(int slot, out int seed)
        {
            seed = 0;
            if (!PlayerPrefs.HasKey(Key(slot))) return false;
            seed = PlayerPrefs.GetInt(Key(slot), 0);
            return true;
        }

        public void Write(int slot, int seed)
        {
            PlayerPrefs.SetInt(Key(slot), seed);
            PlayerPrefs.Save();
        }

        public void Delete(int slot)
        {
            if (PlayerPrefs.HasKey(Key(slot)))
                PlayerPrefs.DeleteKey(Key(slot));
        }
    }

    /// <summary>
    /// A single key for all slots, so the played-to mark belongs to the player, not to a save.
    /// </summary>
    private sealed class PrefsPlayedToStore : IPlayedToStore
    {
        private const string Key = "OvertimeStory.PlayedTo";

        public bool TryRead(out int night)
        {
            night = 0;
            if (!PlayerPrefs.HasKey(Key)) return false;
            night = PlayerPrefs.GetInt(Key, 0);
            return true;
        }

        public void Write(int night)
        {
            PlayerPrefs.SetInt(Key, night);
            PlayerPrefs.Save();
        }
    }
}
