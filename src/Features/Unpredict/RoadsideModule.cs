/*
 * Runs a roadside beat in which a broken-down car springs a chase, only needs a push, or sends a
 * copy customer walking in off the road, and keeps the host and guests agreeing on which one it
 * is. On the host, Harmony patches drive the steps in order: SetUpDay may insert an extra EVENT
 * beat, ActuallyDoEvent on that beat rings the phone, the car-on-road RPC deals the outcome, and a
 * held key at the hood or trunk, or a timeout, resolves it. Guests watch the same car, send what
 * they did to the host as channel messages, and draw whatever the host broadcasts back. Per-night
 * state lives on the one applied instance in _live, and Forget clears it each time a scene
 * finishes loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Fusion;
using HarmonyLib;
using Overtime.Core;
using Overtime.Config;
using Overtime.Features.Events;
using Overtime.Features.Night;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Features.Waiting;
using Overtime.Logic;
using Overtime.Net;
using TMPro;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Overtime.Features.Unpredict
{
    internal sealed partial class RoadsideModule : ModuleBase
    {
        /// <summary>
        /// True while tonight's own car is due on the current beat or has already rung, until
        /// FinishExtra marks it done; false whenever the module is not applied.
        /// </summary>
        internal static bool HoldsThePhone { get { return _live != null && _live.HoldingThePhone(); } }

        /// <summary>
        /// Category name passed to JSONAccess.GetMiscText when prompt text is looked up; each key
        /// below is a row in it.
        /// </summary>
        private const string InteractPrompts = "Interact Prompts";

        private const string InspectKey = "Inspect";
        private const string PushKey = "Push Car";
        private const string NoEngineKey = "No Engine";
        private const string StartsKey = "It Starts";
        private const string NothingWrongKey = "Nothing Wrong";
        private const string NeedsPushKey = "Needs A Push";
        private const string RevenueCategory = "Revenue Changes";
        private const string TipKey = "Roadside Tip";
        // Paid instead when the tip's own row is missing or the team's people are held.
        private const string StudioTipKey = "Money Returned";
        /// <summary>
        /// Names of day-manager methods run later through MonoBehaviour.Invoke, so a rename on the
        /// game side is not caught at compile time.
        /// </summary>
        private const string CompleteOccurrence = "CompleteOccurrence";
        private const string ActuallyDoEvent = "ActuallyDoEvent";

        // PlayerPrefs key of the rebound Interact key.
        private const string InteractKeybind = "Keybind7";

        // PlayerPrefs keys.
        private const string DryPref = "OvertimeRoadside.Dry";
        /// <summary>
        /// Holds the dry count as it stood before the last counted night, so that night can be
        /// dealt again with the same input.
        /// </summary>
        private const string DryBeforePref = "OvertimeRoadside.DryBefore";
        /// <summary>
        /// Holds TonightKey of the last night already counted, which keeps CountTonight to one
        /// count per night.
        /// </summary>
        private const string CountedPref = "OvertimeRoadside.Counted";
        /// <summary>
        /// The save slot number is appended to this, giving one history of car nights per slot.
        /// </summary>
        private const string NightsPref = "OvertimeRoadside.Nights";

        /// <summary>
        /// Dialogue node names are this prefix followed by the line number, for example
        /// ChatDialogue2 for the second line.
        /// </summary>
        private const string DialoguePrefix = "ChatDialogue";

        /// <summary>
        /// Five seconds times twelve: a busy phone or a wait on players can hold the car's beat
        /// back for at most a minute before the car stays away.
        /// </summary>
        private const float PhoneWaitSeconds = 5f;
        private const int PhoneWaits = 12;

        /// <summary>
        /// How long a result card stays up, in real seconds.
        /// </summary>
        private const float ResultSeconds = 2.5f;
        /// <summary>
        /// Flat distance in metres from the car at which the spots start being drawn.
        /// </summary>
        private const float NearEnough = 8f;
        /// <summary>
        /// Slow ticks between distance checks, both in Watch while far and in HostTick while
        /// waiting for a hand.
        /// </summary>
        private const int FarTicks = 10;

        /// <summary>
        /// Extra metres allowed around a spot when the host checks where a guest stands, since the
        /// host sees other players with some delay.
        /// </summary>
        private const float ReachSlack = 2.5f;

        /// <summary>
        /// Seconds between the first and second thanks lines, and between resolution and
        /// CompleteOccurrence.
        /// </summary>
        private const float SecondLineAfter = 3f;
        private const float CompleteAfter = 3f;

        /// <summary>
        /// The applied instance that every static patch forwards to; null between Revert and the
        /// next Apply, which makes every patch a no-op.
        /// </summary>
        private static RoadsideModule _live;

        private readonly OvertimeConfig _config;
        /// <summary>
        /// The hold at a spot, constructed with 4; Spots feeds it one frame at a time and acts when
        /// Update returns true.
        /// </summary>
        private readonly HoldProgress _hold = new HoldProgress(4f);
        /// <summary>
        /// Tracks when a player first reached the car and when the wait for a hand has run out.
        /// </summary>
        private readonly RoadsideWait _wait = new RoadsideWait();

        /// <summary>
        /// Delegates made once in the constructor so each Add and its matching Remove on
        /// OvertimeDriver pass the same instance.
        /// </summary>
        private readonly Action _slowWatch;
        private readonly Action _spots;
        private readonly Action _hostTick;

        private ChannelModule _channel;

        private bool _dealt;
        private bool _resolved;
        private bool _springing;
        private bool _trapOut;
        /// <summary>
        /// Time.time of the last hunt's end in this scene, or -1 when none has ended; fed into the
        /// threat check.
        /// </summary>
        private float _huntEndedAt = -1f;
        private bool _copyArmed;
        private RoadsideOutcome _outcome;
        /// <summary>
        /// Tonight's seed, drawn from the save seed, slot and night; it picks the outcome, the
        /// thanks, the tip and the review, and its hex form is the counted-night key.
        /// </summary>
        private ulong _seed;
        private bool _hostTicking;
        private int _hostCountdown;
        private float _secondLineAt = -1f;
        private string _thanksId;
        /// <summary>
        /// The store's own spawn points, kept while the one-point road array stands in their place
        /// for a single spawn.
        /// </summary>
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> _heldSpawnPoints;
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> _roadPoint;
        private IntPtr _heldStore;
        /// <summary>
        /// Native pointer of the occurrence list PlaceCar last worked on; with _extraNight it keeps
        /// a second SetUpDay on the same list and night from inserting the car twice.
        /// </summary>
        private IntPtr _extraList;
        private int _extraNight = -1;
        /// <summary>
        /// Rank of the car's beat among the night's EVENT beats, or -1 when tonight has no car of
        /// its own.
        /// </summary>
        private int _extraRank = -1;
        /// <summary>
        /// _extraRung is set once the phone has rung for the car; _extraDone once the car's beat is
        /// finished either way.
        /// </summary>
        private bool _extraRung;
        private bool _extraDone;
        /// <summary>
        /// How many times FireCar has put the beat off, capped at PhoneWaits.
        /// </summary>
        private int _phoneWaits;
        /// <summary>
        /// Set only by FireCar, so DealExtra runs only after FireCar has dealt _look.
        /// </summary>
        private bool _extraTonight;
        private RoadsideLook _look;
        private readonly Action _roll;
        private IntPtr _body;
        /// <summary>
        /// Set only by ReadBody; _halfLength and _halfWidth are the car's half-sizes that the spot
        /// geometry and the host's position check both use.
        /// </summary>
        private Transform _bodyTransform;
        private Vector3 _meshMiddle;
        private float _halfLength;
        private float _halfWidth;
        private bool _rolling;
        /// <summary>
        /// Whether a player's hand started the roll; the Roadside timing helpers take it to choose
        /// the roll and fade times.
        /// </summary>
        private bool _rollPushed;
        private bool _faded;
        private float _rollStart;
        private Vector3 _rollFrom;
        private Vector3 _rollForward;
        private AudioSource _engine;
        private float _engineVolume;
        /// <summary>
        /// KeyCode.None means the rebound interact key has not been read yet in this scene.
        /// </summary>
        private KeyCode _key;
        private bool _watching;
        private bool _near;
        private bool _spotsOn;
        /// <summary>
        /// Counts down slow ticks between distance checks while the local player is far from the
        /// car.
        /// </summary>
        private int _farCountdown;

        // The spot's card, and what is on it. The text is only re-assigned when it changes.
        private bool _shown;
        private string _drawn;
        private string _result;
        /// <summary>
        /// When true, the card closing also ends the watch; when false, the player can try again.
        /// </summary>
        private bool _resultSettles;
        private float _resultUntil;
        /// <summary>
        /// The spot the hold belongs to; looking at another spot starts the hold over.
        /// </summary>
        private CarSpot _holdingAt;
        private readonly Action _blink;
        private bool _blinking;
        private float _blinkStart;
        private readonly Action _standIn;
        private bool _standingIn;
        private float _standInSince;
        private int _standInFor = -1;
        /// <summary>
        /// The phone's chat index when the scene loaded, used as the starting line of the car's
        /// call.
        /// </summary>
        private int _freshChatIndex = 1;
        private bool _phoneReady;
        private bool _answeredTonight;
        private bool _savedDone;
        /// <summary>
        /// The phone's own state from before the car's call, which PutPhoneBack puts back.
        /// </summary>
        private int _savedChatIndex;
        private string _savedCaller;
        private string _callId;

        /// <summary>
        /// Only stores the config and caches delegates; nothing is hooked until Apply.
        /// </summary>
        public RoadsideModule(OvertimeConfig config) : base("Roadside")
        {
            _config = config;
            _slowWatch = Watch;
            _spots = Spots;
            _hostTick = HostTick;
            _roll = Roll;
            _blink = Blink;
            _standIn = StandInTick;
        }

        /// <summary>
        /// Lists all eleven nested patch classes; each forwards to _live and does nothing while it
        /// is null.
        /// </summary>
        protected override IEnumerable<Type> PatchTypes
        {
            get
            {
                return new[]
                {
                    typeof(CarOnRoadPatch),
                    typeof(ChasePatch),
                    typeof(CustomerSpawnPatch),
                    typeof(SceneReadyPatch),
                    typeof(NightBuiltPatch),
                    typeof(EventDuePatch),
                    typeof(CallRingsPatch),
                    typeof(AnsweredPatch),
                    typeof(DialoguePatch),
                    typeof(ChaseEndPatch),
                    typeof(HuntEndPatch)
                };
            }
        }

        /// <summary>
        /// Registers for Roadside channel messages and late-joining guests, then publishes itself
        /// so the patches start forwarding; without a channel it still runs, but only for this
        /// machine.
        /// </summary>
        protected override void Apply()
        {
            _channel = ChannelModule.Live;
            if (_channel != null) _channel.Handle(WireMessageId.Roadside, OnMessage);
            if (_channel != null) _channel.GuestGreeted += OnGuestGreeted;
            _live = this;
        }

        protected override void Revert()
        {
            StopStandIn();
            if (_channel != null) _channel.Forget(WireMessageId.Roadside);
            if (_channel != null) _channel.GuestGreeted -= OnGuestGreeted;
            Forget();
            _live = null;
        }

        // Host.
        private void OnCarOnRoad()
        {
            // Dealing happens once per scene; _dealt guards against the RPC arriving again.
            if (!GameRefs.IsHost || _dealt) return;
            var day = CurrentDayManager.Instance;
            var save = SaveManager.Instance;
            if (day == null || save == null) return;
            // Endless counts as either the day manager's flag or a game mode of 1 or more for the
            // current slot; the same test appears in DealExtra, SpringOrStandDown, PlaceCar and
            // FireCar.
            var endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;

            // Tonight's one broken-down car may be the one the night brought down the road.
            if (_extraTonight) { DealExtra(day, save, endless); return; }

            // A non-null result is the reason the ordinary car does nothing tonight; null lets it
            // be dealt.
            var why = Roadside.WhyStandDown(GameRefs.IsHost, endless, day.curDay,
                StoryVarietyModule.LevelChosen, StoryVarietyModule.LevelTonight,
                StoryVarietyModule.PlayedToTonight, _config.GetBool("45 Story Variety", "Roadside Choices"));

            if (why == null && ChaseWhenNear.Instance == null) why = "ChaseWhenNear is not in the scene";

            if (why != null) { Log.Info(Roadside.StandDownLine(day.curDay, why)); return; }

            // The same save seed, slot and night always give the same seed, so a replayed night
            // deals the same outcome for the same dry count and copy chance.
            _seed = StorySeed.For(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, day.curDay);

            var dry = DryNights();
            // Whether a copy outcome is possible, judged from the night's beats and which
            // customers are copies.
            var copy = Roadside.CopyPossible(Tokens(day), Copies(day));
            _outcome = Roadside.Deal(_seed, copy, dry);
            _dealt = true;
            Log.Info(Roadside.DealtLine(day.curDay, _outcome, dry, copy));

            // Guests only read the message kind from a Live message, so the fixed Trap and -1 tell
            // them nothing of the real outcome, which they learn only from Resolved.
            if (_channel != null) _channel.Broadcast(WireMessageId.Roadside,
                new RoadsideMessage(RoadsideMessageKind.Live, RoadsideOutcome.Trap, -1).Encode());
            StartWatching();
            StartHostTick();
        }

        // ------------------------------------------------------------------
        // The night's own car: a ring on the phone.
        // ------------------------------------------------------------------

        private void DealExtra(CurrentDayManager day, SaveManager save, bool endless)
        {
            // Without the car in the scene the beat moves on.
            if (ChaseWhenNear.Instance == null)
            {
                // The beat is still completed after CompleteAfter so the night does not stall on a
                // car that cannot appear.
                Log.Warning(Roadside.StandDownLine(day.curDay, "ChaseWhenNear is not in the scene")
                    + "; the beat moves on");
                day.Invoke(CompleteOccurrence, CompleteAfter);
                FinishExtra();
                return;
            }

            _seed = StorySeed.For(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, day.curDay);
            var tokens = Tokens(day);
            var dry = DryNights();
            // A copy is possible only when FirstCopyAfter finds a copy customer after the car's
            // own beat.
            var copy = Roadside.FirstCopyAfter(tokens, Copies(day), ExtraIndex(day, tokens)) >= 0;
            // Either the reason no trap is allowed right now, or null when the threat budget
            // leaves room; DealExtra takes that into account when dealing.
            var budget = RoadsideTrapBudget(day, save, endless, tokens);
            var deal = Roadside.DealExtra(_seed, copy, dry, budget);
            _outcome = deal.Outcome;
            _dealt = true;
            Log.Info(Roadside.ExtraDealtLine(day.curDay, deal, dry, copy)
                + "; it looks " + _look.Describe());

            // The look was dealt in FireCar; it is sent to guests here and also drawn on the host.
            NightPlanModule.Note("a car broke down on the road");

            if (_channel != null) _channel.Broadcast(WireMessageId.Roadside,
                new RoadsideMessage(RoadsideMessageKind.Live, RoadsideOutcome.Trap, -1).Encode());

            if (_channel != null) _channel.Broadcast(WireMessageId.Roadside,
                new RoadsideMessage(RoadsideMessageKind.Look, RoadsideOutcome.Trap, _look.EncodeLook()).Encode());
            ApplyLook(_look);

            StartWatching();
            StartHostTick();
        }

        private string RoadsideTrapBudget(CurrentDayManager day, SaveManager save,
            bool endless, IReadOnlyList<string> tokens)
        {
            // A HUNT token at curOccurrence means a hunt is the next beat, which the threat check
            // counts as a hunt due now.
            var index = day.curOccurrence;
            var huntNext = index >= 0 && index < tokens.Count && tokens[index] == "HUNT";
            return Roadside.WhyNoThreatBudget(ThreatBook.Tonight(day), Threat(day, save, endless, huntNext));
        }

        private Overtime.Logic.ThreatMoment Threat(CurrentDayManager day, SaveManager save,
            bool endless, bool huntNext)
        {
            // A hunt counts as out if the hunt manager says so, the store is in a hunt, or the
            // store's hazard lights are on.
            var hunt = GameRefs.Hunt;
            var store = StoreManager.Instance;
            var huntOut = (hunt != null && hunt.huntInProgress) || (store != null && store.inHunt)
                || (store != null && store.hazardLights != null && store.hazardLights.activeSelf);
            var session = GameRefs.Runner == null ? null : GameRefs.Runner.SessionInfo;
            // The crew size comes from the session's player count when the session is valid,
            // otherwise 0, together with how many player objects the store holds.
            var crew = HuntBudget.Crew(session != null && session.IsValid ? session.PlayerCount : 0,
                store == null || store.playerMans == null ? 0 : store.playerMans.Count);
            var sent = save == null ? 0 : save.huntsDone;
            // In endless mode no hunts count as asked for; otherwise it is the number SentBefore
            // reports before tonight.
            var asked = endless ? 0 : UnpredictHuntModule.SentBefore(save, day.curDay).Count;
            var heard = Overtime.Logic.ThreatLedger.Met(endless, sent, asked);
            // While a hunt is out its end time is passed as -1, since the time of the previous end
            // no longer applies.
            return new Overtime.Logic.ThreatMoment(Time.time, crew,
                huntOut, huntNext ? 0 : -1,
                huntOut ? -1f : _huntEndedAt, heard);
        }

        // A trap needs a free threat budget at the card's resolution; without one the car
        // only needed a push.
        private void SpringOrStandDown(CurrentDayManager day)
        {
            var save = SaveManager.Instance;
            // Only tonight's own car, dealt as a trap, is tested again; the ordinary car's trap
            // always springs.
            if (day == null || !_extraTonight || _outcome != RoadsideOutcome.Trap) return;
            var endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
            var budget = RoadsideTrapBudget(day, save, endless, Tokens(day));
            // The budget is checked at resolution rather than at dealing, so a hunt that started
            // in between turns the trap into a stranded car, which then gets thanks and a tip in
            // Resolve.
            if (budget != null)
            {
                _outcome = RoadsideOutcome.Stranded;
                Log.Info("night " + day.curDay + ": the car's trap would have sprung, but " + budget
                    + ", so it only needed a push");
                return;
            }
            // Marks the trap as taking a threat slot in the ledger; ChaseEnded gives the slot back
            // once the chase ends.
            _trapOut = true;
            ThreatBook.Ledger.Took(ThreatSource.CarTrap, Time.time);
        }

        private void ChaseEnded()
        {
            // Only a chase this module sprang gives a slot back to the ledger.
            if (!_trapOut) return;
            _trapOut = false;
            ThreatBook.Ledger.Ended();
        }

        private void HuntEnded() { _huntEndedAt = Time.time; }

        // Host. The chase waits until the car is settled.
        private bool LetChaseStart(ChaseWhenNear chase)
        {
            // The chase goes ahead untouched when no car was dealt, on guests, for a missing chase
            // object, or when its InvokeRpc flag is set.
            if (!_dealt || !GameRefs.IsHost || chase == null || chase.InvokeRpc) return true;

            // The car's own spring.
            if (_springing) return true;

            // Reach returns true only when it starts the wait, so the line is logged once when
            // someone walks into the trigger.
            if (!_resolved && _wait.Reach(Time.realtimeSinceStartup))
                Log.Info("somebody walked into the car's trigger; it waits " + Patience() + "s for a hand");

            // Any other start is held back until the car is resolved.
            return false;
        }

        // ------------------------------------------------------------------
        // Host. Waiting for a hand, and giving up.
        // ------------------------------------------------------------------

        private void HostTick()
        {
            var now = Time.realtimeSinceStartup;

            if (_dealt && !_resolved && !_wait.Waiting)
            {
                // A wait already running is not measured again; otherwise the nearest player's
                // distance is checked every FarTicks slow ticks.
                if (--_hostCountdown <= 0)
                {
                    _hostCountdown = FarTicks;
                    if (_wait.Near(NearestPlayer(), now))
                        Log.Info("somebody got to the car; it waits " + Patience() + "s for a hand");
                }
            }

            // A wait that has run out resolves with checker -1, which Resolve reports as nobody
            // settling it and ShowHere treats as no hand.
            if (_dealt && !_resolved && _wait.RanOut(now))
            {
                Log.Info("nobody settled it at the car, so the car decides on its own");
                Resolve(-1, CarSpot.Neither);
            }

            // The second thanks line comes when its time is reached; -1 means nothing is queued.
            if (_secondLineAt >= 0f && now >= _secondLineAt)
            {
                _secondLineAt = -1f;
                Say(_thanksId, 2);
            }

            // The tick keeps running after resolution only while the second thanks line is still
            // due.
            if (_resolved && _secondLineAt < 0f) StopHostTick();
        }

        // The wait, as a whole number of seconds.
        private static string Patience()
        {
            // Always the text 45, formatted with the invariant culture, for the log lines.
            return 45f.ToString("0", CultureInfo.InvariantCulture);
        }

        private void StartHostTick()
        {
            if (_hostTicking) return;
            _hostTicking = true;
            // A countdown of 0 makes the first tick measure distances at once.
            _hostCountdown = 0;
            OvertimeDriver.AddSlow(_hostTick);
        }

        private void StopHostTick()
        {
            if (!_hostTicking) return;
            _hostTicking = false;
            OvertimeDriver.RemoveSlow(_hostTick);
        }

        // The host's test of a spot, its own or a guest's.
        private void Settle(int player, CarSpot spot)
        {
            // A spot test after resolution, or from no spot, is ignored.
            if (!_dealt || _resolved || spot == CarSpot.Neither) return;
            // Settles decides whether this spot finishes the dealt outcome; a spot that does not
            // only gets the needs-a-push card.
            if (Roadside.Settles(_outcome, spot))
            {
                Resolve(player, spot);
                return;
            }
            Log.Info("player " + player + " looked under the hood: it only needs a push");
            // The host shows its own card; a guest gets a Read message naming them, because every
            // guest receives it and only that guest shows it.
            if (player == GameRefs.LocalPlayerId) { ShowReading(); return; }
            var who = ChannelModule.Peer(GameRefs.Runner, player);
            if (_channel != null) _channel.SendToPlayer(who, WireMessageId.Roadside,
                new RoadsideMessage(RoadsideMessageKind.Read, _outcome, player).Encode());
        }

        private void Resolve(int checker, CarSpot spot)
        {
            // Set first so the timeout and a player's hand cannot both resolve the same car.
            if (!_dealt || _resolved) return;
            _resolved = true;
            var chase = ChaseWhenNear.Instance;
            var day = CurrentDayManager.Instance;
            // Runs before CountTonight and before the switch below, so a trap turned into a
            // stranded car is counted and thanked as stranded.
            SpringOrStandDown(day);
            CountTonight();

            StopBlinking();

            if (_extraTonight)
            {
                // The phone is put back here only when no guest lacks the mod; otherwise it stays
                // readied for the car's call.
                if (_channel == null || _channel.EveryGuestHasOvertime()) PutPhoneBack();
                FinishExtra();
            }
            // The Resolved message carries the final outcome and who settled it; guests draw it
            // through ShowHere just as the host does.
            if (_channel != null) _channel.Broadcast(WireMessageId.Roadside,
                new RoadsideMessage(RoadsideMessageKind.Resolved, _outcome, checker).Encode());
            ShowHere(_outcome, checker);
            NightPlanModule.Note("the car on the road was " + Roadside.Name(_outcome));

            switch (_outcome)
            {
                // _springing lets the next Rpc_StartChase through LetChaseStart.
                case RoadsideOutcome.Trap:
                    _springing = true;
                    if (chase != null) chase.Rpc_StartChase();
                    break;
                case RoadsideOutcome.Stranded:
                    Thank();
                    if (day != null) day.Invoke(CompleteOccurrence, CompleteAfter);
                    break;
                case RoadsideOutcome.Copy:
                    // Armed so the next copy customer to spawn comes in from the road point.
                    _copyArmed = true;
                    if (day != null) day.Invoke(CompleteOccurrence, CompleteAfter);
                    break;
            }

            // Checker -1 is the timeout, a trunk spot is a push, any other spot is the hood.
            var how = checker < 0 ? "nobody settled it"
                : spot == CarSpot.Trunk ? "player " + checker + " pushed it"
                : "player " + checker + " looked under the hood";
            Log.Info(how + ": " + Roadside.Name(_outcome));
        }

        // Host. Thanks, a tip and a review.
        private void Thank()
        {
            // The party counts as paid unless the channel gives a reason its people are held; with
            // no channel it counts as paid.
            var paidPack = _channel == null || _channel.WhyPackPeopleAreHeld() == null;
            // Thanks returns a 1-based number, hence the minus one into ThanksIds.
            _thanksId = Roadside.ThanksIds[Roadside.Thanks(_seed) - 1];
            // The thanks lines are spoken only when the dialogue exists; the second one is left to
            // HostTick, which is started for it.
            if (paidPack && GameText.HasDialogue(_thanksId))
            {
                Say(_thanksId, 1);
                _secondLineAt = Time.realtimeSinceStartup + SecondLineAfter;
                StartHostTick();
            }

            var store = StoreManager.Instance;
            // The tip goes under its own row only when paid and the row exists; otherwise it goes
            // under the studio row.
            var category = paidPack && GameText.HasMiscRow(RevenueCategory, TipKey)
                ? TipKey : StudioTipKey;
            if (store != null) store.ChangeRevenue(category, Roadside.Tip(_seed));

            // The review's stars are one plus a draw from a stream named for the review and taken
            // off tonight's seed.
            var stars = 1 + new SeededRandom(StorySeed.Stream(_seed, "roadside review")).Next(39);
            var reviews = ReviewsManager.Instance;
            if (reviews != null) reviews.CreateReview(stars, true, string.Empty);
        }

        private static void Say(string id, int line)
        {
            if (id == null) return;
            var speaking = SpeakingManager.Instance;
            if (speaking == null) return;
            speaking.AddChatLogNode(id, DialoguePrefix + line.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------
        // Host. The copy walks in from the road.
        // ------------------------------------------------------------------

        private void BeforeCustomerSpawns(CurrentDayManager day)
        {
            // Only an armed copy, on the host, changes a spawn.
            if (!_copyArmed || !GameRefs.IsHost || day == null) return;
            var customers = day.todaysNpcs;
            var next = day.npcIndex;
            // The spawn is touched only when the next customer in todaysNpcs is a copy; a plain
            // customer leaves the copy armed for later.
            if (customers == null || next < 0 || next >= customers.Count || !IsCopy(customers[next])) return;

            var store = StoreManager.Instance;
            // The road point is the chase object's spawn position; without it or the store the
            // spawn is left alone.
            var point = ChaseWhenNear.Instance == null ? null : ChaseWhenNear.Instance.spawnChasingNathanPos;
            if (store == null || point == null) return;

            // Disarmed before the swap, so only one copy comes in off the road.
            _copyArmed = false;
            _heldSpawnPoints = store.npcSpawnPoints;
            _heldStore = store.Pointer;
            // A one-element array, so the store has no other point to pick for this spawn.
            _roadPoint = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(
                new Transform[] { point });
            store.npcSpawnPoints = _roadPoint;
            Log.Info("the copy from the car walks in off the road");
        }

        private void AfterCustomerSpawns()
        {
            if (_heldSpawnPoints == null) return;
            var store = StoreManager.Instance;
            var now = store == null ? null : store.npcSpawnPoints;
            // Put the spawn points back only while the store and the array are still ours.
            if (store != null && store.Pointer == _heldStore && now != null && _roadPoint != null
                && now.Pointer == _roadPoint.Pointer) store.npcSpawnPoints = _heldSpawnPoints;
            // The held references are dropped even when they were not restored.
            DropHeldSpawnPoints();
        }

        private void DropHeldSpawnPoints()
        {
            _heldSpawnPoints = null;
            _roadPoint = null;
            _heldStore = IntPtr.Zero;
        }

        // ------------------------------------------------------------------
        // Player. How close, where you are looking, and a key held to settle it.
        // ------------------------------------------------------------------

        private void StartWatching()
        {
            // Starting again while already watching would reset the hold, so a second start does
            // nothing.
            if (_watching) return;
            _watching = true;
            _near = false;
            _farCountdown = 0;
            _hold.Reset();
            _holdingAt = CarSpot.Neither;
            _result = null;
            _resultUntil = 0f;
            // Watch runs on the slow tick and decides whether the per-frame Spots runs at all.
            OvertimeDriver.AddSlow(_slowWatch);
        }

        private void StopWatching(bool sceneGoing = false)
        {
            // Removal comes first so no tick draws again after the watch ends.
            OvertimeDriver.RemoveSlow(_slowWatch);
            SpotsOff();

            // Once the scene has switched the prompt belongs to the new scene, and these
            // components may already be torn down.
            if (sceneGoing) { _shown = false; _drawn = null; } else Hide(Interact());

            _watching = false;
            _near = false;
            _result = null;
        }

        private void SpotsOn()
        {
            if (_spotsOn) return;
            _spotsOn = true;
            OvertimeDriver.Add(null, _spots);
        }

        private void SpotsOff()
        {
            if (!_spotsOn) return;
            _spotsOn = false;
            OvertimeDriver.Remove(null, _spots);
        }

        // Slow. Whether the spots are drawn at all.
        private void Watch()
        {
            // A card showing a result is left alone; far away, only every few ticks.
            if (_result != null || (!_near && --_farCountdown > 0)) return;
            _farCountdown = FarTicks;

            var interact = Interact();
            var camera = interact == null ? null : interact.mainCamera;
            Vector3 origin, right, forward;
            // Near means a camera exists, the car's frame is known, and the flat distance from
            // camera to car is at most NearEnough; height is ignored.
            var near = camera != null && TryFrame(out origin, out right, out forward) &&
                Flat(camera.transform.position - origin).magnitude <= NearEnough;

            // Only a change between near and far does anything.
            if (near == _near) return;
            _near = near;
            if (near) { SpotsOn(); return; }
            SpotsOff();
            // Leaving gives the hold one empty update with no time, and the prompt is hidden.
            _hold.Update(false, false, 0f);
            Hide(interact);
        }

        // Per frame, while near.
        private void Spots()
        {
            var interact = Interact();
            if (interact == null) return;

            // A result card is redrawn each frame with fill -1, which hides the hold text and
            // ring, until its time is up.
            if (_result != null)
            {
                Draw(interact, _result, -1f);
                if (Time.realtimeSinceStartup >= _resultUntil)
                {
                    // A card that settles ends the watch; a needs-a-push card clears and lets the
                    // player hold again.
                    if (_resultSettles) { StopWatching(); return; }
                    _result = null;
                    _hold.Reset();
                }
                return;
            }

            var spot = SpotHere(interact);
            // Turning to another spot starts the hold over.
            if (spot != _holdingAt) { _hold.Reset(); _holdingAt = spot; }
            var aiming = spot != CarSpot.Neither;
            var held = aiming && Held(interact);

            // The frame time is capped at a quarter second, so a stalled frame cannot fill most of
            // the hold at once; Update returning true means the hold is complete.
            if (_hold.Update(held, aiming, Math.Min(0.25f, Time.unscaledDeltaTime)))
            {
                Finished(spot);
                return;
            }

            // The fill is drawn only while the key is held; aiming without holding shows the
            // prompt with an empty ring.
            if (aiming) Draw(interact, Prompt(spot == CarSpot.Trunk ? PushKey : InspectKey),
                _hold.Holding ? _hold.Fill : 0f);
            else Hide(interact);
        }

        private bool Held(InteractManager interact)
        {
            // Either the rebound keyboard key or the input system's interact action counts as
            // held.
            if (Input.GetKey(Key(interact))) return true;
            var actions = interact.playerInput == null ? null : interact.playerInput.actions;
            var action = actions == null ? null : actions.FindAction(InputConstants.k_InteractActionID, false);
            return action != null && action.IsPressed();
        }

        private CarSpot SpotHere(InteractManager interact)
        {
            var camera = interact.mainCamera;
            var player = interact.playerMan;
            // Nothing is at a spot while paused, while another interactable has the prompt, while
            // the typing box is open, or when the car's frame is unknown.
            if (camera == null || player == null || player.paused ||
                interact.curInteractable != null || TypingBox.Shared.IsOpen ||
                !TryFrame(out var origin, out var right, out var forward)) return CarSpot.Neither;

            var transform = camera.transform;
            var offset = transform.position - origin;
            // The camera's offset from the car and its looking direction are both measured along
            // the car's two axes, and CarSpots.At picks the spot from those four numbers and the
            // car's half-sizes.
            return CarSpots.At(Vector3.Dot(offset, right), Vector3.Dot(offset, forward),
                Vector3.Dot(transform.forward, right), Vector3.Dot(transform.forward, forward),
                _halfLength, _halfWidth);
        }

        // The host settles its own spot; a guest asks the host.
        private void Finished(CarSpot spot)
        {
            // Finished is only called with a spot, but a Neither here would do nothing.
            if (spot == CarSpot.Neither) return;
            if (GameRefs.IsHost)
            {
                Settle(GameRefs.LocalPlayerId, spot);
                return;
            }
            // A guest sends Pushed or Checked; the host reads only the kind and the sender, so the
            // outcome field is not used.
            var kind = spot == CarSpot.Trunk ? RoadsideMessageKind.Pushed : RoadsideMessageKind.Checked;
            if (_channel != null) _channel.SendToServer(WireMessageId.Roadside,
                new RoadsideMessage(kind, RoadsideOutcome.Trap, GameRefs.LocalPlayerId).Encode());
            Log.Info((spot == CarSpot.Trunk ? "pushed the car" : "held the hood")
                + "; asked the host what it does");
            // The guest's hold starts over at once; the host's answer arrives as Read or Resolved.
            _hold.Reset();
        }

        private void ShowHere(RoadsideOutcome outcome, int checker)
        {
            var chase = ChaseWhenNear.Instance;
            // Any outcome but a trap turns off the chase trigger and finishes the objective, so
            // the car can no longer start a chase.
            if (outcome != RoadsideOutcome.Trap && chase != null)
            {
                if (chase.chaseStartTrigger != null) chase.chaseStartTrigger.SetActive(false);
                var store = StoreManager.Instance;
                if (store != null) store.FinishObjective();
            }
            // A stranded car rolls on; checker 0 or more means a hand pushed it, the timeout means
            // it left on its own.
            if (outcome == RoadsideOutcome.Stranded) StartRoll(checker >= 0);

            // Only the player who settled it, and only while still watching, sees the result card;
            // everyone else's watch simply ends.
            var asked = checker >= 0 && checker == GameRefs.LocalPlayerId && _watching;
            if (asked)
            {
                // Stranded reads as It Starts, copy as Nothing Wrong, and a trap as No Engine.
                _result = Prompt(outcome == RoadsideOutcome.Stranded ? StartsKey
                    : outcome == RoadsideOutcome.Copy ? NothingWrongKey : NoEngineKey);
                _resultSettles = true;
                _resultUntil = Time.realtimeSinceStartup + ResultSeconds;
                return;
            }
            StopWatching();
        }

        // It does not settle from this spot; the card says so for a moment.
        private void ShowReading()
        {
            // Without a watch there is no card to draw on.
            if (!_watching) return;
            _result = Prompt(NeedsPushKey);
            _resultSettles = false;
            _resultUntil = Time.realtimeSinceStartup + ResultSeconds;
        }

        // The broken-down car rolls on, then the game's own disappear animation takes it.
        private void StartRoll(bool pushed)
        {
            // Already rolling, no visible car, or no frame: the car just fades.
            var from = Car();
            if (_rolling || from == null || !TryFrame(out _, out var right, out _))
            {
                Fade();
                return;
            }

            _rolling = true;
            _rollPushed = pushed;
            _faded = false;
            _rollStart = Time.realtimeSinceStartup;
            _rollFrom = from.position;
            // The car rolls along the right axis TryFrame gives, from where it stands now.
            _rollForward = right;
            OvertimeDriver.Add(_roll, null);
        }

        // Per frame, real time: the car moves, then fades, then the engine is heard.
        private void Roll()
        {
            // Real time is used, so the roll does not follow changes to time scale.
            var age = Time.realtimeSinceStartup - _rollStart;
            var fadeAfter = Roadside.FadeAfter(_rollPushed);
            var at = _rollFrom + _rollForward * Roadside.RollAt(age, _rollPushed);
            var car = Car();

            // Its animator can fire its own fade before this module's time is full.
            if (car == null && !_faded) { StopRoll(); return; }

            // Position is set only until the roll time is up; after that the car stays where it
            // stopped.
            if (car != null && age <= Roadside.RollSeconds(_rollPushed)) car.position = at;

            // The fade and the engine start together, once, at the fade time.
            if (!_faded && age >= fadeAfter) { Fade(); StartEngine(at); }

            if (_engine != null)
            {
                _engine.transform.position = at;
                // The engine follows the car's path, and its volume is the copied source volume
                // times an envelope measured from the fade.
                _engine.volume = _engineVolume * Roadside.EngineVolumeAt(age - fadeAfter);
            }

            // Everything ends when the engine time for this kind of roll is up.
            if (age >= Roadside.EngineSeconds(_rollPushed)) StopRoll();
        }

        private void StopRoll()
        {
            // The roll is removed from the driver, the borrowed engine object is destroyed, and a
            // car that has not faded is faded, in that order.
            if (_rolling) { _rolling = false; OvertimeDriver.Remove(_roll, null); }

            if (_engine != null)
            {
                UnityEngine.Object.Destroy(_engine.gameObject);
                _engine = null;
            }

            if (!_faded) Fade();
        }

        private void StartEngine(Vector3 at)
        {
            // One engine at a time; with no car in the scene to borrow from there is no sound.
            if (_engine != null || !TryCustomerCar(out var source, out var gear)) return;

            // A copy of a customer car's running sound, looped, with the gear clip played once.
            var made = new GameObject("Overtime roadside engine");
            made.transform.position = at;
            _engine = made.AddComponent<AudioSource>();
            Copy(source, _engine);
            _engine.loop = true;
            _engineVolume = source.volume;
            _engine.Play();

            // PlayOneShot scales by the source's volume, so the gear clip's scale divides it back
            // out; for example, source 0.5 and gear 0.8 give a scale of 1.6, heard at 0.8 while
            // the engine is at 0.5.
            if (gear != null && gear.clip != null) _engine.PlayOneShot(gear.clip,
                source.volume > 0f ? gear.volume / source.volume : gear.volume);
        }

        // A car in the scene whose engine sound can be borrowed.
        private static bool TryCustomerCar(out AudioSource engine, out AudioSource gear)
        {
            // Both outs stay null when nothing is found.
            engine = null;
            gear = null;
            var all = CurrentDayManager.Instance == null ? null
                : CurrentDayManager.Instance.allCars;

            // The first car with a running-engine clip is used; its fuel tank's full sound, when
            // there is one, is taken as the gear clip.
            for (var i = 0; i < (all == null ? 0 : all.Length); i++)
            {
                var car = all[i] == null ? null : all[i].GetComponent<Car>();
                var running = car == null ? null : car.carEngineRunning;
                if (running == null || running.clip == null) continue;

                engine = running;
                var tank = car.petrolTank == null ? null : car.petrolTank.petrolFullSfx;
                gear = tank == null ? null : tank.GetComponent<AudioSource>();
                return true;
            }
            return false;
        }

        private static void Copy(AudioSource from, AudioSource to)
        {
            // Copies clip, volume, pitch and the 3D settings; no custom rolloff curve is copied,
            // so a Custom rolloff falls back to Linear.
            to.playOnAwake = false;
            to.clip = from.clip;
            to.volume = from.volume;
            to.pitch = from.pitch;
            to.spatialBlend = from.spatialBlend;
            to.minDistance = from.minDistance;
            to.maxDistance = from.maxDistance;
            to.rolloffMode = from.rolloffMode == AudioRolloffMode.Custom
                ? AudioRolloffMode.Linear
                : from.rolloffMode;
            to.dopplerLevel = from.dopplerLevel;
            to.spread = from.spread;
            to.outputAudioMixerGroup = from.outputAudioMixerGroup;
        }

        private void Fade()
        {
            // Marked faded even when there is no animator to enable.
            _faded = true;
            var car = ChaseWhenNear.Instance;
            if (car != null && car.carDisappearAnim != null) car.carDisappearAnim.enabled = true;
        }

        // ------------------------------------------------------------------

        private void OnMessage(int sender, byte[] payload)
        {
            RoadsideMessage message;
            // A payload that does not decode is dropped without a reply.
            if (!RoadsideMessage.TryDecode(payload, out message)) return;

            if (GameRefs.IsHost)
            {
                // The host accepts only Checked and Pushed, and only while a dealt car is
                // unresolved.
                var spot = message.Kind == RoadsideMessageKind.Checked ? CarSpot.Hood
                    : message.Kind == RoadsideMessageKind.Pushed ? CarSpot.Trunk : CarSpot.Neither;
                if (spot == CarSpot.Neither || !_dealt || _resolved) return;

                // Only where this machine sees the player at that spot.
                if (AtSpotOnHost(sender, spot)) Settle(sender, spot);
                else Log.Info("player " + sender + " asked from the " + (spot == CarSpot.Trunk ? "trunk" : "hood")
                    + ", but is not there by this machine's view");
                return;
            }

            switch (message.Kind)
            {
                // Live shows the car on the guest and starts its watch; Resolved shows the car for
                // a copy outcome too, so a guest who joined late still sees it, then stops the
                // hazards and puts the phone back.
                case RoadsideMessageKind.Live:
                    PutCarOnRoadHere();
                    StartWatching();
                    break;
                case RoadsideMessageKind.Resolved:
                    if (message.Outcome == RoadsideOutcome.Copy) PutCarOnRoadHere();
                    StopBlinking(); PutPhoneBack(); _callId = null;
                    ShowHere(message.Outcome, message.Checker);
                    break;
                // Ring carries the 1-based call number in Checker; 0 or a number out of range
                // leaves the guest with no call id.
                case RoadsideMessageKind.Ring:
                    _callId = message.Checker >= 1 && message.Checker <= Roadside.CallIds.Count
                        ? Roadside.CallIds[message.Checker - 1] : null;
                    break;
                // Look carries the encoded look in Checker; a value that does not decode is
                // ignored.
                case RoadsideMessageKind.Look:
                    if (!RoadsideLook.TryDecodeLook(message.Checker, out var look)) break;
                    PutCarOnRoadHere();
                    ApplyLook(look);
                    break;
                // Every guest receives Read; only the one it names shows the card.
                case RoadsideMessageKind.Read:
                    if (message.Checker == GameRefs.LocalPlayerId) ShowReading();
                    break;
            }
        }

        // Guest. The broken-down car shows on this machine too.
        private static void PutCarOnRoadHere()
        {
            var gameObject = Telephone.Instance == null ? null : Telephone.Instance.carBrokenDown;
            // Only switched on; never switched off here.
            if (gameObject != null && !gameObject.activeSelf) gameObject.SetActive(true);
        }

        // A guest arriving mid-night is told what is already decided.
        private void OnGuestGreeted(Fusion.PlayerRef player)
        {
            // A late guest is sent the car and its look while it is unresolved, or a copy outcome
            // once resolved; a resolved trap or stranded car sends nothing.
            if (!GameRefs.IsHost || !_dealt) return;
            if (!_resolved)
            {
                if (_channel != null) _channel.SendToPlayer(player, WireMessageId.Roadside,
                    new RoadsideMessage(RoadsideMessageKind.Live, RoadsideOutcome.Trap, -1).Encode());
                if (_extraTonight && _channel != null)
                    _channel.SendToPlayer(player, WireMessageId.Roadside,
                        new RoadsideMessage(RoadsideMessageKind.Look, RoadsideOutcome.Trap,
                            _look.EncodeLook()).Encode());
            }
            else if (_outcome == RoadsideOutcome.Copy)
            {
                if (_channel != null) _channel.SendToPlayer(player, WireMessageId.Roadside,
                    new RoadsideMessage(RoadsideMessageKind.Resolved, _outcome, -1).Encode());
            }
        }

        // Whether this machine sees the player at that spot, with some slack.
        private bool AtSpotOnHost(int playerId, CarSpot spot)
        {
            var players = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
            // No players or no frame means the player is not seen at the spot.
            if (players == null || !TryFrame(out var origin, out var right, out var forward)) return false;
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null || player.Object == null) continue;
                // The first player whose input authority matches the id decides the answer;
                // CarSpots.Where uses the body position with ReachSlack added.
                if (player.Object.InputAuthority.PlayerId != playerId) continue;
                var offset = player.transform.position - origin;
                return CarSpots.Where(Vector3.Dot(offset, right), Vector3.Dot(offset, forward),
                    _halfLength, _halfWidth, ReachSlack) == spot;
            }
            return false;
        }

        private float NearestPlayer()
        {
            var players = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
            var nearest = float.PositiveInfinity;
            // Infinity when nothing can be measured, so the wait is not started.
            if (players == null || !TryFrame(out var origin, out _, out _)) return nearest;
            for (var i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                    nearest = Math.Min(nearest, Flat(players[i].transform.position - origin).magnitude);
            }
            return nearest;
        }

        private static InteractManager Interact()
        {
            // The local player's interact manager, or null when there is no local player yet.
            return ClientPlayer.Instance == null || ClientPlayer.Instance.playerMan == null
                ? null : ClientPlayer.Instance.playerMan.interactMan;
        }

        private static Transform Car()
        {
            // The car counts as present only while its disappear animator's object is active in
            // the hierarchy.
            var animator = ChaseWhenNear.Instance == null ? null : ChaseWhenNear.Instance.carDisappearAnim;
            return animator != null && animator.gameObject.activeInHierarchy ? animator.transform : null;
        }

        /// <summary>
        /// Measures the car from its mesh collider, or keeps the usual half-sizes of 2.78 by 1.23 m
        /// when it cannot.
        /// </summary>
        private void ReadBody(Transform car)
        {
            _body = car.Pointer;
            _bodyTransform = null;
            _meshMiddle = Vector3.zero;
            // The usual size, for a car whose body cannot be measured.
            _halfLength = 2.78f;
            _halfWidth = 1.23f;

            var collider = car.GetComponentInChildren<MeshCollider>(true);
            var mesh = collider == null ? null : collider.sharedMesh;
            // The collider search includes inactive children.
            if (mesh == null) { Log.Info("the car has no mesh to measure, so its ends are the usual size"); return; }

            var bounds = mesh.bounds;
            var scale = collider.transform.lossyScale;
            // Half-length is the mesh's z extent times the collider's z scale; for example, an
            // extent of 2.0 at scale 1.5 gives 3.0 m.
            var length = bounds.extents.z * Math.Abs(scale.z);
            var width = bounds.extents.x * Math.Abs(scale.x);
            // Half-sizes must be over 0.5 and 0.3 m and at most 10 and 5 m; the negated
            // comparisons also reject NaN.
            if (!(length > 0.5f) || !(width > 0.3f) || length > 10f || width > 5f)
            {
                Log.Info("the car's mesh measures " + length.ToString("0.00", CultureInfo.InvariantCulture)
                    + " by " + width.ToString("0.00", CultureInfo.InvariantCulture)
                    + " m half, so its ends are the usual size");
                return;
            }

            _bodyTransform = collider.transform;
            _meshMiddle = bounds.center;
            _halfLength = length;
            _halfWidth = width;
            Log.Verbose("the car measures " + (2f * length).ToString("0.00", CultureInfo.InvariantCulture)
                + " m long and " + (2f * width).ToString("0.00", CultureInfo.InvariantCulture) + " m wide");
        }

        /// <summary>
        /// Drops height so distances are measured on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        private KeyCode Key(InteractManager interact)
        {
            // Read once per scene and kept; a pref that maps to None is read again on each call.
            if (_key == KeyCode.None) _key = interact.ConvertStringToKeyCode(PlayerPrefs.GetString(InteractKeybind));
            return _key;
        }

        /// <summary>
        /// Shared by all instances and cleared in Forget, so a scene's text is looked up at most
        /// once per key.
        /// </summary>
        private static readonly Dictionary<string, string> Prompts =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static string Prompt(string key)
        {
            string cached;
            // On a cache miss the text is fetched from JSONAccess and cached.
            if (Prompts.TryGetValue(key, out cached)) return cached;

            var access = JSONAccess.Instance;
            if (access == null)
            {
                // Never cached: a later call may find the text.
                return key;
            }

            // Whatever GetMiscText returns is cached for the key.
            cached = access.GetMiscText(InteractPrompts, key);
            Prompts[key] = cached;
            return cached;
        }

        private void Draw(InteractManager interact, string text, float fill)
        {
            // The prompt text is written only when it changes; fill below 0 hides the hold text,
            // and the ring shows only for fill above 0.
            _shown = true;
            SetShown(interact.promptObj, true);
            if (interact.promptText != null && !string.Equals(_drawn, text, StringComparison.Ordinal))
            {
                interact.promptText.text = text;
                _drawn = text;
            }

            SetShown(interact.holdText, fill >= 0f);

            var ring = interact.completingTaskFillAmount;
            if (ring != null)
            {
                SetShown(ring.gameObject, fill > 0f);
                // The ring's fill never goes below zero, even for the -1 used by result cards.
                ring.fillAmount = Math.Max(0f, fill);
            }
        }

        private static void SetShown(GameObject thing, bool shown)
        {
            // Only switches when the state differs.
            if (thing != null && thing.activeSelf != shown) thing.SetActive(shown);
        }

        private void Hide(InteractManager interact)
        {
            // Only a prompt this module drew is hidden; its record is cleared even when the
            // objects are left on.
            if (!_shown || interact == null) return;
            _shown = false;
            _drawn = null;

            // Never switch something off that belongs to anyone else's prompt.
            if (interact.curInteractable != null) return;

            // The prompt, hold text and ring are each switched off when present.
            if (interact.promptObj != null) interact.promptObj.SetActive(false);
            if (interact.holdText != null) interact.holdText.SetActive(false);
            if (interact.completingTaskFillAmount != null) interact.completingTaskFillAmount.gameObject.SetActive(false);
        }

        private static List<string> Tokens(CurrentDayManager day)
        {
            // A managed copy of the occurrence list; a missing list gives an empty one.
            var list = day.listOfOccurrences;
            var tokens = new List<string>(list == null ? 0 : list.Count);
            for (var i = 0; i < (list == null ? 0 : list.Count); i++) tokens.Add(list[i]);
            return tokens;
        }

        private static List<bool> Copies(CurrentDayManager day)
        {
            var list = day.todaysNpcs;
            var copies = new List<bool>(list == null ? 0 : list.Count);
            // One flag per customer, in the same order as todaysNpcs.
            for (var i = 0; i < (list == null ? 0 : list.Count); i++) copies.Add(IsCopy(list[i]));
            return copies;
        }

        private static bool IsCopy(Npc npc)
        {
            if (npc == null) return false;
            // The prefab's browse behaviour, inactive children included, decides first; the npc's
            // own flag is used only when the prefab has none.
            var browse = npc.prefab == null ? null : npc.prefab.GetComponentInChildren<StoreBrowseBehaviour>(true);
            return browse != null ? browse.isDoppelganger : npc.isDoppelganger;
        }

        /// <summary>
        /// Sixteen lowercase hex digits of the seed name the night in the counted-night pref.
        /// </summary>
        private string TonightKey() { return _seed.ToString("x16", CultureInfo.InvariantCulture); }

        // A night already counted reads the count from before it.
        private int DryNights()
        {
            // Example: the dry count is 2 and tonight is not counted, so 2 is used; CountTonight
            // then stores 2 as the before value and marks tonight, so dealing the same night again
            // still reads 2.
            return PlayerPrefs.GetString(CountedPref, string.Empty) == TonightKey()
                ? PlayerPrefs.GetInt(DryBeforePref, 0) : PlayerPrefs.GetInt(DryPref, 0);
        }

        private void CountTonight()
        {
            var tonight = TonightKey();
            // Only the first resolution of a night moves the dry count.
            if (PlayerPrefs.GetString(CountedPref, string.Empty) == tonight) return;
            var dry = PlayerPrefs.GetInt(DryPref, 0);
            PlayerPrefs.SetInt(DryBeforePref, dry);
            // The new count comes from DryAfter given the final outcome, which may have been
            // changed from trap to stranded by SpringOrStandDown.
            PlayerPrefs.SetInt(DryPref, Roadside.DryAfter(dry, _outcome));
            PlayerPrefs.SetString(CountedPref, tonight);
        }

        private void Forget()
        {
            // A new scene loads a new CurrentDayManager; nothing of the last night's car carries over.
            StopHostTick();
            StopWatching(sceneGoing: true);

            // The roll is stopped without fading, and the engine reference is dropped.
            if (_rolling) { _rolling = false; OvertimeDriver.Remove(_roll, null); }
            _engine = null;

            DropHeldSpawnPoints();
            _dealt = false;
            _resolved = false;
            _springing = false;
            _trapOut = false;
            _huntEndedAt = -1f;
            _copyArmed = false;
            _wait.Reset();
            _secondLineAt = -1f;
            _thanksId = null;
            _key = KeyCode.None;
            _holdingAt = CarSpot.Neither;
            _body = IntPtr.Zero;
            _bodyTransform = null;

            StopBlinking();
            _extraRung = false;
            _extraDone = false;
            _phoneWaits = 0;
            _extraTonight = false;
            _phoneReady = false;
            _answeredTonight = false;
            StopStandIn();
            _callId = null;
            var phone = Telephone.Instance;
            // The phone's chat index in the new scene becomes where the car's call starts; with no
            // phone it is 1.
            _freshChatIndex = phone == null ? 1 : phone.curChatIndex;

            // Prompt text is read again in each scene.
            Prompts.Clear();
        }

        // ------------------------------------------------------------------
        // Host. Whether tonight gets its own car, and where in the night it rings.
        // ------------------------------------------------------------------

        private void PlaceCar(CurrentDayManager day)
        {
            // Host only, and not while the day manager still waits on a network spawn.
            if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn) return;
            var list = day.listOfOccurrences;
            var save = SaveManager.Instance;
            // The same list on the same night has been handled already, so a second SetUpDay does
            // not insert the car again.
            if (list == null || save == null || (list.Pointer == _extraList && day.curDay == _extraNight)) return;

            // The record is taken before any reason to stop, so a night without a car is also not
            // reconsidered.
            _extraList = list.Pointer;
            _extraNight = day.curDay;
            _extraRank = -1;
            _extraRung = false;
            _extraDone = false;
            _phoneWaits = 0;

            var night = day.curDay;
            var endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
            // No car of its own on story nights 0 and 1.
            if (!endless && night <= 1) return;

            var why = WhyNoCarsTonight(endless);
            var saveSeed = StoryVarietyModule.SaveSeed(save);
            var slot = SaveManager.CurrentSaveSlot;
            var seed = StorySeed.ForSave(saveSeed, slot);
            var calls = RoadsideNights.Parse(_config.GetChoice("45 Story Variety", "Roadside Calls"));
            if (why != null)
            {
                // Logged only when the Roadside Calls choice parses to something other than the
                // default value.
                if (calls != default(RoadsideCalls))
                    Log.Info("night " + night + ": no car on the road tonight, because " + why);
                return;
            }

            // The facts tell whether a set piece uses the road tonight and whether a blood moon
            // night still owes an introduction; Decide weighs them with the nights that had a car
            // before.
            var facts = new RoadsideNightFacts
            {
                Night = night,
                Endless = endless,
                RoadSetPiece = !endless && SetPiecesRun() && RoadsideNights.UsesTheRoad(SetPieceSchedule.On(seed, night)),
                DementedIntroduction = RoadsideNights.BloodMoon(night, endless) && DementedOwed(night, endless),
                JackIntroduction = RoadsideNights.BloodMoon(night, endless) && JackOwed(night, endless)
            };
            // Decide gets the seed, the calls choice, these facts and the slot's recorded car
            // nights.
            var decision = RoadsideNights.Decide(seed, calls, facts,
                RoadsideNights.ReadNights(PlayerPrefs.GetString(NightsKey(), string.Empty), seed));
            if (!decision.Car)
            {
                if (calls != default(RoadsideCalls))
                    Log.Info("night " + night + ": no car on the road tonight, because " + decision.Why);
                return;
            }

            var tokens = Tokens(day);
            var nightSeed = StorySeed.For(saveSeed, slot, night);
            // Place picks an index in the tokens for the car's beat from the night seed; -1 means
            // no beat fits.
            var at = RoadsideNights.Place(tokens, night, endless, nightSeed);
            if (at < 0)
            {
                Log.Info("night " + night + ": a car was due (" + decision.Why + ") but the night has no beat for it");
                return;
            }

            // Rank is the number of EVENT tokens before the chosen index, counted before the
            // insert; for example, tokens A, EVENT, B with the car at 3 give rank 1.
            var rank = 0;
            for (var i = 0; i < at; i++)
            {
                if (tokens[i] == "EVENT") rank++;
            }
            // The extra EVENT goes into the game's own list, so the night now has one more event
            // beat.
            list.Insert(at, "EVENT");
            _extraRank = rank;
            Log.Info("night " + night + ": the broken-down car rings on beat " + at + " of " + list.Count
                + " (" + decision.Why + ")");
        }

        private string WhyNoCarsTonight(bool endless)
        {
            // Returns the reason no car may come tonight, or null when it may.
            if (!_config.GetBool("45 Story Variety", "Roadside Choices")) return "Roadside Choices is off";
            // In endless mode the chosen level must be Full or Auto; on a story night tonight's
            // level must be Full.
            if (endless)
            {
                var level = StoryVarietyModule.LevelChosen;
                if (level != StoryVarietyLevel.Full && level != StoryVarietyLevel.Auto)
                    return "Story Variety is " + StoryVariety.ChoiceFor(level) + " and the car needs Full";
                return null;
            }
            if (StoryVarietyModule.LevelTonight != StoryVarietyLevel.Full)
                return (StoryVarietyModule.NotFullTonight ?? "Story Variety is not Full tonight") + ", and the car needs Full";
            return null;
        }

        private bool SetPiecesRun()
        {
            // Both the New Content and Set Pieces settings must be on.
            return _config.GetBool("00 Overtime", "New Content") && _config.GetBool("45 Story Variety", "Set Pieces");
        }

        private static bool DementedOwed(int night, bool endless)
        {
            // True on story nights after 5 while the slot's SpawnedDemented flag is not 1.
            return !endless && night > 5 && !SlotPref("SpawnedDemented");
        }

        private static bool JackOwed(int night, bool endless)
        {
            // True on story nights after 8 while the slot's SpawnedJackInTheBox flag is not 1.
            return !endless && night > 8 && !SlotPref("SpawnedJackInTheBox");
        }

        private static bool SlotPref(string key)
        {
            // Slot flags are stored as the slot number followed by the key, holding 1 once set.
            return PlayerPrefs.GetInt(SaveManager.CurrentSaveSlot.ToString(CultureInfo.InvariantCulture) + key, 0) == 1;
        }

        private static string NightsKey()
        {
            return NightsPref + SaveManager.CurrentSaveSlot.ToString(CultureInfo.InvariantCulture);
        }

        // The index of tonight's own car among the night's events, or -1.
        private int ExtraIndex(CurrentDayManager day, IReadOnlyList<string> tokens)
        {
            // Nothing is looked for on another night or when no car was placed.
            if (_extraRank < 0 || day.curDay != _extraNight) return -1;
            var rank = 0;
            for (var i = 0; i < tokens.Count; i++)
            {
                // EVENT beats that EventRollerModule reports as placed are skipped, and the car's
                // beat is the one whose rank among the rest matches _extraRank.
                if (tokens[i] != "EVENT" || EventRollerModule.Placed(day, i)) continue;
                if (rank++ == _extraRank) return i;
            }
            return -1;
        }

        // Host. The car's own beat rings the phone instead of running an ordinary event.
        private bool FireCar(CurrentDayManager day)
        {
            // Returning true lets the game run the beat as an ordinary event: any case that is not
            // the car's due beat on the host.
            if (day == null || !GameRefs.IsHost || _extraRank < 0 || _extraRung || _extraDone
                || day.curDay != _extraNight) return true;
            var tokens = Tokens(day);
            // curOccurrence has already moved past the beat being run, so the due beat is the one
            // before it.
            var due = day.curOccurrence - 1;
            if (due < 0 || ExtraIndex(day, tokens) != due) return true;

            var phone = Telephone.Instance;
            var hunt = GameRefs.Hunt;
            var events = EventManager.Instance;
            var ringing = events != null && events.phoneRingingSfx != null && events.phoneRingingSfx.activeSelf;
            // The phone counts as busy when missing, ringing, or in the middle of another caller's
            // call.
            var phoneBusy = phone == null || ringing || (!string.IsNullOrEmpty(phone.whosCalling) && !phone.telephoneDone);
            var huntOn = hunt != null && hunt.huntInProgress;
            var endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
            var owed = DementedOwed(day.curDay, endless) || JackOwed(day.curDay, endless);
            // WhyNotNow gives the reason the car cannot come on this beat, or null; the wait on
            // players adds its own reason.
            var why = RoadsideNights.WhyNotNow(tokens, day.curOccurrence, huntOn, phoneBusy, owed);
            var waiting = WaitModule.CountingDown;
            if (why == null && waiting) why = "everybody was still being waited on";

            // A busy phone or a wait puts the beat off by PhoneWaitSeconds, at most PhoneWaits
            // times, but not during a hunt or when a hunt is too close; returning false skips the
            // game's own run of the beat.
            if ((phoneBusy || waiting) && !huntOn && _phoneWaits < PhoneWaits
                && !RoadsideNights.HuntTooClose(tokens, day.curOccurrence))
            {
                _phoneWaits++;
                day.Invoke(ActuallyDoEvent, PhoneWaitSeconds);
                return false;
            }

            // A ring needs the phone, its car object and the event manager.
            if (why == null && (phone == null || phone.carBrokenDown == null || events == null))
                why = "the scene has no phone or no car";

            // When the car stays away its beat is finished and the night moves on after half a
            // second.
            if (why != null)
            {
                Log.Info("night " + day.curDay + ": the broken-down car stayed away, because " + why);
                FinishExtra();
                day.Invoke(CompleteOccurrence, 0.5f);
                return false;
            }

            var save = SaveManager.Instance;
            var saveSeed = StorySeed.ForSave(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot);
            // The night is recorded in the slot's history before the ring, so later nights'
            // decisions see it.
            PlayerPrefs.SetString(NightsKey(),
                RoadsideNights.WriteNight(PlayerPrefs.GetString(NightsKey(), string.Empty), saveSeed, day.curDay));
            var nightSeed = StorySeed.For(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, day.curDay);
            // The look is dealt from the night seed, knowing whether the party's people are held;
            // a call whose dialogue does not exist is dropped to call 0 with the same paint and
            // lights.
            var held = _channel != null && _channel.WhyPackPeopleAreHeld() != null;
            _look = RoadsideLook.Deal(nightSeed, held);
            if (_look.Call > 0 && !GameText.HasDialogue(_look.CallId))
                _look = new RoadsideLook(_look.Paint, _look.Lights, 0);

            _extraRung = true;
            _extraTonight = true;
            // Call 0 leaves no call id, so SayCallLine lets the phone's own dialogue run.
            _callId = _look.Call > 0 ? _look.CallId : null;
            if (_channel != null) _channel.Broadcast(WireMessageId.Roadside,
                new RoadsideMessage(RoadsideMessageKind.Ring, RoadsideOutcome.Trap, _look.Call).Encode());
            Overtime.Core.Diagnostics.Doing("roadside car rings on night " + day.curDay);
            // This RPC rings the phone, and its patch then readies the phone on each machine it
            // runs on.
            events.Rpc_SpawnChasingNathan();
            NightPlanModule.Note("the phone rang (" + _look.CallId + ")");
            Log.Info("night " + day.curDay + ": the phone rings about a car down the road (" + _look.CallId + ")");
            return false;
        }

        private bool HoldingThePhone()
        {
            var day = CurrentDayManager.Instance;
            // False on another night, with no car placed, or once the car's beat is done.
            if (_extraRank < 0 || _extraDone || day == null || day.curDay != _extraNight) return false;
            if (_extraRung) return true;
            return ExtraIndex(day, Tokens(day)) == day.curOccurrence - 1;
        }

        private void FinishExtra()
        {
            // Marks the car's beat finished and clears the call id, so later phone dialogue is the
            // game's own.
            _extraDone = true;
            _callId = null;
        }

        // The phone is readied for the car's call, and what it held is kept to put back.
        private void OnCallRings()
        {
            var day = CurrentDayManager.Instance;
            var phone = Telephone.Instance;
            // Readied only once, and never on story nights 0 and 1, which have no car of their
            // own.
            if (day == null || phone == null || _phoneReady || (!day.endlessMode && day.curDay <= 1)) return;

            _phoneReady = true;
            // The phone's own state is saved, then it is set to start the car's call from the
            // scene's first chat index.
            _savedDone = phone.telephoneDone;
            _savedChatIndex = phone.curChatIndex;
            _savedCaller = phone.whosCalling;
            phone.telephoneDone = false;
            phone.curChatIndex = _freshChatIndex;
            phone.whosCalling = "CarBrokenDown";

            if (GameRefs.IsHost && _answeredTonight && _channel != null && !_channel.EveryGuestHasOvertime()
                && !_standingIn)
            {
                _standingIn = true;
                _standInFor = -1;
                OvertimeDriver.AddSlow(_standIn);
            }
        }

        // Host. A guest without the mod at the phone gets it picked up for them.
        private void StandInTick()
        {
            var phone = Telephone.Instance;
            var players = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
            if (!GameRefs.IsHost || phone == null || players == null || _channel == null || phone.telephoneDone
                || !string.Equals(phone.whosCalling, "CarBrokenDown", StringComparison.Ordinal))
            {
                StopStandIn();
                return;
            }

            var candidates = new List<PhonePlayer>(players.Count);
            var byId = new Dictionary<int, PlayerManager>();
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // Only live, standing remote players count; the host's own player is left out.
                if (!GameRefs.IsLive(player) || player.downed || player.Object == null
                    || player.Object.HasInputAuthority) continue;
                var id = player.Object.InputAuthority.PlayerId;
                var body = player.transform;
                byId[id] = player;
                candidates.Add(new PhonePlayer(id, _channel.SaidHello(id),
                    body.position.x, body.position.z, body.forward.x, body.forward.z));
            }

            var at = phone.transform.position;
            // PhoneStandIn.Who picks the player at the phone, or -1; the same player must be
            // picked for 0.6 s of game time before the host acts.
            var who = PhoneStandIn.Who(candidates, at.x, at.z, true);
            var now = Time.time;
            if (who < 0 || who != _standInFor)
            {
                _standInFor = who;
                _standInSince = now;
                return;
            }
            if (now - _standInSince < 0.6) return;

            StopStandIn();
            Log.Info("player " + who + " went to the phone for the car, and theirs was answered tonight already"
                + " with no Overtime to ready it, so the host picked up for them");
            // The host interacts with the phone as that player.
            phone.Interact(byId[who]);
        }

        private void StopStandIn()
        {
            if (_standingIn)
            {
                _standingIn = false;
                OvertimeDriver.RemoveSlow(_standIn);
            }
            // Cleared even when not standing in, so the next start times from scratch.
            _standInFor = -1;
        }

        private void PutPhoneBack()
        {
            var phone = Telephone.Instance;
            // Put back only once, and only what OnCallRings saved.
            if (!_phoneReady || phone == null) return;
            _phoneReady = false;
            phone.telephoneDone = _savedDone;
            phone.curChatIndex = _savedChatIndex;
            phone.whosCalling = _savedCaller;
        }

        // The car's call speaks its own lines.
        private bool SayCallLine(Telephone phone)
        {
            // Returning true lets the phone speak its own dialogue: no call id, no phone, or
            // another caller.
            if (_callId == null || phone == null
                || !string.Equals(phone.whosCalling, "CarBrokenDown", StringComparison.Ordinal)) return true;
            var speaking = SpeakingManager.Instance;
            if (speaking == null) return true;
            // Each run speaks the call's node at the current chat index and moves the index on;
            // returning false skips the phone's own line.
            speaking.AddChatLogNode(_callId, DialoguePrefix + phone.curChatIndex.ToString(CultureInfo.InvariantCulture));
            phone.curChatIndex++;
            return false;
        }

        private void ApplyLook(RoadsideLook look)
        {
            var car = Car();
            if (car == null) return;

            // Paint 0, or a number past the table, keeps the car's own colour.
            if (look.Paint > 0 && look.Paint < RoadsideLook.Paints.Count)
            {
                var collider = car.GetComponentInChildren<MeshCollider>(true);
                var renderer = collider == null ? null : collider.GetComponent<MeshRenderer>();
                var material = renderer == null ? null : renderer.sharedMaterial;
                // The colour is set through a property block on the renderer, so the shared
                // material is not changed for other objects.
                if (material != null && material.HasProperty("_BaseColor"))
                {
                    var paint = RoadsideLook.Paints[look.Paint];
                    var block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block);
                    block.SetColor("_BaseColor", new Color(paint.Item2, paint.Item3, paint.Item4, 1f));
                    renderer.SetPropertyBlock(block);
                }
            }

            // The default lights value keeps the car's lights as they are; any other value turns
            // every light off first.
            if (look.Lights == default(RoadsideLights)) return;

            foreach (var light in car.GetComponentsInChildren<Light>(true))
            {
                if (light != null) light.enabled = false;
            }

            // Hazards then blink on the slow tick, started only once.
            if (look.Lights == RoadsideLights.Hazards && !_blinking)
            {
                _blinking = true;
                _blinkStart = Time.realtimeSinceStartup;
                OvertimeDriver.AddSlow(_blink);
            }
        }

        private void Blink()
        {
            var car = Car();
            // The blinking stops once the car is gone.
            if (car == null) { StopBlinking(); return; }

            var on = RoadsideLook.HazardOn(Time.realtimeSinceStartup - _blinkStart);
            // Only point lights blink, and each is switched only when its state differs; other
            // lights stay off.
            foreach (var light in car.GetComponentsInChildren<Light>(true))
            {
                if (light != null && light.type == LightType.Point && light.enabled != on) light.enabled = on;
            }
        }

        private void StopBlinking()
        {
            // Only a running blink is removed.
            if (!_blinking) return;
            _blinking = false;
            OvertimeDriver.RemoveSlow(_blink);
        }

        /// <summary>
        /// After the car-on-road RPC, the host deals the outcome.
        /// </summary>
        [HarmonyPatch(typeof(Telephone), "Rpc_CarBrokenDownEvent")]
        internal static class CarOnRoadPatch
        {
            private static void Postfix() { if (_live != null) _live.OnCarOnRoad(); }
        }

        /// <summary>
        /// A false return from LetChaseStart skips the chase start.
        /// </summary>
        [HarmonyPatch(typeof(ChaseWhenNear), "Rpc_StartChase")]
        internal static class ChasePatch
        {
            private static bool Prefix(ChaseWhenNear __instance)
            {
                return _live == null || _live.LetChaseStart(__instance);
            }
        }

        /// <summary>
        /// On the host, the end of a chase gives back a trap's threat slot.
        /// </summary>
        [HarmonyPatch(typeof(ChaseWhenNear), "Rpc_EndChase")]
        internal static class ChaseEndPatch
        {
            private static void Postfix() { if (GameRefs.IsHost && _live != null) _live.ChaseEnded(); }
        }

        /// <summary>
        /// On the host, the end of a hunt is timed for the threat check.
        /// </summary>
        [HarmonyPatch(typeof(StoreManager), "Rpc_EndHunt")]
        internal static class HuntEndPatch
        {
            private static void Postfix() { if (GameRefs.IsHost && _live != null) _live.HuntEnded(); }
        }

        /// <summary>
        /// Swaps the store's spawn points in before a copy spawns and puts them back right after.
        /// </summary>
        [HarmonyPatch(typeof(CurrentDayManager), "ActuallySpawnNPC")]
        internal static class CustomerSpawnPatch
        {
            private static void Prefix(CurrentDayManager __instance)
            {
                if (_live != null) _live.BeforeCustomerSpawns(__instance);
            }

            private static void Postfix() { if (_live != null) _live.AfterCustomerSpawns(); }
        }

        /// <summary>
        /// Each loaded scene starts the module fresh.
        /// </summary>
        [HarmonyPatch(typeof(FusionNetworkManager), "OnSceneLoadDone")]
        internal static class SceneReadyPatch
        {
            private static void Postfix() { if (_live != null) _live.Forget(); }
        }

        /// <summary>
        /// High priority makes this postfix run before lower-priority postfixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
        internal static class NightBuiltPatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(CurrentDayManager __instance)
            {
                if (_live != null) _live.PlaceCar(__instance);
            }
        }

        /// <summary>
        /// The car's beat replaces the ordinary event when FireCar returns false.
        /// </summary>
        [HarmonyPatch(typeof(CurrentDayManager), "ActuallyDoEvent")]
        internal static class EventDuePatch
        {
            private static bool Prefix(CurrentDayManager __instance)
            {
                return _live == null || _live.FireCar(__instance);
            }
        }

        /// <summary>
        /// Readies the phone each time this RPC runs.
        /// </summary>
        [HarmonyPatch(typeof(EventManager), "Rpc_SpawnChasingNathan")]
        internal static class CallRingsPatch
        {
            private static void Postfix() { if (_live != null) _live.OnCallRings(); }
        }

        [HarmonyPatch(typeof(Telephone), "Rpc_ActuallyInteract")]
        internal static class AnsweredPatch
        {
            private static void Postfix()
            {
                if (_live != null && GameRefs.IsHost)
                {
                    _live._answeredTonight = true;
                    _live.StopStandIn();
                }
            }
        }

        /// <summary>
        /// The car's call lines replace the phone's own dialogue when SayCallLine returns false.
        /// </summary>
        [HarmonyPatch(typeof(Telephone), "RunDialogue")]
        internal static class DialoguePatch
        {
            private static bool Prefix(Telephone __instance)
            {
                return _live == null || _live.SayCallLine(__instance);
            }
        }
    }
}
