/*
 * Adds extra phone calls on top of the game's telephone; the host decides and guests follow over
 * the channel. NightBuiltPatch plans a call once per night, layering consequence, endgame,
 * story-arc and named calls over the base pick. OccurrencePatch then tries to ring after each
 * occurrence until the timing allows it, and RingSetPiece lets other modules ring a set piece
 * directly. Ring saves the telephone's state and puts the call on it, the answer patches take over
 * the pickup, Tick speaks the lines, and End restores the phone and broadcasts PhoneEnd; guests
 * ring from PhoneRing payloads and restore on PhoneEnd.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Consequences;
using Overtime.Features.Content;
using Overtime.Features.Content.Customers;
using Overtime.Features.Endgame;
using Overtime.Features.Events;
using Overtime.Features.Night;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Features.Unpredict;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.CutContent
{
    internal sealed class PhoneCallModule : ModuleBase
    {
        private const string ObjectivesCategory = "Objectives";
        private const string AnswerObjective = "Answer the Phone";
        private const double LineSlackSeconds = 30.0;
        /// <summary>
        /// Line n is read from the key ChatDialogue followed by n, so the third line uses
        /// ChatDialogue3.
        /// </summary>
        private const string ChatKeyPrefix = "ChatDialogue";
        private const string EventToken = "EVENT";

        private static PhoneCallModule _live;
        private readonly OvertimeConfig _config;
        private readonly PackGate _pack;
        private ChannelModule _channel;
        /// <summary>
        /// Holds the one delegate handed to both AddSlow and RemoveSlow; null means Tick is not
        /// registered.
        /// </summary>
        private Action _tick;

        /// <summary>
        /// Tonight's planned call; null when there is none or it has been dropped for the night.
        /// </summary>
        private PhoneScript _tonight;
        /// <summary>
        /// The call ManagerOwed replaced, which NameSomebody falls back to when nobody can be
        /// named.
        /// </summary>
        private PhoneScript _namedInPlaceOf;
        /// <summary>
        /// Set when the planned call rings, so it rings at most once per night.
        /// </summary>
        private bool _rungTonight;

        /// <summary>
        /// The call on the line right now; while it is non-null, no other call may ring.
        /// </summary>
        private PhoneScript _call;
        private bool _setPieceCall;
        /// <summary>
        /// The telephone's whosCalling and telephoneDone from before Ring, put back by Restore only
        /// if the phone still shows our call.
        /// </summary>
        private string _savedWhosCalling;
        private bool _savedDone;
        private bool _answered;
        private float _ringAt;
        /// <summary>
        /// The bytes broadcast with the ring, kept so that a guest joining mid-ring gets the same
        /// ring; null when no call is on.
        /// </summary>
        private byte[] _ringPayload;
        private float _answeredAt;
        private int _saidLines;
        private int _lines;
        /// <summary>
        /// Occurrences that must pass after tonight's own event before ringing; an endgame call
        /// sets it to its departsIn.
        /// </summary>
        private int _ringAfter;

        private readonly HashSet<string> _loggedProblems = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// -1 never matches a day, so the next SetUpDay always plans.
        /// </summary>
        private int _plannedNight = -1;

        public PhoneCallModule(OvertimeConfig config) : base("PhoneCalls")
        {
            _config = config;
            _pack = new PackGate(Log, new[] { "Dialogue" }).OnEveryMachine();
        }

        public override bool Enabled
        {
            get { return _config.GetBool("00 Overtime", "New Content") && _config.GetBool("65 Cut Content", "Extra Phone Lines"); }
        }

        protected override IEnumerable<Type> PatchTypes
        {
            get
            {
                return new[] { typeof(NightBuiltPatch), typeof(OccurrencePatch), typeof(AnswerPatch), typeof(AnsweredPatch), typeof(DayEndPatch) };
            }
        }

        protected override void Apply()
        {
            // Apply throws unless the channel module is already live, so it has to be applied
            // first.
            _channel = ChannelModule.Live;
            if (_channel == null)
            {
                throw new InvalidOperationException("the channel is not loaded");
            }
            _channel.Handle(WireMessageId.PhoneRing, OnRingMessage);
            _channel.Handle(WireMessageId.PhoneEnd, OnEndMessage);
            // A line still ringing when the session drops has nothing to restore it and no way to end.
            _channel.SessionClosed += OnSessionClosed;
            _channel.GuestGreeted += OnGuestGreeted;
            _tick = Tick;
            OvertimeDriver.AddSlow(_tick);
            // Set last, so the patches reach the module only after every handler is in place.
            _live = this;
        }

        protected override void Revert()
        {
            if (_channel != null)
            {
                _channel.Forget(WireMessageId.PhoneRing);
                _channel.Forget(WireMessageId.PhoneEnd);
                _channel.SessionClosed -= OnSessionClosed;
                _channel.GuestGreeted -= OnGuestGreeted;
            }
            if (_tick != null)
            {
                OvertimeDriver.RemoveSlow(_tick);
                _tick = null;
            }
            // Restore runs while _channel and the saved phone state are still held, before the
            // night's plan is cleared.
            Restore();
            _tonight = null;
            _namedInPlaceOf = null;
            _plannedNight = -1;
            _live = null;
        }

        private void OnSessionClosed()
        {
            Restore();
        }

        private void OnGuestGreeted(PlayerRef player)
        {
            // Only the host resends, and only for a live call with a payload that RingForJoiner
            // allows, given whether it was answered and how many seconds it has rung.
            if (!GameRefs.IsHost || _call == null || _ringPayload == null || !PhoneScripts.RingForJoiner(true, _answered, Time.time - _ringAt))
            {
                return;
            }
            _channel.SendToPlayer(player, WireMessageId.PhoneRing, _ringPayload);
            Log.Info("a guest came in while " + _call.Id + " rang, so it rings for them too");
        }

        internal static bool RingSetPiece(string id)
        {
            // Returns false when the module is off; otherwise it reports whether RingNow actually
            // rang.
            return _live != null && _live.RingNow(id);
        }

        internal static bool SetPieceCallLive
        {
            get { return _live != null && _live._call != null && _live._setPieceCall; }
        }

        // A set-piece call, or an ordinary call nobody has answered yet, is put down; an answered ordinary call
        // is left alone.
        internal static void HangUpSetPiece()
        {
            // _live is non-null whenever either side of the condition holds, so the calls below
            // cannot hit a null module.
            if (SetPieceCallLive || (_live != null && _live._call != null && !_live._answered))
            {
                _live.Log.Info("the night's own call is due, so " + _live._call.Id + " was put down");
                _live.End();
            }
        }

        // True only when the script was in the dialogue table and actually rang.
        private bool RingNow(string id)
        {
            if (!GameRefs.IsHost || _call != null || !_pack.Open || RoadsideModule.HoldsThePhone)
            {
                return false;
            }
            Telephone phone = Telephone.Instance;
            HuntManager hunt = GameRefs.Hunt;
            // The phone counts as taken while a game caller is on it unfinished, while a hunt
            // runs, or while the ringing sound is already on.
            if (phone == null || (hunt != null && hunt.huntInProgress) || (!string.IsNullOrEmpty(phone.whosCalling) && !phone.telephoneDone) || Ringing())
            {
                return false;
            }
            PhoneScript script = PhoneScripts.Find(id);
            // A script needs both a PhoneScripts entry and dialogue text; a missing one is logged
            // once through LogOnce.
            if (script == null || !GameText.HasDialogue(id))
            {
                LogOnce(id + " is not in the dialogue table, so the set piece goes unannounced by phone");
                return false;
            }
            Diagnostics.Doing("phone ring " + id);
            Ring(script);
            _setPieceCall = true;
            // A set piece's payload is the bare id, with no name appended.
            _ringPayload = Encoding.UTF8.GetBytes(id);
            _channel.Broadcast(WireMessageId.PhoneRing, _ringPayload);
            NightPlanModule.Note("the phone rang (" + id + ")");
            Log.Info("the phone is ringing for tonight's set piece: " + id + ", " + _lines + " lines");
            return true;
        }

        private void PlanTheNight(CurrentDayManager day)
        {
            // Only the host plans, and only once per curDay; a repeat SetUpDay for the same day is
            // ignored.
            if (day == null || !GameRefs.IsHost || day.curDay == _plannedNight)
            {
                return;
            }
            // Recorded before the pack check, so a closed pack leaves the night without a call
            // rather than retrying it.
            _plannedNight = day.curDay;
            _rungTonight = false;
            _tonight = null;
            _namedInPlaceOf = null;
            if (!_pack.Open)
            {
                return;
            }

            int night = day.curDay;
            NightPlan plan = NightPlanModule.PlanFor(day);
            // An unseeded default, replaced by a seeded draw when a plan exists for this night.
            double owedUrgency = UnityEngine.Random.value;

            SaveManager save = SaveManager.Instance;
            ulong? saveSeed = save == null
                ? (ulong?)null
                : StorySeed.ForSave(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot);
            // With a plan for this night, both the pick and the named-call draw come from streams
            // derived from the save seed, slot and night rather than from Unity's random; a draw
            // of 437 gives an urgency of 0.437.
            if (plan != null && plan.Night == night)
            {
                ulong stream = StorySeed.For(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, night);
                SeededRandom random = new SeededRandom(StorySeed.Stream(stream, "call pick"));
                // Scripts already spent this night or held by a story arc are filtered out of the
                // pick.
                _tonight = PhoneScripts.ForPlan(night, day.endlessMode, a => IsSpent(a, night) || StoryArcsModule.Holds(a, night),
                    Happened(night), plan.Call, plan.CallScript, random.AsDraw(), saveSeed);
                _ringAfter = plan.CallDelay;
                owedUrgency = new SeededRandom(StorySeed.Stream(stream, "named call")).Next(1000) / 1000.0;
            }
            else
            {
                _tonight = PhoneScripts.ForNight(night, day.endlessMode, a => IsSpent(a, night) || StoryArcsModule.Holds(a, night),
                    Happened(night), UnityEngine.Random.value, n => UnityEngine.Random.Range(0, n), saveSeed);
                // Without a plan, the call may ring as soon as the event has played.
                _ringAfter = 0;
            }

            // A consequence takes the night unless an urgent call or the double shift already holds it.
            PhoneScript consequence = ConsequencesModule.CallFor(night);
            if (consequence != null && (_tonight == null || (!_tonight.Urgent && _tonight.Id != "ManagerDoubleShift")))
            {
                _tonight = consequence;
            }
            int departsIn;
            bool early;
            PhoneScript endgame = EndgameModule.CallFor(day, out departsIn, out early);
            // The endgame is told whether the current pick is the consequence and whether its call
            // is early; if it takes the night, its departsIn becomes the ring delay.
            if (endgame != null && PhoneScripts.EndgameTakesTheNight(_tonight, consequence != null && ReferenceEquals(_tonight, consequence), early))
            {
                _tonight = endgame;
                _ringAfter = departsIn;
            }
            // A story arc's call yields to an urgent call, the double shift and an early endgame call.
            PhoneScript arc = StoryArcsModule.CallFor(night);
            if (arc != null && (_tonight == null || (!_tonight.Urgent && _tonight.Id != "ManagerDoubleShift"
                && !(endgame != null && ReferenceEquals(_tonight, endgame) && early))))
            {
                _tonight = arc;
            }
            // The check is passed whether tonight's call came from a consequence, the endgame or
            // an arc, whether ManagerOwed is spent, and the urgency drawn above.
            if (NamedCall.TakesTheNight(night, day.endlessMode, _tonight, _tonight != null && (ReferenceEquals(_tonight, consequence) || ReferenceEquals(_tonight, endgame) || ReferenceEquals(_tonight, arc)), IsSpent("ManagerOwed", night), owedUrgency))
            {
                _namedInPlaceOf = _tonight;
                _tonight = PhoneScripts.Owed;

                // Named later, against the queue at ring time.
            }
            if (_tonight != null)
            {
                Log.Info("night " + night + " has a call from " + _tonight.Id + " in it, " + _ringAfter + " beats after the event at the earliest");
            }
        }

        private void ConsiderRinging(CurrentDayManager day)
        {
            // Guests never ring on their own; they ring only from the host's PhoneRing message.
            if (_tonight == null || _rungTonight || day == null || !GameRefs.IsHost || _call != null)
            {
                return;
            }
            Telephone phone = Telephone.Instance;
            // The vanilla type is List<string>; Count is all this needs, so no IL2CPP cast.
            Il2CppSystem.Collections.Generic.List<string> occurrences = day.listOfOccurrences;
            if (phone == null || occurrences == null)
            {
                return;
            }
            if (!_pack.Open)
            {
                return;
            }
            if (EndgameModule.HoldsThePhone || RoadsideModule.HoldsThePhone)
            {
                return;
            }
            HuntManager hunt = GameRefs.Hunt;
            bool engaged = !string.IsNullOrEmpty(phone.whosCalling) && !phone.telephoneDone;
            bool busy = hunt != null && hunt.huntInProgress;
            // Occurrences still to play: with 8 in the list and curOccurrence at 5, left is 3.
            int left = occurrences.Count - day.curOccurrence;
            bool rings = EndgameModule.RingsEarly(day, _tonight);
            int own = rings ? -1 : OwnEvent(day);
            // An early endgame call waits until curOccurrence passes _ringAfter; any other call
            // waits for its own event and then _ringAfter beats. With two or fewer occurrences
            // left, the wait is dropped. For example, with the event at index 2, curOccurrence 5
            // and _ringAfter 2, BeatsSinceEvent gives 5 - 3 = 2, so the call may ring.
            if (!PhoneScripts.MayRing(rings
                    ? day.curOccurrence > _ringAfter || !(left > 2)
                    : EventPlayed(own, day.curOccurrence) && (BeatsSinceEvent(own, day.curOccurrence) >= _ringAfter || !(left > 2)),
                    engaged || Ringing(), busy, left))
            {
                return;
            }
            string named = null;
            if (ReferenceEquals(_tonight, PhoneScripts.Owed))
            {
                // When nobody can be named, NameSomebody puts the replaced call back in _tonight,
                // and a later occurrence may ring that instead.
                named = NameSomebody(day);
                if (named == null)
                {
                    return;
                }
            }
            if (!GameText.HasDialogue(_tonight.Id))
            {
                LogOnce(_tonight.Id + " is not in the dialogue table, so the phone stays quiet");
                // Missing dialogue drops the call for the whole night, not just this occurrence.
                _tonight = null;
                return;
            }
            _rungTonight = true;
            // Writes tonight's night number to PlayerPrefs, which IsSpent reads back.
            MarkSpent(_tonight, day.curDay);

            Diagnostics.Doing("phone ring " + _tonight.Id);
            Ring(_tonight);

            // ManagerOwed carries its recipient on the wire, so a guest hears the name the host picked.
            _ringPayload = Encoding.UTF8.GetBytes(named ?? _tonight.Id);
            _channel.Broadcast(WireMessageId.PhoneRing, _ringPayload);
            // The consequence, story arc and endgame modules each hear the id so they can track
            // their own calls.
            ConsequencesModule.Rang(_tonight.Id);
            StoryArcsModule.Rang(_tonight.Id);
            EndgameModule.Rang(_tonight.Id);
            NightPlanModule.Note("the phone rang (" + _tonight.Id + ")");
            Log.Info("the phone is ringing: " + _tonight.Id + ", " + _lines + " lines");
        }

        // Picks somebody from tonight's queue for ManagerOwed, or falls back to the call it took the place of.
        private string NameSomebody(CurrentDayManager day)
        {
            // The stream name includes npcIndex, so each point in the queue gets its own draw.
            SeededRandom random = new SeededRandom(StorySeed.Stream(StorySeed.For(StoryVarietyModule.SaveSeed(SaveManager.Instance), SaveManager.CurrentSaveSlot, day.curDay),
                "named call " + day.npcIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            QueuedPerson? pick = NamedCall.Pick(Queue(day), day.npcIndex, random.AsDraw());
            // A name that NamedCallText cannot fill counts the same as no pick.
            if (pick == null || !NamedCallText.Fill(pick.Value.Name))
            {
                Log.Info("nobody left in tonight's queue to name for ManagerOwed, so "
                    + (_namedInPlaceOf == null ? "the phone stays quiet" : _namedInPlaceOf.Id + " rings instead"));
                _tonight = _namedInPlaceOf;
                _namedInPlaceOf = null;
                return null;
            }
            Log.Info("ManagerOwed names " + pick.Value.Name + ", customer " + pick.Value.Slot + " of tonight's "
                + day.todaysNpcs.Count + " (" + day.npcIndex + " in so far)");
            // A guest's NamedCall.TryReadRing reads this payload back into the id and the name.
            return NamedCall.RingPayload(pick.Value.Name);
        }

        private static List<QueuedPerson> Queue(CurrentDayManager day)
        {
            List<QueuedPerson> queue = new List<QueuedPerson>();
            Il2CppSystem.Collections.Generic.List<Npc> npcs = day.todaysNpcs;
            if (npcs == null)
            {
                return queue;
            }
            // i is the slot index; null entries are skipped, but the later slots keep their own
            // indexes.
            for (int i = 0; i < npcs.Count; i++)
            {
                Npc npc = npcs[i];
                if (npc == null)
                {
                    continue;
                }
                // The slot's own spec wins over the spawned Npc's data.
                Overtime.Logic.CustomerSpec promised = ExtraCustomerModule.SlotSpec(i);
                if (promised != null)
                {
                    // A slot spec is always queued with false as its last argument, whatever the
                    // spawned Npc is.
                    queue.Add(new QueuedPerson(i, promised.DatabaseName, promised.IsCopy, false));
                    continue;
                }
                StoreBrowseBehaviour pathfind = NpcCatalogue.Speaker(npc.prefab)?.pathfindScript;
                if (pathfind == null)
                {
                    continue;
                }
                bool stamped = StoryVarietyModule.StampFor(npc) != null;
                // A copy is a doppelganger or a stamped Npc; the last argument is true for thieves
                // and anyone who does not count as a customer.
                queue.Add(new QueuedPerson(i, pathfind.idDatabaseName, pathfind.isDoppelganger || stamped, pathfind.isThief || !pathfind.countsAsCustomer));
            }
            return queue;
        }

        // The index of the occurrence that is tonight's own event, or -1 when none is.
        private static int OwnEvent(CurrentDayManager day)
        {
            // Copies the IL2CPP list into a managed list for EventTokens.OwnEventIndex.
            List<string> kinds = new List<string>();
            Il2CppSystem.Collections.Generic.List<string> occurrences = day.listOfOccurrences;
            for (int i = 0; i < occurrences.Count; i++)
            {
                kinds.Add(occurrences[i]);
            }
            return EventTokens.OwnEventIndex(kinds, index => EventRollerModule.Placed(day, index));
        }

        // Beats played since the event, or all beats played when there is none.
        private static int BeatsSinceEvent(int own, int played)
        {
            // With the event at 2 and 5 played, this gives 2; with no event (-1) and 5 played, it
            // gives 5.
            return own >= 0 ? played - (own + 1) : played;
        }

        private static bool EventPlayed(int own, int played)
        {
            // With no own event, this counts as played; with the event at index 2, it counts from
            // curOccurrence 3 onwards.
            return own < 0 || own < played;
        }

        private static bool Ringing()
        {
            EventManager events = EventManager.Instance;
            GameObject sfx = events == null ? null : events.phoneRingingSfx;
            // An active ringing sound object counts as ringing, whoever started it.
            return sfx != null && sfx.activeSelf;
        }

        private void Ring(PhoneScript script)
        {
            Telephone phone = Telephone.Instance;
            StoreManager store = StoreManager.Instance;
            if (phone == null || store == null)
            {
                // Without a phone or store nothing changes, and _call stays null.
                return;
            }
            _call = script;
            _lines = GameText.DialogueLineCount(script.Id, script.Lines);
            _answered = false;
            _saidLines = 0;
            _ringAt = Time.time;
            // Saved before the overwrite below, so Restore can hand the phone back as it was.
            _savedWhosCalling = phone.whosCalling;
            _savedDone = phone.telephoneDone;

            // The id on whosCalling marks the phone as ours; Answer and Restore both compare
            // against it.
            phone.whosCalling = script.Id;
            phone.telephoneDone = false;
            if (phone.outline != null)
            {
                phone.outline.enabled = true;
            }
            EventManager eventManager = EventManager.Instance;
            if (eventManager != null && eventManager.phoneRingingSfx != null)
            {
                eventManager.phoneRingingSfx.SetActive(true);
            }
            // Claimed under LineId so that Restore can release the same line.
            ObjectiveLineModule.Claim(LineId(script), ObjectivesCategory, AnswerObjective, 180.0);
        }

        private static string LineId(PhoneScript script)
        {
            return "phone " + script.Id;
        }

        // Takes over the interaction for our own call, once; any other call goes through the vanilla path.
        private bool Answer(Telephone phone, PlayerManager playerMan)
        {
            // Returning true lets the game's own Interact run for any call that is not ours.
            if (_call == null || phone == null || !String.Equals(phone.whosCalling, _call.Id, StringComparison.Ordinal))
            {
                return true;
            }
            if (phone.telephoneDone)
            {
                return true;
            }
            // telephoneDone is set before the RPC, so a second Interact finds it true and falls
            // through to the vanilla method.
            phone.telephoneDone = true;
            phone.Rpc_CMD_Interact(playerMan);
            // False skips the original Interact, since the RPC above already carries the
            // interaction.
            return false;
        }

        private void OnAnswered()
        {
            // A repeat callback is ignored, and so is an answer to a game call, because _call is
            // null then.
            if (_call == null || _answered)
            {
                return;
            }
            Diagnostics.Doing("phone answered " + _call.Id);
            _answered = true;
            _answeredAt = Time.time;
            _saidLines = 0;
        }

        // An unanswered call is put back after a while; an answered one speaks its lines a few seconds apart.
        private void Tick()
        {
            if (_call == null || !GameRefs.IsHost)
            {
                return;
            }
            if (!_answered)
            {
                if (Time.time - _ringAt >= PhoneScripts.RingTimeoutSeconds)
                {
                    Log.Info("nobody answered " + _call.Id + ", so the phone was put back");
                    End();
                }
                return;
            }
            float elapsed = Time.time - _answeredAt;
            while (_saidLines < _lines && elapsed >= _saidLines * PhoneScripts.SecondsBetweenLines)
            {
                _saidLines++;
                Say(_call.Id, _saidLines);
            }
            // The call ends SecondsAfterLastLine after the last line's slot.
            if (_saidLines >= _lines && elapsed >= (_lines - 1) * PhoneScripts.SecondsBetweenLines + PhoneScripts.SecondsAfterLastLine)
            {
                End();
            }
        }

        // Every line goes through the game's own chat log and telephone chatter audio.
        private void Say(string id, int line)
        {
            Diagnostics.Doing("phone line " + line + " of " + id);
            SpeakingManager speaking = SpeakingManager.Instance;
            if (speaking != null)
            {
                speaking.AddChatLogNode(id, ChatKeyPrefix + line);
            }
            Telephone phone = Telephone.Instance;
            if (phone != null)
            {
                phone.Rpc_CMD_PlayTelephoneChatterAudio();
            }
        }

        private void End()
        {
            // Restore runs first on the host, and guests then restore from PhoneEnd; OnEndMessage
            // ignores the single-byte payload.
            Restore();
            if (_channel != null)
            {
                _channel.Broadcast(WireMessageId.PhoneEnd, new byte[] { 1 });
            }
        }

        // Puts whosCalling and telephoneDone back to what they were before our ring, and stops an unanswered ring.
        private void Restore()
        {
            PhoneScript script = _call;
            // Cleared before any check, so a second Restore finds no script and only clears again.
            _call = null;
            _ringPayload = null;
            _setPieceCall = false;
            if (script == null)
            {
                return;
            }
            if (ReferenceEquals(script, PhoneScripts.Owed))
            {
                NamedCallText.Restore();
            }
            Telephone phone = Telephone.Instance;
            // If the phone now shows another caller, its values are left as they are.
            bool ours = phone != null && String.Equals(phone.whosCalling, script.Id, StringComparison.Ordinal);
            if (ours)
            {
                phone.whosCalling = _savedWhosCalling;
                phone.telephoneDone = _savedDone;
            }
            // Only an unanswered call that still holds the phone has its ringing sound stopped and
            // its objective line released here.
            if (_answered || !ours)
            {
                return;
            }
            EventManager events = EventManager.Instance;
            if (events != null && events.phoneRingingSfx != null)
            {
                events.phoneRingingSfx.SetActive(false);
            }
            ObjectiveLineModule.Release(LineId(script));
        }

        // Guests only ever act on the host's words; a ring for an id this build lacks is not guessed at.
        private void OnRingMessage(int senderPlayerId, byte[] payload)
        {
            // The host ignores rings, and an empty payload is dropped.
            if (GameRefs.IsHost || payload == null || payload.Length == 0)
            {
                return;
            }
            PhoneScript script;
            // ManagerOwed's name rides after the id, so the guest hears the name the host picked.
            string id;
            string named;
            if (NamedCall.TryReadRing(Encoding.UTF8.GetString(payload), out id, out named))
            {
                if (!NamedCallText.Fill(named))
                {
                    Log.Warning("the host rang with ManagerOwed and this machine's lines have nowhere to put the name");
                    return;
                }
                script = PhoneScripts.Owed;
            }
            else if (String.Equals(id, "ManagerOwed", StringComparison.Ordinal))
            {
                Log.Warning("the host rang with ManagerOwed and no name this build can use");
                return;
            }
            else
            {
                script = PhoneScripts.Find(id);
            }
            if (script == null)
            {
                Log.Warning("the host rang with a call this build does not have");
                return;
            }
            // Tick does nothing on a guest, so a guest's call ends only through PhoneEnd or a
            // closed session.
            Ring(script);
        }

        private void OnEndMessage(int senderPlayerId, byte[] payload)
        {
            // The host has already restored itself in End before broadcasting.
            if (!GameRefs.IsHost)
            {
                Restore();
            }
        }

        private void OnDayComplete()
        {
            // Only the host ends a live call; guests hear PhoneEnd from it.
            if (_call != null && GameRefs.IsHost)
            {
                End();
            }
            _tonight = null;
            _namedInPlaceOf = null;
            // Reset so the next SetUpDay plans again, even for the same curDay.
            _plannedNight = -1;
        }

        private static string FlagFor(PhoneScript script)
        {
            // Spent flags are kept per save slot and script.
            return PhoneScripts.FlagKey(SaveManager.CurrentSaveSlot, script.Id);
        }

        // Whether a customer already happened before the given night.
        private static Func<string, bool> Happened(int night)
        {
            return id => ExtraCustomerModule.HappenedBefore(id, night);
        }

        private static bool IsSpent(string id, int night)
        {
            PhoneScript script = PhoneScripts.Find(id);
            // The stored value is the night the call last rang, or 0 if it never did;
            // EventTokens.Available decides from that and the night whether the call may ring
            // again.
            return script != null && !EventTokens.Available(PlayerPrefs.GetInt(FlagFor(script), 0), night);
        }

        private static void MarkSpent(PhoneScript script, int night)
        {
            PlayerPrefs.SetInt(FlagFor(script), night);
        }

        private void LogOnce(string message)
        {
            if (_loggedProblems.Add(message))
            {
                Log.Warning(message);
            }
        }

        [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
        internal static class NightBuiltPatch
        {
            /// <summary>
            /// Runs after the day is set up, so curDay and the occurrence list are in place for
            /// planning.
            /// </summary>
            private static void Postfix(CurrentDayManager __instance)
            {
                if (_live != null)
                {
                    _live.PlanTheNight(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(CurrentDayManager), "PlayNextOccurence")]
        internal static class OccurrencePatch
        {
            /// <summary>
            /// Runs after each occurrence is played, which is when ConsiderRinging checks the
            /// timing.
            /// </summary>
            private static void Postfix(CurrentDayManager __instance)
            {
                if (_live != null)
                {
                    _live.ConsiderRinging(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Telephone), "Interact")]
        internal static class AnswerPatch
        {
            private static bool Prefix(Telephone __instance, PlayerManager playerMan)
            {
                // A false return skips the game's Interact for our own call.
                return _live == null || _live.Answer(__instance, playerMan);
            }
        }

        [HarmonyPatch(typeof(Telephone), "Rpc_ActuallyInteract")]
        internal static class AnsweredPatch
        {
            /// <summary>
            /// Runs after every answered interaction, including answers to game calls, which
            /// OnAnswered ignores.
            /// </summary>
            private static void Postfix()
            {
                if (_live != null)
                {
                    _live.OnAnswered();
                }
            }
        }

        [HarmonyPatch(typeof(StoreManager), "CompleteDay")]
        internal static class DayEndPatch
        {
            private static void Postfix()
            {
                if (_live != null)
                {
                    _live.OnDayComplete();
                }
            }
        }
    }
}
