using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Night;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.Events;

namespace Overtime.Features.Events;

/// <summary>
/// Places extra event tokens into a night's list of occurrences: a beat from an earlier night
/// that the night plan brings back, and the plan's blackout, once or twice. When one of those
/// tokens falls due, the module plays the matching atlas event in place of the game's own.
/// </summary>
internal sealed class EventRollerModule : ModuleBase
{
    private const string CompleteOccurrence = "CompleteOccurrence";
    private const string EventToken = "EVENT";
    private const string DoEvent = "ActuallyDoEvent";
    private const float CompleteDelay = 0.5f;
    private const float StoryEventDelay = 2f;
    private static EventRollerModule? _live;

    public EventRollerModule(OvertimeConfig config) : base("Events")
    {
        _config = config;
    }

    private readonly OvertimeConfig _config;
    private nint _editedList = IntPtr.Zero;
    private int _editedNight = -1;
    private IReadOnlyDictionary<int, int> _ours = new Dictionary<int, int>();
    private int _repriseOrdinal;
    private int _blackoutAgainOrdinal;
    private readonly HashSet<int> _fired = [];

    public override bool Enabled => _config.GetBool("00 Overtime", "New Content")
        && _config.GetBool("60 Content", "Random Event Roller");

    protected override IEnumerable<Type> PatchTypes => [typeof(NightBuiltPatch), typeof(EventDuePatch), typeof(EndlessEventPatch)];
    protected override void Apply()
    {
        _live = this;
    }
    protected override void Revert()
    {
        _live = null;
        _editedList = IntPtr.Zero;
        _editedNight = -1;
        _ours = new Dictionary<int, int>();
        _fired.Clear();
    }

    private void OnNightBuilt(CurrentDayManager day)
    {
        // Only the host edits the list; endless mode is edited only while chaos is on, and a day
        // still waiting on its network spawn is left until it is built.
        if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn
            || (day.endlessMode && !ChaosState.On))
        {
            return;
        }
        var list = day.listOfOccurrences;
        // The same list object on the same night was already edited; without this, a second
        // SetUpDay call would insert the tokens twice.
        if (list is null || ((Il2CppSystem.Object)list).Pointer == _editedList && day.curDay == _editedNight)
        {
            return;
        }
        var plan = NightPlanModule.PlanFor(day);
        if (plan is null)
        {
            return;
        }
        NightPlanModule.RecordBuiltNight(day.curDay, plan);
        // The list pointer and night are recorded before any insert, so a failed placement still
        // counts as this night's edit.
        _editedList = ((Il2CppSystem.Object)list).Pointer;
        _editedNight = day.curDay;
        _repriseOrdinal = 0;
        _blackoutAgainOrdinal = 0;
        _ours = new Dictionary<int, int>();
        _fired.Clear();
        var tokens = new TokenList(list);
        var placements = new EventPlacements();
        // Nothing is placed at or before the occurrence already under way.
        var earliest = Math.Max(1, day.curOccurrence + 1);
        var repriseToken = -1;
        if (plan.RepriseSlot >= 0)
        {
            Diagnostics.Doing("event token for night " + plan.RepriseSlot + "'s beat");
            if (placements.InsertLike(tokens, plan.RepriseEarly, plan.ReprisePlace, earliest, plan.RepriseSlot) < 0)
            {
                Log.Info("night " + day.curDay + " had no room for night " + plan.RepriseSlot + "'s beat");
            }
            else
            {
                // 0 is the placement index of the reprise, the first thing inserted;
                // PlaceBlackout's inserts come after it.
                repriseToken = 0;
            }
        }
        var blackoutToken = PlaceBlackout(day, plan.SetPiece, tokens, placements, earliest);
        // Ordinals are read only after every insert, so each one reflects the final list.
        var view = tokens.Snapshot();
        _ours = placements.Ordinals(view);
        _repriseOrdinal = placements.OrdinalOf(view, repriseToken);
        _blackoutAgainOrdinal = placements.OrdinalOf(view, blackoutToken);
        if (_repriseOrdinal > 0)
        {
            Log.Info("night " + day.curDay + " carries night " + plan.RepriseSlot + "'s beat as event " + _repriseOrdinal + " of " + list.Count + " tokens");
        }
    }

    /// <summary>
    /// Places the blackout's token at its planned occurrence, never before the earliest one
    /// allowed, and, when the plan has one, a second blackout at least two tokens after it.
    /// Returns the second blackout's placement index, or -1 when there is none.
    /// </summary>
    private int PlaceBlackout(CurrentDayManager day, Overtime.Logic.SetPiecePlan? piece, IList<string> view, EventPlacements placements, int earliest)
    {
        if (piece is null || piece.Kind != Overtime.Logic.SetPieceKind.Blackout || piece.LightsAt < 0)
        {
            return -1;
        }
        Diagnostics.Doing("event token for the blackout");
        // The 2 passed here and to the second insert is the atlas slot the blackout token plays,
        // as _ours maps ordinals to slots.
        var at = placements.InsertAt(view, Math.Max(piece.LightsAt, earliest), 2);
        if (at < 0)
        {
            Log.Info("night " + day.curDay + " had no room for the blackout");
            return -1;
        }
        Log.Info("night " + day.curDay + ": the lights go at token " + at + " of " + view.Count);
        if (piece.RefailPlace < 0)
        {
            return -1;
        }
        // The second blackout may go no earlier than two tokens after the first, which keeps the
        // two from running back to back.
        var again = placements.InsertLike(view, false, piece.RefailPlace, at + 2, 2);
        if (again < 0)
        {
            return -1;
        }
        Log.Info("night " + day.curDay + ": and again at token " + again + " of " + view.Count);
        // The second insert is always the last placement, so its index is Count - 1.
        return placements.Count - 1;
    }

    /// <summary>
    /// Whether the token at this index on tonight's list is one this module placed.
    /// </summary>
    internal static bool Placed(CurrentDayManager day, int tokenIndex)
    {
        var live = _live;
        var list = day?.listOfOccurrences;
        // A list from another night would make ordinals point at the wrong tokens, so nothing
        // counts as placed.
        if (live is null || list is null || day!.curDay != live._editedNight)
        {
            return false;
        }
        return live._ours.ContainsKey(EventTokens.OrdinalAt(new TokenList(list).Snapshot(), tokenIndex));
    }

    /// <summary>
    /// Plays one of our tokens when it falls due, in place of the game's own event, once a
    /// night. Returns whether the game's body should run.
    /// </summary>
    private bool FireEvent(CurrentDayManager day)
    {
        if (day == null || _ours.Count == 0 || day.curDay != _editedNight)
        {
            return true;
        }
        var list = day.listOfOccurrences;
        // curOccurrence was incremented: the token that is running is one back.
        var ordinal = list is null ? 0 : EventTokens.OrdinalAt(new TokenList(list).Snapshot(), day.curOccurrence - 1);
        // _fired.Add fails on a second call for the same ordinal, so each placed token plays at
        // most once a night; a repeat goes back to the game.
        if (!_ours.TryGetValue(ordinal, out var atlasSlot) || !_fired.Add(ordinal))
        {
            return true;
        }
        var atlas = day.eventMan?.eventAtlas;
        // A slot past the end of the atlas is treated the same as an empty slot.
        var unityEvent = atlas is not null && atlasSlot < atlas.Length ? atlas[atlasSlot] : null;
        if (unityEvent is null)
        {
            Log.Warning("night " + day.curDay + " has no atlas slot " + atlasSlot + " to bring back, so the beat moved on");
            // The game's own event is skipped, so the occurrence is completed here or the night
            // would stall on this token.
            day.Invoke(CompleteOccurrence, CompleteDelay);
            return false;
        }
        // Any placed token other than the reprise is a blackout, first or second.
        if (ordinal != _repriseOrdinal)
        {
            return FireSetPiece(day, unityEvent, ordinal);
        }
        if (EventCatalogue.RingsPhone(atlasSlot) && !PhoneFree())
        {
            // One call a night.
            Log.Info("the phone was already used tonight, so night " + atlasSlot + "'s beat stayed away");
            day.Invoke(CompleteOccurrence, CompleteDelay);
            return false;
        }
        // Recorded where the token falls due, not where it was built.
        NightPlanModule.RecordReprise(atlasSlot, day.curDay);
        Diagnostics.Doing("event beat from night " + atlasSlot);
        unityEvent.Invoke();
        NightPlanModule.Note(WhatCameBack(atlasSlot));
        Log.Info("night " + day.curDay + ": night " + atlasSlot + "'s beat again");
        return false;
    }

    /// <summary>
    /// Plays a placed blackout. The second one stays off while a hunt is on or while pack
    /// members are held.
    /// </summary>
    private bool FireSetPiece(CurrentDayManager day, UnityEvent unityEvent, int ordinal)
    {
        if (ordinal == _blackoutAgainOrdinal)
        {
            var hunt = GameRefs.Hunt;
            if (Overtime.Net.ChannelModule.Live?.WhyPackPeopleAreHeld() != null || hunt != null && hunt.huntInProgress)
            {
                Log.Info("night " + day.curDay + ": the lights stayed on the second time, " + (hunt != null && hunt.huntInProgress ? "a hunt is on" : "somebody in the session could not come back from it"));
                day.Invoke(CompleteOccurrence, CompleteDelay);
                return false;
            }
        }
        Diagnostics.Doing("the blackout, event " + ordinal);
        unityEvent.Invoke();
        NightPlanModule.Note(ordinal == _blackoutAgainOrdinal ? "the lights went again" : "the lights went");
        Log.Info("night " + day.curDay + ": the lights went"
            + (ordinal == _blackoutAgainOrdinal ? " again" : string.Empty));
        return false;
    }

    /// <summary>
    /// In endless chaos mode, when the occurrence just played is one of our event tokens, the
    /// pending completion is cancelled and the event is played two seconds on, the way story does.
    /// </summary>
    private void AfterOccurrence(CurrentDayManager day)
    {
        if (day == null || !day.endlessMode || !ChaosState.On || !GameRefs.IsHost
            || _ours.Count == 0 || day.curDay != _editedNight)
        {
            return;
        }
        var list = day.listOfOccurrences;
        var at = day.curOccurrence - 1;
        // Only an EVENT token is looked at; at is one back because PlayNextOccurence has already
        // advanced curOccurrence.
        if (list is null || at < 0 || at >= list.Count || !string.Equals(list[at], EventToken, StringComparison.Ordinal))
        {
            return;
        }
        var ordinal = EventTokens.OrdinalAt(new TokenList(list).Snapshot(), at);
        // A token already played is left to its own completion.
        if (!_ours.ContainsKey(ordinal) || _fired.Contains(ordinal))
        {
            return;
        }
        // The completion endless mode queued is cancelled first, so it does not move the night on
        // before the event plays.
        day.CancelInvoke(CompleteOccurrence);
        day.Invoke(DoEvent, StoryEventDelay);
        Log.Info("night " + day.curDay + ": chaos plays event " + ordinal + " the way story does");
    }

    /// <summary>
    /// Story's phone will not re-ring once telephoneDone is set, and a call already in progress
    /// has no free line to answer.
    /// </summary>
    private static bool PhoneFree()
    {
        var phone = Telephone.Instance;
        var manager = EventManager.Instance;
        if (phone == null || phone.telephoneDone)
        {
            return false;
        }
        // The phone counts as free only when no ringing sound is active and nobody is on the line.
        return (manager == null || manager.phoneRingingSfx == null || !manager.phoneRingingSfx.activeSelf)
            && string.IsNullOrEmpty(phone.whosCalling);
    }

    /// <summary>
    /// Slot numbers are atlas slots; any other slot falls back to naming the night.
    /// </summary>
    private static string WhatCameBack(int atlasSlot) => atlasSlot switch
    {
        EventCatalogue.FlickeringLightsSlot => "the generator went again",
        EventCatalogue.PlayerDoppelgangerSlot => "one of you walked the aisles twice",
        EventCatalogue.RatInfestationSlot => "the rats came back",
        EventCatalogue.RoachInfestationSlot => "the roaches came back",
        _ => "night " + atlasSlot + "'s beat came back",
    };

    /// <summary>
    /// An IList view over the game's <c>List&lt;string&gt;</c>, so the placement logic can be
    /// tested against plain lists and runs the same over either.
    /// </summary>
    private sealed class TokenList : IList<string>
    {
        private readonly Il2CppSystem.Collections.Generic.List<string> _list;

        public TokenList(Il2CppSystem.Collections.Generic.List<string> list) => _list = list;

        public IReadOnlyList<string> Snapshot()
        {
            // A copy, so ordinals are worked out over a fixed list while the game's list can still
            // change.
            var copy = new List<string>(_list.Count);
            for (var i = 0; i < _list.Count; i++)
            {
                copy.Add(_list[i]);
            }
            return copy;
        }

        public int Count => _list.Count;
        public bool IsReadOnly => false;

        public string this[int index]
        {
            get => _list[index];
            set => _list[index] = value;
        }

        public void RemoveAt(int index) => _list.RemoveAt(index);
        public void Insert(int index, string item) => _list.Insert(index, item);
        public void Add(string item) => _list.Add(item);
        public void Clear() => _list.Clear();
        public bool Contains(string item) => _list.Contains(item);
        public int IndexOf(string item) => _list.IndexOf(item);
        public bool Remove(string item) => _list.Remove(item);

        public void CopyTo(string[] array, int arrayIndex)
        {
            for (var i = 0; i < Count; i++)
            {
                array[arrayIndex + i] = _list[i];
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return _list[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightBuiltPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.OnNightBuilt(__instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.ActuallyDoEvent))]
    internal static class EventDuePatch
    {
        private static bool Prefix(CurrentDayManager __instance) => _live is null || _live.FireEvent(__instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.PlayNextOccurence))]
    internal static class EndlessEventPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.AfterOccurrence(__instance);
    }
}
