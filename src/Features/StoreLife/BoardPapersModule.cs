using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Core;
using Overtime.Features.Consequences;
using Overtime.Features.Content.Customers;
using Overtime.Features.Story;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.StoreLife;

// Which paper goes up on the board at the start of a night. The DECISION is BoardPapers (Logic): once the
// game's papers have run dry it would put up only the manager's note, so the board deals one of its papers
// instead, and a paper that orders a visitor may have that visitor put into tonight's order.
//
// HOST SIDE, gated on StoryVariety: with the shift left to the game there is nothing to vary.
internal sealed partial class BoardPapersModule : ModuleBase
{
    private static BoardPapersModule? _live;

    // The day whose manager's note is held aside while tonight's paper is decided, and that note.
    private CurrentDayManager? _pendingDay;
    /// <summary>
    /// While this is set, the day's noDayObjsLeft is null and the game cannot put the note up.
    /// </summary>
    private GameObject? _heldNote;

    // The paper this run decided on, and the words of that decision for the log.
    private GameObject? _dealtPaper;
    private string? _dealtWhy;

    // Things told once each.
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);

    public BoardPapersModule()
        : base("BoardPapers")
    {
    }

    protected override IEnumerable<Type> PatchTypes
    {
        get
        {
            yield return typeof(SetUpDayPatch);
            yield return typeof(NightPlannedPatch);
        }
    }

    protected override void Apply()
    {
        _live = this;
    }

    protected override void Revert()
    {
        _live = null;
        _pendingDay = null;
        _heldNote = null;
        _dealtPaper = null;
        _dealtWhy = null;
    }

    /// <summary>
    /// Any chosen level but Default counts as on.
    /// </summary>
    private static bool VarietyOn => StoryVarietyModule.LevelChosen != StoryVarietyLevel.Off;

    // Before the game sets the day up: on a dry night the manager's note is taken out of the game's hands, so
    // the game does not put it up itself.
    private void Before(CurrentDayManager? day)
    {
        // A note still held from an earlier set-up goes back where it was taken.
        if (_pendingDay != null && _heldNote != null && !_pendingDay.WasCollected
            && _pendingDay.noDayObjsLeft == null)
        {
            _pendingDay.noDayObjsLeft = _heldNote;
        }

        // Each set-up starts clean, so nothing dealt for an earlier day is spawned on this one.
        _pendingDay = null;
        _heldNote = null;
        _dealtPaper = null;
        _dealtWhy = null;
        var saveManager = SaveManager.Instance;
        // Only the host, on a day not yet set up, with variety on and a note to hold, takes part.
        if (day == null || saveManager == null || day.alreadySetUpDay || !GameRefs.IsHost || !VarietyOn
            || day.noDayObjsLeft == null)
        {
            return;
        }

        var drawable = day.randomOccurringDayObjs;
        // A night that is not dry, or a preset one, is left wholly to the game.
        if (drawable == null || !BoardPapers.IsDry(drawable.Length, SpawnedBefore(saveManager)) || PresetTonight(day))
        {
            return;
        }

        _pendingDay = day;
        _heldNote = day.noDayObjsLeft;
        day.noDayObjsLeft = null;
    }

    private void Decide(CurrentDayManager day)
    {
        var held = _heldNote;
        var saveManager = SaveManager.Instance;
        var drawable = day.randomOccurringDayObjs;
        var tonight = day.curDay;
        if (saveManager == null || drawable == null)
        {
            // With nothing to draw from, the held note is what goes up.
            _dealtPaper = held;
            _dealtWhy = "the manager's note, nothing to deal from";
            return;
        }

        var pool = new List<BoardPaperKind>();
        for (var i = 0; i < drawable.Length; i++)
        {
            // A missing paper gets the kind of a null name, so the pool keeps one entry per index
            // of drawable.
            pool.Add(BoardPapers.KindOf(drawable[i] == null ? null : drawable[i].name));
        }

        var spawnedBefore = SpawnedBefore(saveManager);
        var deal = BoardPapers.Deal(new BoardNight
        {
            Pool = pool,
            SpawnedBefore = spawnedBefore,

            // The save's own seed, so two saves of one level are not dealt alike.
            SaveStream = StorySeed.ForSave(StoryVarietyModule.SaveSeed(saveManager), SaveManager.CurrentSaveSlot),
            EmotiScopeInTheStore = EmotiScopeInTheStore(saveManager),

            // An arc note made ready a night early is owed tonight (StoryArcs).
            ArcNoteDue = StoryArcsModule.NoteDueAhead(tonight),
        });
        // An index out of range gives no paper, and the held note stands in for it.
        GameObject? dealt = deal.Index >= 0 && deal.Index < drawable.Length ? drawable[deal.Index] : null;
        // A paper that is not there, or of no kind, leaves the manager's note up.
        if (dealt == null || pool[deal.Index] == BoardPaperKind.None)
        {
            dealt = held;
        }

        // The round's paper is named only in the log, "?" when it is out of range or gone.
        var round = deal.Dealt >= 0 && deal.Dealt < drawable.Length && drawable[deal.Dealt] != null
            ? drawable[deal.Dealt].name
            : "?";
        _dealtPaper = dealt;
        _dealtWhy = "night " + tonight + ": the game's papers ran dry " + deal.DryNight +
            " nights ago, the board gets " + (dealt == null ? "nothing" : dealt.name) + " (" +
            deal.Reason + (deal.Index == deal.Dealt ? string.Empty : ", the round said " + round) + ")";
        // The manager's note orders nobody, so only a dealt paper of the game's can send a
        // visitor.
        if (dealt != null && dealt != held)
        {
            // A paper the save never marked as spawned counts as never drawn.
            _dealtWhy += SendPerson(day, saveManager, deal, !spawnedBefore.Contains(deal.Index), dealt);
        }
    }

    // A paper that orders a visitor - a customer or a car - has them put into tonight's order when the
    // visitor rules allow it; the words of that go to the log.
    private string SendPerson(CurrentDayManager day, SaveManager save, BoardDeal deal, bool neverDrawn, GameObject paper)
    {
        var manager = paper.GetComponent<DayObjectManager>();
        var order = day.listOfOccurrences;
        // A paper without its manager, or a day without an order list, sends no one.
        if (manager == null || order == null)
        {
            return string.Empty;
        }

        PaperVisitor? visitor = null;
        if (manager.spawnsNpc && manager.npcToSpawn != null)
        {
            var speaker = NpcCatalogue.Speaker(manager.npcToSpawn);
            visitor = PaperVisitor.Of(speaker == null ? null : speaker.dialogueId, manager.npcToSpawn.name);
        }
        else if (manager.spawnsCar && manager.carToSpawn != null)
        {
            visitor = PaperVisitor.OfCar(manager.carToSpawn.name);
        }

        var (send, why) = BoardVisitors.Decide(deal, neverDrawn, visitor, History(save, day.curDay));
        if (send == BoardVisit.None)
        {
            return visitor != null ? ", " + visitor + " stays away: " + why : string.Empty;
        }

        // Random.Range over ints leaves out maxIndexToSpawn; BoardVisitors.Slot then picks the
        // place in the order.
        var slot = BoardVisitors.Slot(Strings(order), UnityEngine.Random.Range(manager.minIndexToSpawn, manager.maxIndexToSpawn));
        // visitor is not null here, since BoardVisitors.Decide gave a visit to send.
        if (visitor!.Car)
        {
            order.Insert(slot, "DAY OBJ CAR");
            // The order names a car or an NPC slot, and the day field says which one fills it.
            day.todaysDayObjCar = manager.carToSpawn;
        }
        else
        {
            order.Insert(slot, "DAY OBJ NPC");
            day.todaysDayObjNpc = manager.npcToSpawn;
        }

        return ", " + visitor + " comes in at " + slot + " (" + why + ")";
    }

    // What already happened to each person: the save's dead, the consequence ledger, and a face another
    // customer wears tonight (ExtraCustomerModule).
    private static VisitorHistory History(SaveManager save, int night)
    {
        // Without a ledger, BookKept is false and only the save's dead list can show a death.
        var book = ConsequencesModule.Live?.Book();
        return new VisitorHistory
        {
            BookKept = book != null,
            HumanDead = person => HumanDied(save, book, person),
            CopyShot = person => Became(book, Consequence.CopyKilled, person),
            CopyThrough = person => Became(book, Consequence.CopyThrough, person),
            FaceHeld = person => ExtraCustomerModule.FaceWornByAnother(person, night),
        };
    }

    private static bool Became(ConsequenceLedger? book, Consequence kind, string person)
    {
        if (book == null)
        {
            return false;
        }

        // Any night in the ledger counts; the first match ends the search.
        foreach (var night in book.Nights)
        {
            foreach (var entry in book.On(night))
            {
                if (entry.Kind == kind && string.Equals(entry.Person, person, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool HumanDied(SaveManager save, ConsequenceLedger? book, string person)
    {
        var killed = save.npcsKilled;
        for (var i = 0; killed != null && i < killed.Count; i++)
        {
            // The save's list is checked first, the ledger only when the name is not in it.
            if (string.Equals(killed[i], person, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return Became(book, Consequence.HumanKilled, person);
    }

    private static List<string> Strings(Il2CppSystem.Collections.Generic.List<string> list)
    {
        // Copied into a managed list so the logic works on plain strings.
        var result = new List<string>(list.Count);
        for (var i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
        }

        return result;
    }

    private void Spawn(GameObject paper, string why)
    {
        var manager = FusionNetworkManager.Instance;
        var networkObject = paper == null ? null : paper.GetComponent<Fusion.NetworkObject>();
        // Without a network manager or NetworkObject nothing is spawned, and the warning carries
        // the reason.
        if (manager == null || networkObject == null)
        {
            Log.Warning(why + ", but it cannot be spawned, so the board has nothing of the game's tonight");
            return;
        }

        manager.SpawnItem(networkObject, Vector3.zero, Quaternion.identity, null);
        Log.Info(why);
    }

    // A night whose papers the game set itself: its choice is left standing.
    private static bool PresetTonight(CurrentDayManager day)
    {
        // A game mode of 1 or more has no presets, so its nights are never preset.
        if (SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1)
        {
            return false;
        }

        var preset = day.presetDayObjs;
        // curDay is checked against the preset array before it is used as an index.
        return preset != null && day.curDay >= 0 && day.curDay < preset.Length && preset[day.curDay] != null;
    }

    // The indexes the save marks as already spawned.
    private static List<int> SpawnedBefore(SaveManager save)
    {
        var indexes = save.dayObjsSpawnedBefore;
        var result = new List<int>();
        for (var i = 0; indexes != null && i < indexes.Count; i++)
        {
            result.Add(indexes[i]);
        }

        return result;
    }

    // Whether an EmotiScope is already in the store - in the world or in the saved inventories - so
    // tonight's paper is not another one.
    private bool EmotiScopeInTheStore(SaveManager save)
    {
        var tagged = GameObject.FindGameObjectsWithTag("Emotiscope");
        // One list of item ids per saved inventory; a null inventory gives an empty list.
        var inventories = new List<System.Collections.Generic.IEnumerable<int>>();
        var stores = save.inventoryIds;
        for (var store = 0; stores != null && store < stores.Count; store++)
        {
            var inventory = stores[store];
            var items = new List<int>();
            for (var item = 0; inventory != null && item < inventory.Count; item++)
            {
                items.Add(inventory[item]);
            }

            inventories.Add(items);
        }

        var result = BoardPapers.EmotiScopeInTheStore(
            tagged == null ? 0 : tagged.Length, inventories, BoardPapers.GoneBetweenShifts);
        // Logged once per save slot, however many nights find one.
        if (result && _told.Add("emotiscope " + SaveManager.CurrentSaveSlot))
        {
            Log.Info("an EmotiScope is already in the store, so tonight's paper is not another one");
        }

        return result;
    }

    // The manager's note is held aside before the day is set up and dealt with after.
    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class SetUpDayPatch
    {
        /// <summary>
        /// First, so the note is held before other prefixes see the day.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CurrentDayManager __instance)
        {
            _live?.Before(__instance);
        }

        /// <summary>
        /// First among postfixes, so the note is dealt with before the other set-ups run after it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(CurrentDayManager __instance) => _live?.PutBack(__instance);
    }

    // The night's papers are dealt last, after the StoreLife and StoryArcs set-ups have run.
    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightPlannedPatch
    {
        /// <summary>
        /// Last, so the paper is dealt after the StoreLife and StoryArcs set-ups have run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("Calsatro.Overtime.StoreLife", "Calsatro.Overtime.StoryArcs")]
        private static void Postfix(CurrentDayManager __instance) => _live?.Deal(__instance);
    }
}
