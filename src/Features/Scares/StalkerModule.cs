/*
 * Runs a scripted chaser scare on the host and shows its preview figure on guests. When a night is
 * set up, StartNight rolls a plan from the night's seed and the configured odds. The slow Tick
 * then waits for the due beat and for WhyHeld to return null, and BeginOwn stands a collider-less
 * copy of the chaser's model where a standing player has a clear line to it. When the preview time
 * is up, Come removes the figure and spawns the fake bus's chaser through the network manager.
 * Think takes the host's side of the chaser's updates, and Finish is the one teardown, which
 * broadcasts the end so guests drop their figure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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

namespace Overtime.Features.Scares
{
    /// <summary>
    /// A chaser turns up in the dark, stands where somebody working the
    /// night can see it, and comes.
    /// </summary>
    /// <remarks>
    /// On the host it asks whether the night is due to show one
    /// (Stalkers.Plan, on the night's seed), waits until the night has got
    /// far enough and nothing holds it, puts a figure somewhere a player can
    /// see it - inside among the aisles and the counter, outside on the
    /// hunt's own spawn points - and after a moment spawns the real chaser
    /// there. It leaves when it loses interest, is driven off, loses the
    /// crew or the hunt comes.
    /// </remarks>
    internal sealed partial class StalkerModule : ModuleBase
    {
        /// <summary>How often the host checks whether it is time.</summary>
        private const float LookEvery = 0.5f;

        /// <summary>How often it picks a target.</summary>
        private const float ThinkEvery = 0.25f;

        /// <summary>Eye height, as on the fake bus's monsters.</summary>
        private const float EyeHeight = 1.6f;

        /// <summary>How far away somebody can still see it.</summary>
        private const float SightReach = 50f;

        /// <summary>
        /// Shown by ShowGoneHint on the host when one of its own stalkers ends all clear, and on
        /// guests when a Gone message arrives with an empty From.
        /// </summary>
        private const string GoneHint = "They are gone. You are now safe.";
        /// <summary>
        /// Animator state name, hashed in Figure; an animator without this state on layer 0 is left
        /// as it is.
        /// </summary>
        private const string StandingState = "Statue Standing";

        /// <summary>
        /// Set in Apply and cleared in Revert; the static patch classes reach the instance only
        /// through this field and do nothing while it is null.
        /// </summary>
        private static StalkerModule _live;

        /// <summary>
        /// Set while our own chaser is being ended, so the car chasers' end
        /// does not run with it.
        /// </summary>
        private static bool _endingOurs;

        /// <summary>
        /// Read each time On and Odds are evaluated, so a changed setting counts from the next
        /// check on.
        /// </summary>
        private readonly OvertimeConfig _config;
        /// <summary>
        /// The Tick delegate is created once and held, so the same instance is passed to AddSlow
        /// and RemoveSlow.
        /// </summary>
        private readonly System.Action _tick;

        /// <summary>
        /// Taken from ChannelModule.Live in Apply; Send does nothing while it is null.
        /// </summary>
        private ChannelModule _channel;
        /// <summary>
        /// Starts at -1 so the first StartNight can never match it and skip the set-up.
        /// </summary>
        private int _night = -1;
        /// <summary>
        /// Scene handle of the night that was set up; together with _night it lets StartNight
        /// ignore repeat calls for the same day in the same scene.
        /// </summary>
        private int _scene;
        private bool _endless;
        /// <summary>
        /// Built by StorySeed.For from the save's story seed, the slot and the night; the plan, the
        /// spot pick and every chase length are derived from it.
        /// </summary>
        private ulong _nightSeed;
        /// <summary>
        /// The first earlier night n whose following night n+1 had hunts sent, or 0 when there was
        /// none.
        /// </summary>
        private int _firstHuntNight;
        /// <summary>
        /// When non-null, this reason forces tonight's chance to 0 and is logged in place of the
        /// plan.
        /// </summary>
        private string _whyNotTonight;
        /// <summary>
        /// Hunts already sent for this night; its count feeds ThreatLedger.Met in Moment.
        /// </summary>
        private IReadOnlyList<int> _sent = Array.Empty<int>();
        /// <summary>
        /// The current plan; ComeBack replaces it under chaos after a stalker of our own has gone.
        /// </summary>
        private StalkerNightPlan _plan;
        /// <summary>
        /// True means nothing is waiting to come, so Tick stops looking; it starts true so nothing
        /// comes before the first night is set up.
        /// </summary>
        private bool _planDone = true;
        /// <summary>
        /// Time.time of the last hazard lights seen this night, or -1 for none; HuntRunning
        /// compares it with _huntEndedAt.
        /// </summary>
        private float _huntStartedAt = -1f;
        private float _huntEndedAt = -1f;
        /// <summary>
        /// How many come-backs have been planned this night; it keys both ChaosDial.StalkerAgain
        /// and the label for the new chase length.
        /// </summary>
        private int _came;
        /// <summary>
        /// The last hold reason that was logged, so a reason repeated every LookEvery is logged
        /// only once.
        /// </summary>
        private string _held;

        /// <summary>The scene handle <see cref="_prefab"/> was found in, so a new night looks again.</summary>
        private int _prefabScene = -1;
        /// <summary>
        /// Time.time before which Tick does not check the plan again.
        /// </summary>
        private float _nextLook;
        /// <summary>
        /// Set once the fake bus starts its chase; it blocks any further stalker until StartNight
        /// resets it.
        /// </summary>
        private bool _fakeBus;
        /// <summary>
        /// Cached chaser prefab, valid only while _prefabScene matches the current scene handle.
        /// </summary>
        private GameObject _prefab;
        /// <summary>
        /// The single live stalker on the host, or null. Tick, Think, Shot and Finish all work on
        /// this one instance.
        /// </summary>
        private Stalker _stalker;
        /// <summary>
        /// The guest's copy of the preview figure, rebuilt from the Seen message.
        /// </summary>
        private GameObject _guestFigure;
        /// <summary>
        /// Raw network id of the spawned chaser as sent by the host; 0 means none.
        /// </summary>
        private uint _guestId;

        public StalkerModule(OvertimeConfig config) : base("Stalkers")
        {
            _config = config;
            // Stored once so that Apply and Revert hand OvertimeDriver the same delegate.
            _tick = Tick;
        }

        /// <summary>The running one, for whatever needs to force one.</summary>
        internal static StalkerModule Live
        {
            get { return _live; }
        }

        /// <summary>
        /// Each listed patch class forwards one game event to _live.
        /// </summary>
        protected override IEnumerable<Type> PatchTypes
        {
            get
            {
                return new[]
                {
                    typeof(NightStartPatch),
                    typeof(HazardPatch),
                    typeof(HuntEndPatch),
                    typeof(DayEndPatch),
                    typeof(BrainPatch),
                    typeof(StartPatch),
                    typeof(ShotPatch),
                    typeof(CarChaseEndPatch),
                    typeof(FakeBusPatch),
                };
            }
        }

        private bool On
        {
            // Both the global scare level and the Stalkers toggle must allow it.
            get { return _config.Scares != ScareLevel.Off && _config.GetBool("40 Scares", "Stalkers"); }
        }

        private int Odds
        {
            // A percentage, as it is printed with a "%" in the Apply log line.
            get { return _config.GetInt("40 Scares", "Stalker Odds"); }
        }

        /// <summary>
        /// Throws when the channel module is not loaded. Otherwise it registers the message handler
        /// and the slow tick before publishing _live, so a patch that sees _live finds everything
        /// wired.
        /// </summary>
        protected override void Apply()
        {
            _channel = ChannelModule.Live;
            if (_channel == null)
            {
                throw new InvalidOperationException("the channel is not loaded");
            }

            _channel.Handle(WireMessageId.Stalker, OnMessage);
            OvertimeDriver.AddSlow(_tick);
            _live = this;
            Log.Info("Stalkers is " + (On ? "on, odds " + Odds + "%" : "off"));
        }

        protected override void Revert()
        {
            // Unregisters in reverse; _live is cleared last so patches stop reaching this
            // instance.
            if (_channel != null)
            {
                _channel.Forget(WireMessageId.Stalker);
            }

            OvertimeDriver.RemoveSlow(_tick);
            _live = null;
        }

        /// <summary>One pass shortly after the night is laid out.</summary>
        private void StartNight(CurrentDayManager day)
        {
            // Repeat calls for the same day and scene return here; Force depends on this to reuse
            // an already prepared night.
            int scene = day.gameObject.scene.handle;
            if (day.curDay == _night && scene == _scene)
            {
                return;
            }

            // Ends any stalker left from the previous night before its state is overwritten.
            Vanish(StalkerEnd.NightOver);
            _night = day.curDay;
            _scene = scene;
            _huntStartedAt = -1f;
            _huntEndedAt = -1f;
            _fakeBus = false;
            _held = null;

            // The slot number as text is the prefix of the PlayerPrefs keys read below.
            int slot = SaveManager.CurrentSaveSlot;
            SaveManager save = SaveManager.Instance;
            int storySeed = StoryVarietyModule.SaveSeed(save);
            string prefix = slot.ToString(CultureInfo.InvariantCulture);
            // The night counts as endless when the day says so or when the slot's game mode is 1
            // or higher.
            _endless = day.endlessMode || SaveManager.GetGameMode(slot) >= 1;
            _nightSeed = StorySeed.For(storySeed, slot, _night);
            // Endless games keep their record of met hunts in PlayerPrefs; other games read it
            // from the save.
            HuntsMet met = _endless
                ? HuntsMet.Decode(PlayerPrefs.GetString(HarmlessTurnModule.EndlessMetKey(slot), string.Empty))
                : UnpredictHuntModule.Record(save);
            _sent = met.Sent(storySeed, _night);
            _firstHuntNight = 0;
            // Scans nights 1 to _night-1 and stops at the first night whose next night had hunts
            // sent. Example: if night 4 was the first with hunts and _night is 6, the loop stops
            // at night 3 and _firstHuntNight is 3.
            for (int night = 1; night < _night; night++)
            {
                if (met.Sent(storySeed, night + 1).Count > 0)
                {
                    _firstHuntNight = night;
                    break;
                }
            }

            // Returns a reason tonight cannot have a stalker, or null. It is given the save's hunt
            // count and whether the two special monsters have already spawned for this slot.
            _whyNotTonight = HarmlessTurns.WhyNotTonight(
                _night,
                _endless,
                save == null ? 0 : save.huntsDone,
                PlayerPrefs.GetInt(prefix + "SpawnedDemented", 0) == 1,
                PlayerPrefs.GetInt(prefix + "SpawnedJackInTheBox", 0) == 1,
                _sent);

            // The threat book is brought up for this day before the plan is rolled; WhyHeld and
            // BeginOwn later use the same book.
            ThreatBook.Tonight(day);
            // The chance is 0 when Stalkers is off or a reason holds; otherwise the chaos dial or
            // the normal table works it out from the night, mode, first hunt night and odds.
            double chance = !On || _whyNotTonight != null
                ? 0
                : ChaosState.On
                    ? ChaosDial.StalkerChance(_night, _endless, _firstHuntNight, Odds)
                    : Stalkers.Chance(_night, _endless, _firstHuntNight, Odds);
            // Deterministic for a given seed and chance, so the same save and night always roll
            // the same plan.
            _plan = Stalkers.Plan(_nightSeed, chance);
            // A plan that does not come is marked done at once, so Tick never looks.
            _planDone = !_plan.Comes;
            _came = 0;
            Log.Verbose("night " + _night + ": "
                + (_whyNotTonight
                ?? (!On
                    ? "Stalkers is off"
                    : "a stalker " + (_plan.Comes
                        ? "comes " + (_plan.DueShare * 100).ToString("0", CultureInfo.InvariantCulture) + "% of the way through the night"
                        : "does not come") + " (" + (chance * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%)")));
        }

        private void Tick()
        {
            if (!GameRefs.IsHost)
            {
                return;
            }

            float now = Time.time;
            // While a stalker exists, Tick only looks after it; planning resumes once Finish
            // clears _stalker.
            if (_stalker != null)
            {
                if (_stalker.Seen)
                {
                    // During the preview the figure keeps turning toward its witness until ComeAt,
                    // and then the real chaser is spawned.
                    Face(_stalker.Figure, PlayerTransform(_stalker.Witness));
                    if (now >= _stalker.ComeAt)
                    {
                        Come(_stalker, now);
                        return;
                    }
                }
                else if (_stalker.Chaser == null || !_stalker.Chaser.gameObject.activeInHierarchy)
                {
                    Finish(StalkerEnd.NightOver, "the chaser went out from under it", false);
                }

                return;
            }

            // Checks run at most every LookEvery (0.5 s), and only while a plan is pending.
            if (_planDone || now < _nextLook)
            {
                return;
            }

            _nextLook = now + LookEvery;
            CurrentDayManager day = CurrentDayManager.Instance;
            // Does nothing until the current day is the planned night and has its list of beats.
            if (day == null || day.curDay != _night || day.listOfOccurrences == null)
            {
                return;
            }

            // DueBeat turns the plan's share of the night into a beat index, and the stalker waits
            // until the night's current beat reaches it.
            if (day.curOccurrence < Stalkers.DueBeat(_plan.DueShare, day.listOfOccurrences.Count))
            {
                return;
            }

            if (!On)
            {
                _planDone = true;
                Log.Verbose("night " + _night + ": Stalkers was switched off before it came");
                return;
            }

            string held = WhyHeld(day, now);
            // A held stalker keeps its plan and is tried again on the next look.
            if (held != null)
            {
                if (_held != held)
                {
                    _held = held;
                    Log.Verbose("the stalker waits: " + held);
                }

                return;
            }

            // Marked done before placing, so a failed placement is not retried this night.
            _planDone = true;
            BeginOwn(day, now, _plan.PreviewSeconds, _plan.ChaseSeconds, false);
        }

        /// <summary>Why the chaser cannot come right now, or null.</summary>
        private string WhyHeld(CurrentDayManager day, float now)
        {
            // The threat ledger is asked first, then the fake bus, then the prefab; the first
            // reason found is returned.
            string why = ThreatBook.Tonight(day).WhyNot(Moment(day, now));
            if (why != null)
            {
                return why;
            }

            if (_fakeBus || (FakeBusEvent.Instance != null && FakeBusEvent.Instance.alreadyStartedChase))
            {
                return "the bus that is not the bus is here, and its chasers are this body";
            }

            // Prefab() also logs a warning while nothing is found.
            if (Prefab() == null)
            {
                return "the chaser is not in this scene";
            }

            return null;
        }

        /// <summary>
        /// How the room is, in the ledger's own terms.
        /// </summary>
        private ThreatMoment Moment(CurrentDayManager day, float now)
        {
            StoreManager store = StoreManager.Instance;
            bool huntRunning = HuntRunning();
            // The crew size is worked out from both the session's player count (0 without a valid
            // session) and the store's player list.
            int crew = HuntBudget.Crew(
                GameRefs.Runner?.SessionInfo != null && GameRefs.Runner.SessionInfo.IsValid ? GameRefs.Runner.SessionInfo.PlayerCount : 0,
                store == null || store.playerMans == null ? 0 : store.playerMans.Count);
            SaveManager save = SaveManager.Instance;
            bool huntsMet = ThreatLedger.Met(_endless, save == null ? 0 : save.huntsDone, _sent.Count);
            // The hunt-soon field is 0 when the hunt is this beat or the next and -1 otherwise;
            // the hunt end time is given only while no hunt is running.
            return new ThreatMoment(now, crew, huntRunning, HuntSoon(day) ? 0 : -1, huntRunning ? -1f : _huntEndedAt, huntsMet);
        }

        /// <summary>Whether a hunt is on right now.</summary>
        private bool HuntRunning()
        {
            StoreManager store = StoreManager.Instance;
            HuntManager hunt = GameRefs.Hunt;
            // Either the game's own hunt flags are enough, or the local timestamps below.
            if ((store != null && store.inHunt) || (hunt != null && hunt.huntInProgress))
            {
                return true;
            }

            // Running when hazard lights came after the last recorded hunt end. Example: started
            // at 100 and never ended (-1) gives true; ended at 180 gives false.
            return _huntStartedAt >= 0 && _huntStartedAt > _huntEndedAt;
        }

        /// <summary>True when the hunt is this beat or the next one.</summary>
        private static bool HuntSoon(CurrentDayManager day)
        {
            Il2CppSystem.Collections.Generic.List<string> occurrences = day?.listOfOccurrences;
            if (occurrences == null)
            {
                return false;
            }

            // Looks at the current beat and the one after it; Math.Max keeps a negative current
            // index from reading before the list. Example: curOccurrence 3 checks beats 3 and 4.
            for (int i = Math.Max(0, day.curOccurrence); i < occurrences.Count && i <= day.curOccurrence + 1; i++)
            {
                if (string.Equals(occurrences[i], "HUNT", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows one now, for the console.
        /// </summary>
        internal string Force()
        {
            if (!GameRefs.IsHost)
            {
                return "only the host can send one";
            }

            CurrentDayManager day = CurrentDayManager.Instance;
            if (day == null)
            {
                return "there is no night going";
            }

            // Prepares the night if SetUpDay has not done so for this day and scene; otherwise it
            // returns at once.
            StartNight(day);
            if (_stalker != null)
            {
                return "one is already out";
            }

            if (HuntRunning())
            {
                return "not while a hunt is on";
            }

            if (_fakeBus)
            {
                return "not with the bus that is not the bus here";
            }

            if (Prefab() == null)
            {
                return "the chaser is not in this scene";
            }

            float now = Time.time;
            // The time of the request is part of the label, so forces made at different seconds
            // get different chase lengths from the same night seed.
            double chaseSeconds = Stalkers.ChaseSeconds(_nightSeed, "the console " + now.ToString("0", CultureInfo.InvariantCulture));
            // A fixed 3-second preview; false means no visible spot was found.
            if (!BeginOwn(day, now, 3, chaseSeconds, true))
            {
                return "nowhere to put it; see the log";
            }

            return "a stalker is on its way; it stands where somebody can see it for a moment first";
        }

        /// <summary>The beat's core: pick a spot somebody can see, show the figure, carry the timing.</summary>
        private bool BeginOwn(CurrentDayManager day, float now, double previewSeconds, double chaseSeconds, bool forced)
        {
            Dictionary<int, PlayerManager> byId;
            List<StalkerSpot> spots = new List<StalkerSpot>();
            List<Onlooker> players = Onlookers(out byId);
            // PickSpot is given every spot, the standing players, a line-of-sight test and the
            // night seed; the test looks ids up in byId, which holds exactly the players in that
            // list.
            int chosen = Stalkers.PickSpot(Spots(spots), players, (onlooker, spot) => Clear(byId[onlooker.Id], ToVector(spot)), _nightSeed);
            if (chosen < 0)
            {
                Log.Warning("night " + _night + ": the stalker stayed away, there is nowhere in this scene for it to stand");
                return false;
            }

            // Spots fills the same list it returns, so the chosen index is valid in spots.
            Vector3 at = ToVector(spots[chosen]);
            // The witness is the nearest standing player by flat distance; -1 if the list is
            // empty, and PlayerTransform(-1) then returns null, so the figure keeps its default
            // rotation.
            int witness = Nearest(players, at);
            // The figure can be null when the prefab has no GFXHolder child; the preview still
            // runs, with nothing shown.
            GameObject figure = Figure(Prefab(), at, PlayerTransform(witness));
            ThreatBook.Tonight(day).Took(ThreatSource.Stalker, now);

            // An empty From marks this as our own stalker as opposed to a taken-over sighting.
            _stalker = new Stalker
            {
                Seen = true,
                From = string.Empty,
                Witness = witness,
                At = at,
                Figure = figure,
                ChaseSeconds = chaseSeconds,
                ComeAt = now + (float)previewSeconds
            };
            Diagnostics.Doing("stalker seen at the " + spots[chosen].Kind);
            // Guests build their own figure from the position and witness in this message.
            Send(StalkerPhase.Seen, _stalker);
            Log.Info("night " + _night + ": the stalker is standing at the " + Describe(spots[chosen].Kind)
                     + (forced ? " (the console)" : string.Empty)
                     + ", it comes in " + previewSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s and chases for "
                     + chaseSeconds.ToString("0", CultureInfo.InvariantCulture) + "s");
            NightPlanModule.Note("somebody was standing at the " + Describe(spots[chosen].Kind));
            return true;
        }

        /// <summary>
        /// Lets a harmless sighting come after the crew as the stalker; false
        /// when it cannot.
        /// </summary>
        internal bool TakeOver(string sightingId, Vector3 at, int witness, Action<bool> gone)
        {
            // Refuses when not host, when one is already out, during the fake bus, when Stalkers
            // is off, when the sighting has no stalker body, or when there is no prefab.
            if (!GameRefs.IsHost || _stalker != null || _fakeBus || !On || Stalkers.Body(sightingId) == StalkerBody.None || Prefab() == null)
            {
                return false;
            }

            Stalker stalker = new Stalker
            {
                From = sightingId,
                Witness = witness,
                At = at,
                ChaseSeconds = Stalkers.ChaseSeconds(_nightSeed, sightingId),
                Gone = gone,
            };
            // Set before Come because Come and Fail work on _stalker.
            _stalker = stalker;
            if (!Come(stalker, Time.time))
            {
                return false;
            }

            NightPlanModule.Note(sightingId + " came after them");
            return true;
        }

        /// <summary>Spawns the real chaser where the figure stood.</summary>
        private bool Come(Stalker stalker, float now)
        {
            GameObject prefab = Prefab();
            FusionNetworkManager net = FusionNetworkManager.Instance;
            Fusion.NetworkObject network = prefab == null ? null : prefab.GetComponent<Fusion.NetworkObject>();
            // The figure goes first and Seen is cleared, so Tick stops previewing even when the
            // spawn fails.
            DestroyFigure(stalker.Figure);
            stalker.Figure = null;
            stalker.Seen = false;
            if (network == null || net == null)
            {
                return Fail(stalker, "the chaser is not in this scene");
            }

            // With a hunt manager the spot is passed through HarmlessTurnModule.Spot together with
            // where the sighting stood (Inside for our own); without one the raw spot is used.
            Vector3 where = GameRefs.Hunt == null ? stalker.At : HarmlessTurnModule.Spot(GameRefs.Hunt, stalker.At, WhereItStood(stalker.From));
            Transform witness = PlayerTransform(stalker.Witness);
            // Faces the witness on the flat plane; Flat turns a zero offset into forward so
            // LookRotation always has a direction.
            Quaternion rotation = witness == null ? Quaternion.identity : Quaternion.LookRotation(Flat(witness.position - where));
            Diagnostics.Doing("stalker comes" + (stalker.From.Length > 0 ? " from " + stalker.From : string.Empty));
            Fusion.NetworkObject spawned = net.SpawnItem(network, where, rotation, null);
            ChaseNearestPlayer chaser = spawned == null ? null : spawned.GetComponent<ChaseNearestPlayer>();
            // A spawn without ChaseNearestPlayer is destroyed again and handled as a failure.
            if (chaser == null)
            {
                if (spawned != null)
                {
                    net.DestroyItem(spawned.gameObject);
                }

                return Fail(stalker, "SpawnItem sent nothing");
            }

            // The host's chaser does not jam guns; guests clear the same flag in KeepGun and
            // StartPatch.
            chaser.jamGun = false;
            stalker.Chaser = chaser;
            stalker.Object = spawned;
            // The raw id is what guests use to find the same object.
            stalker.NetworkId = spawned.Id.Raw;
            stalker.OutAt = now;
            stalker.Target = -1;
            // With no target yet, the time without one is counted from the spawn.
            stalker.NoTargetSince = now;
            // Native pointers of this chaser and its Hittable, for recognising our own instance by
            // pointer; Finish sets both back to zero.
            _ours = chaser.Pointer;
            Hittable hit = chaser.GetComponent<Hittable>();
            _oursHit = hit == null ? IntPtr.Zero : hit.Pointer;
            Send(StalkerPhase.Comes, stalker);
            Log.Info("night " + _night + ": the stalker is out" + (stalker.From.Length > 0 ? ", " + stalker.From + " came after them" : string.Empty));
            return true;
        }

        /// <summary>
        /// For a taken-over sighting it only clears _stalker and returns false, with no Finish, no
        /// message and no ledger end, so the caller's own monster goes on. Our own stalker is
        /// finished as NightOver.
        /// </summary>
        private bool Fail(Stalker stalker, string why)
        {
            if (stalker.Gone != null)
            {
                _stalker = null;
                Log.Warning("night " + _night + ": " + stalker.From + " could not come as the stalker, " + why + "; it comes as a monster");
                return false;
            }

            Finish(StalkerEnd.NightOver, why, false);
            return false;
        }

        /// <summary>The host's side of one chaser <c>Update</c>.</summary>
        private void Think(ChaseNearestPlayer chaser)
        {
            Stalker stalker = _stalker;
            if (stalker == null || stalker.Chaser == null)
            {
                return;
            }

            float now = Time.time;
            if (stalker.Leaving)
            {
                Walk(stalker, chaser, now);
                return;
            }

            if (now >= stalker.NextThink)
            {
                stalker.NextThink = now + ThinkEvery;
                Choose(stalker, chaser, now);
                // The time without a target is 0 while it has one; the two false fields are always
                // false here.
                StalkerEnd end = Stalkers.Step(new StalkerState(
                    now - stalker.OutAt,
                    stalker.ChaseSeconds,
                    stalker.Damage,
                    stalker.Target < 0 ? now - stalker.NoTargetSince : 0,
                    HuntSoon(CurrentDayManager.Instance),
                    false,
                    false,
                    stalker.PutDown));
                if (end != StalkerEnd.None)
                {
                    // WalksAway decides whether an end has it run off to an exit or vanish on the
                    // spot.
                    if (Stalkers.WalksAway(end))
                    {
                        Leave(stalker, chaser, end, now);
                        return;
                    }

                    Vanish(end);
                    return;
                }
            }

            // Attacks whoever it is after once they are in reach.
            PlayerManager target = stalker.TargetPlayer;
            // Only attacks a live, standing target it is chasing, when no attack is already under
            // way and the target is within the chaser's own attackRange.
            if (target != null && chaser.chasing && !chaser.attacking && GameRefs.IsLive(target) && !target.downed && !target.dead
                && Vector3.Distance(chaser.transform.position, target.transform.position) < chaser.attackRange)
            {
                chaser.Rpc_Attack(target.Object);
            }
        }

        /// <summary>The nearest player that can be gone after, held to the one already being gone after.</summary>
        private void Choose(Stalker stalker, ChaseNearestPlayer chaser, float now)
        {
            Il2CppSystem.Collections.Generic.List<PlayerManager> players = StoreManager.Instance?.playerMans;
            List<Chasee> chasees = new List<Chasee>();
            Dictionary<int, PlayerManager> byId = new Dictionary<int, PlayerManager>();
            for (int i = 0; players != null && i < players.Count; i++)
            {
                PlayerManager player = players[i];
                if (GameRefs.IsLive(player))
                {
                    int id = player.Object.InputAuthority.PlayerId;
                    Vector3 at = player.transform.position;
                    byId[id] = player;
                    chasees.Add(new Chasee(id, at.x, at.z, player.downed, player.dead, player.insideVent));
                }
            }

            Vector3 chaserAt = chaser.transform.position;
            // The current target is passed in so PickTarget can hold on to it.
            int target = Stalkers.PickTarget(chasees, chaserAt.x, chaserAt.z, stalker.Target);
            if (target < 0)
            {
                // On losing its target, the time without one starts now, and PutDown records
                // whether that player went down or died.
                if (stalker.Target >= 0)
                {
                    stalker.NoTargetSince = now;
                    stalker.PutDown = stalker.TargetPlayer != null && (stalker.TargetPlayer.downed || stalker.TargetPlayer.dead);
                    Log.Verbose("the stalker has nobody it can go for" + (stalker.PutDown ? ", the one it was after is down" : string.Empty));
                }

                stalker.Target = -1;
                stalker.TargetPlayer = null;
                // Pointing the chaser at its own object leaves it with no player to follow; the
                // RPC is only sent when it is not already pointing at itself.
                if (chaser.nearestPlayer != chaser.transform)
                {
                    chaser.Rpc_UpdateNearestPlayer(chaser.Object);
                }

                return;
            }

            // Same target and already pointing at that player's transform: nothing to send.
            // Example: target stays 2 and nearestPlayer is player 2's transform, so it returns
            // here.
            if (target == stalker.Target && chaser.nearestPlayer != null && stalker.TargetPlayer != null && chaser.nearestPlayer == stalker.TargetPlayer.transform)
            {
                return;
            }

            stalker.Target = target;
            stalker.PutDown = false;
            // byId holds every id PickTarget was given, so the lookup finds the chosen player.
            stalker.TargetPlayer = byId[target];
            chaser.Rpc_UpdateNearestPlayer(stalker.TargetPlayer.Object);
            Log.Verbose("the stalker goes for player " + target);
        }

        /// <summary>Lets it go: nobody is its target any more and it runs toward an exit.</summary>
        private void Leave(Stalker stalker, ChaseNearestPlayer chaser, StalkerEnd end, float now)
        {
            stalker.Leaving = true;
            stalker.End = end;
            stalker.LeaveAt = now;
            stalker.UnseenSince = -1;
            stalker.TargetPlayer = null;

            // exits and points come out in the same order, so the index from Stalkers.Exit picks
            // the matching transform.
            List<Transform> exits = Exits(out List<ValueTuple<double, double>> points);
            List<Chasee> onFeet = new List<Chasee>();
            Il2CppSystem.Collections.Generic.List<PlayerManager> players = StoreManager.Instance?.playerMans;
            for (int i = 0; players != null && i < players.Count; i++)
            {
                if (GameRefs.IsLive(players[i]))
                {
                    Vector3 at = players[i].transform.position;
                    onFeet.Add(new Chasee(players[i].Object.InputAuthority.PlayerId, at.x, at.z, players[i].downed, players[i].dead, players[i].insideVent));
                }
            }

            int exit = Stalkers.Exit(points, onFeet);
            // With no exit, Walk measures the distance to the exit as float.MaxValue.
            stalker.Exit = exit < 0 ? null : exits[exit];
            chaser.Rpc_UpdateNearestPlayer(chaser.Object);
            if (stalker.Exit != null && chaser.seeker != null)
            {
                chaser.seeker.target = stalker.Exit;
            }

            if (chaser.pathfinder != null)
            {
                chaser.pathfinder.maxSpeed = chaser.runSpeed;
            }

            Log.Info("night " + _night + ": the stalker " + Why(end) + " and walks off");
        }

        /// <summary>Ends it once it has walked off far enough or gone unseen long enough.</summary>
        private void Walk(Stalker stalker, ChaseNearestPlayer chaser, float now)
        {
            if (now < stalker.NextThink)
            {
                return;
            }

            stalker.NextThink = now + ThinkEvery;
            if (HuntRunning())
            {
                Vanish(StalkerEnd.HuntCame);
                return;
            }

            // Any sighting resets the unseen clock. Example: unseen from 10.0 s, so at 12.5 s
            // LeftFor gets 2.5 s.
            if (SeenByAnybody(chaser.transform.position))
            {
                stalker.UnseenSince = -1;
            }
            else if (stalker.UnseenSince < 0)
            {
                stalker.UnseenSince = now;
            }

            float toExit = stalker.Exit == null ? float.MaxValue : Vector3.Distance(Flat(stalker.Exit.position), Flat(chaser.transform.position));
            if (Stalkers.LeftFor(now - stalker.LeaveAt, stalker.UnseenSince < 0 ? 0 : now - stalker.UnseenSince, toExit))
            {
                // The only path that ends with the all-clear, which shows the hint for our own
                // stalker.
                Finish(stalker.End, "it walked off", true);
            }
        }

        /// <summary>
        /// Host only and a no-op without a stalker; always ends without the all-clear.
        /// </summary>
        private void Vanish(StalkerEnd end)
        {
            if (_stalker == null || !GameRefs.IsHost)
            {
                return;
            }

            Finish(end, Why(end), false);
        }

        /// <summary>Ends the stalker however it began.</summary>
        private void Finish(StalkerEnd end, string why, bool allClear)
        {
            Stalker stalker = _stalker;
            _stalker = null;
            _ours = IntPtr.Zero;
            _oursHit = IntPtr.Zero;
            if (stalker == null)
            {
                return;
            }

            DestroyFigure(stalker.Figure);
            ChaseNearestPlayer chaser = stalker.Chaser;
            if (chaser != null && GameRefs.IsLive(chaser))
            {
                // While this flag is set, CarChaseEndPatch skips ChaseWhenNear.Rpc_EndChase.
                _endingOurs = true;
                chaser.Rpc_EndChase();
                _endingOurs = false;
            }

            ThreatBook.Ledger.Ended();
            // Gone tells guests it ended all clear; Cut tells them it was stopped.
            Send(allClear ? StalkerPhase.Gone : StalkerPhase.Cut, stalker);
            // A taken-over sighting gets the result through its callback and no hint from here.
            if (stalker.Gone != null)
            {
                stalker.Gone(allClear);
            }
            else if (allClear)
            {
                ShowGoneHint();
            }

            Log.Info("night " + _night + ": the stalker is gone, " + why
                     + (stalker.Damage > 0 ? " (took " + stalker.Damage.ToString("0", CultureInfo.InvariantCulture) + " damage)" : string.Empty));

            // One of our own that ended by itself may be followed by another.
            if (stalker.Gone == null
                && (end == StalkerEnd.TimeUp || end == StalkerEnd.ShotOff || end == StalkerEnd.LostThem))
            {
                ComeBack();
            }
        }

        /// <summary>
        /// Under chaos, plans another stalker after one has gone, when the
        /// chaos dial says so.
        /// </summary>
        private void ComeBack()
        {
            CurrentDayManager day = CurrentDayManager.Instance;
            Il2CppSystem.Collections.Generic.List<string> occurrences = day == null ? null : day.listOfOccurrences;
            if (!ChaosState.On || !GameRefs.IsHost || !On || day == null || day.curDay != _night || occurrences == null || occurrences.Count == 0)
            {
                return;
            }

            _came++;
            // The fraction of the night already done is passed in. Example: beat 6 of 12 gives
            // 0.5. A negative answer means no return.
            double comesAt = ChaosDial.StalkerAgain(_nightSeed, _came, (double)day.curOccurrence / occurrences.Count);
            if (comesAt < 0)
            {
                return;
            }

            // The new plan keeps the old preview length and takes a fresh chase length labelled by
            // the come-back count.
            _plan = new StalkerNightPlan(true, comesAt,
                Stalkers.ChaseSeconds(_nightSeed, "again " + _came.ToString(CultureInfo.InvariantCulture)), _plan.PreviewSeconds);
            // Reopening the plan makes Tick look again, with the same holds as the first time.
            _planDone = false;
            Log.Verbose("night " + _night + ": chaos, the stalker comes back " + (comesAt * 100).ToString("0", CultureInfo.InvariantCulture) + "% of the way through the night");
        }

        private static string Why(StalkerEnd end)
        {
            switch (end)
            {
                case StalkerEnd.TimeUp:
                    return "lost interest";
                case StalkerEnd.ShotOff:
                    return "was driven off";
                case StalkerEnd.LostThem:
                    return "lost the crew";
                case StalkerEnd.HuntDue:
                    return "went before the hunt";
                case StalkerEnd.HuntCame:
                    return "the hunt came";
                // NightOver and any other end read as "the night is over".
                default:
                    return "the night is over";
            }
        }
        // ---- host events --------------------------------------------------

        /// <summary>The hunt is coming; this one makes way for it.</summary>
        private void HazardLights()
        {
            // Guests ignore it. The start time is recorded before vanishing so HuntRunning sees
            // the hunt even if the game's own flags lag.
            if (!GameRefs.IsHost)
            {
                return;
            }

            _huntStartedAt = Time.time;
            Vanish(StalkerEnd.HuntCame);
        }

        /// <summary>The bus that is not the bus starts its chase.</summary>
        private void FakeBusCame()
        {
            if (!GameRefs.IsHost)
            {
                return;
            }

            // Stays set until the next StartNight, so WhyHeld, Force and TakeOver all refuse
            // meanwhile.
            _fakeBus = true;
            Vanish(StalkerEnd.NightOver);
        }

        /// <summary>The hunt is over.</summary>
        private void HuntEnded()
        {
            if (GameRefs.IsHost)
            {
                _huntEndedAt = Time.time;
            }
        }

        /// <summary>A shot that landed on it.</summary>
        private void Shot(float damage)
        {
            // Shots while leaving or of zero or negative damage are not counted; the total goes
            // into Stalkers.Step.
            if (_stalker != null && !_stalker.Leaving && damage > 0)
            {
                _stalker.Damage += damage;
            }
        }

        private static void ShowGoneHint()
        {
            StoreManager store = StoreManager.Instance;
            if (store != null)
            {
                // The hint is added and then advanced to.
                store.AddHint(GoneHint);
                store.NextHint();
            }
        }

        // ---- the object itself ----------------------------------------------

        /// <summary>The fake bus's chaser in this scene, looked up again for a new scene or while none was found.</summary>
        private GameObject Prefab()
        {
            CurrentDayManager day = CurrentDayManager.Instance;
            int scene = day == null ? -1 : day.gameObject.scene.handle;
            if (_prefab != null && _prefabScene == scene)
            {
                return _prefab;
            }

            _prefab = null;
            _prefabScene = scene;
            // FindObjectsOfTypeAll also returns inactive objects; the first bus whose first
            // chasing creature carries ChaseNearestPlayer is used.
            foreach (FakeBusEvent bus in Resources.FindObjectsOfTypeAll<FakeBusEvent>())
            {
                if (bus != null && bus.chasingCreature1 != null && bus.chasingCreature1.GetComponent<ChaseNearestPlayer>() != null)
                {
                    _prefab = bus.chasingCreature1;
                    break;
                }
            }

            if (_prefab == null)
            {
                Log.Warning("FakeBusEvent.chasingCreature1 is not in this scene, so no stalker can come");
            }

            return _prefab;
        }

        /// <summary>Every place one can come from, in no particular order.</summary>
        private static List<StalkerSpot> Spots(List<StalkerSpot> into)
        {
            Il2CppReferenceArray<Transform> outside = GameRefs.Hunt == null ? null : GameRefs.Hunt.huntSpawnPoints;
            for (int i = 0; outside != null && i < outside.Length; i++)
            {
                Add(into, StalkerSpotKind.Outside, outside[i]);
            }

            StoreTravelPoints points = StoreTravelPoints.Instance;
            if (points != null)
            {
                Il2CppReferenceArray<Transform> inside = points.targPoints;
                for (int i = 0; inside != null && i < inside.Length; i++)
                {
                    Add(into, StalkerSpotKind.Aisle, inside[i]);
                }

                Add(into, StalkerSpotKind.BehindCounter, points.behindCheckoutPoint);
            }

            return into;
        }

        private static void Add(List<StalkerSpot> into, StalkerSpotKind kind, Transform point)
        {
            if (point != null)
            {
                Vector3 at = point.position;
                into.Add(new StalkerSpot(kind, at.x, at.y, at.z));
            }
        }

        /// <summary>Where it can walk off to, with their flat positions.</summary>
        private static List<Transform> Exits(out List<ValueTuple<double, double>> points)
        {
            List<Transform> exits = new List<Transform>();
            Il2CppReferenceArray<Transform> rakes = StoreTravelPoints.Instance == null ? null : StoreTravelPoints.Instance.forestRakeExitPoints;
            for (int i = 0; rakes != null && i < rakes.Length; i++)
            {
                if (rakes[i] != null)
                {
                    exits.Add(rakes[i]);
                }
            }

            HuntManager hunt = GameRefs.Hunt;
            if (exits.Count == 0 && hunt != null && hunt.huntSpawnPoints != null)
            {
                foreach (Transform exit in hunt.huntSpawnPoints)
                {
                    if (exit != null)
                    {
                        exits.Add(exit);
                    }
                }
            }

            if (exits.Count == 0 && hunt != null && hunt.leavePoint != null)
            {
                exits.Add(hunt.leavePoint);
            }

            // Flat x,z positions in the same order as the transforms, for Stalkers.Exit.
            points = new List<ValueTuple<double, double>>(exits.Count);
            foreach (Transform exit in exits)
            {
                points.Add(new ValueTuple<double, double>(exit.position.x, exit.position.z));
            }

            return exits;
        }

        /// <summary>The players a spot must be clear to.</summary>
        private static List<Onlooker> Onlookers(out Dictionary<int, PlayerManager> byId)
        {
            Il2CppSystem.Collections.Generic.List<PlayerManager> players = StoreManager.Instance?.playerMans;
            List<Onlooker> onlookers = new List<Onlooker>();
            byId = new Dictionary<int, PlayerManager>();
            for (int i = 0; players != null && i < players.Count; i++)
            {
                PlayerManager player = players[i];
                if (!GameRefs.IsLive(player) || player.downed || player.dead)
                {
                    continue;
                }

                Transform mine = player.transform;
                int id = player.Object.InputAuthority.PlayerId;
                byId[id] = player;
                onlookers.Add(new Onlooker(id, mine.position.x, mine.position.z, mine.forward.x, mine.forward.z));
            }

            return onlookers;
        }

        /// <summary>Whether the player's eyes have a clear line to just above the spot.</summary>
        private static bool Clear(PlayerManager player, Vector3 at)
        {
            Vector3 eye = player.transform.position + Vector3.up * EyeHeight;
            Vector3 top = at + Vector3.up;
            // Every layer but Ignore Raycast, triggers left out.
            if (!Physics.Linecast(eye, top, out RaycastHit hit, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            return Vector3.Distance(hit.point, top) < 1.5f;
        }

        /// <summary>True when any standing player near enough has a clear line to this place.</summary>
        private static bool SeenByAnybody(Vector3 at)
        {
            Il2CppSystem.Collections.Generic.List<PlayerManager> players = StoreManager.Instance?.playerMans;
            for (int i = 0; players != null && i < players.Count; i++)
            {
                PlayerManager player = players[i];
                if (GameRefs.IsLive(player) && !player.dead && !player.downed && Vector3.Distance(player.transform.position, at) < SightReach && Clear(player, at))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The onlooker nearest the spot.</summary>
        private static int Nearest(List<Onlooker> players, Vector3 at)
        {
            int nearest = -1;
            double nearestDistance = double.MaxValue;
            foreach (Onlooker player in players)
            {
                double distance = Math.Sqrt((player.X - at.x) * (player.X - at.x) + (player.Z - at.z) * (player.Z - at.z));
                if (distance < nearestDistance)
                {
                    nearest = player.Id;
                    nearestDistance = distance;
                }
            }

            return nearest;
        }

        /// <summary>The player with this id, if they are still in the session.</summary>
        private static Transform PlayerTransform(int playerId)
        {
            Il2CppSystem.Collections.Generic.List<PlayerManager> players = StoreManager.Instance?.playerMans;
            for (int i = 0; playerId >= 0 && players != null && i < players.Count; i++)
            {
                PlayerManager player = players[i];
                if (player != null && player.Object != null && player.Object.InputAuthority.PlayerId == playerId)
                {
                    return player.transform;
                }
            }

            return null;
        }

        private static Vector3 ToVector(StalkerSpot spot)
        {
            return new Vector3((float)spot.X, (float)spot.Y, (float)spot.Z);
        }

        /// <summary>Where the harmless sighting this body came from was.</summary>
        private static SightingPlace WhereItStood(string sightingId)
        {
            HarmlessSighting sighting = sightingId.Length == 0 ? null : HarmlessSightings.Find(sightingId);
            return sighting != null ? sighting.Place : SightingPlace.Inside;
        }

        /// <summary>
        /// Drops the height; an offset shorter than 0.01 m becomes forward. Example: (0.005, 2,
        /// 0.005) has a flat sqrMagnitude of 0.00005, so forward is returned.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v;
        }

        /// <summary>How a spot reads in the log.</summary>
        private static string Describe(StalkerSpotKind kind)
        {
            switch (kind)
            {
                case StalkerSpotKind.Aisle:
                    return "end of an aisle";
                case StalkerSpotKind.BehindCounter:
                    return "back of the counter";
                default:
                    return "edge of the lot";
            }
        }

        /// <summary>The prefab's own GFXHolder copy, colliders off and standing still.</summary>
        private static GameObject Figure(GameObject prefab, Vector3 at, Transform toward)
        {
            Transform model = prefab == null ? null : prefab.transform.Find("GFXHolder");
            if (model == null)
            {
                return null;
            }

            GameObject figure = new GameObject("Overtime stalker figure");
            // Built inactive, so the copy is placed and its colliders are turned off before
            // anything on it runs.
            figure.SetActive(false);
            figure.transform.position = at;
            figure.transform.rotation = toward == null ? Quaternion.identity : Quaternion.LookRotation(Flat(toward.position - at));
            GameObject copy = UnityEngine.Object.Instantiate(model.gameObject, figure.transform);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // true includes inactive children, so colliders on hidden parts are turned off too.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            // Active before the animators are asked, then started on the standing pose.
            figure.SetActive(true);
            int state = Animator.StringToHash(StandingState);
            foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
            {
                if (animator.runtimeAnimatorController != null && animator.HasState(0, state))
                {
                    animator.Play(state, 0, 0f);
                }
            }

            return figure;
        }

        /// <summary>
        /// Turns at most 90 degrees a second, and leaves the rotation alone when the target is
        /// within 0.1 m horizontally.
        /// </summary>
        private static void Face(GameObject figure, Transform toward)
        {
            if (figure == null || toward == null)
            {
                return;
            }

            Vector3 direction = toward.position - figure.transform.position;
            direction.y = 0;
            if (direction.sqrMagnitude > 0.01f)
            {
                figure.transform.rotation = Quaternion.RotateTowards(figure.transform.rotation, Quaternion.LookRotation(direction), 90f * Time.deltaTime);
            }
        }

        private static void DestroyFigure(GameObject figure)
        {
            if (figure != null)
            {
                UnityEngine.Object.Destroy(figure);
            }
        }

        /// <summary>
        /// The body is always sent as Dentist; nothing is sent without a channel.
        /// </summary>
        private void Send(StalkerPhase phase, Stalker stalker)
        {
            _channel?.Broadcast(WireMessageId.Stalker, new StalkerMessage(phase, StalkerBody.Dentist, stalker.NetworkId, stalker.Witness,
                stalker.At.x, stalker.At.y, stalker.At.z, stalker.From).Encode());
        }

        /// <summary>
        /// Guests only; the host ignores these and undecodable payloads are dropped. Seen rebuilds
        /// the figure from the guest's own prefab lookup, Comes swaps it for the chaser's id, and
        /// Gone or Cut clear both.
        /// </summary>
        private void OnMessage(int sender, byte[] payload)
        {
            if (GameRefs.IsHost || !StalkerMessage.TryDecode(payload, out StalkerMessage message))
            {
                return;
            }

            switch (message.Phase)
            {
                case StalkerPhase.Seen:
                    DestroyFigure(_guestFigure);
                    _guestFigure = Figure(Prefab(), new Vector3(message.X, message.Y, message.Z), PlayerTransform(message.Witness));
                    break;
                case StalkerPhase.Comes:
                    DestroyFigure(_guestFigure);
                    _guestFigure = null;
                    _guestId = message.NetworkId;
                    KeepGun();
                    break;
                case StalkerPhase.Gone:
                case StalkerPhase.Cut:
                    DestroyFigure(_guestFigure);
                    _guestFigure = null;
                    _guestId = 0;
                    // The host showed its own only when there was no other body to show.
                    if (message.Phase == StalkerPhase.Gone && message.From.Length == 0)
                    {
                        ShowGoneHint();
                    }

                    break;
            }
        }

        /// <summary>
        /// On a guest, clears the chaser's gun jamming and unjams the local
        /// gun if it was already jammed.
        /// </summary>
        private void KeepGun()
        {
            Fusion.NetworkRunner runner = GameRefs.Runner;
            if (runner == null || _guestId == 0 || !runner.TryFindObject(new Fusion.NetworkId { Raw = _guestId }, out Fusion.NetworkObject network) || network == null)
            {
                return;
            }

            ChaseNearestPlayer chaser = network.GetComponent<ChaseNearestPlayer>();
            if (chaser == null || !chaser.jamGun)
            {
                return;
            }

            chaser.jamGun = false;
            InventoryManager inventory = ClientPlayer.Instance == null ? null : ClientPlayer.Instance.inventoryMan;
            if (inventory != null && inventory.gunJammed)
            {
                inventory.GunUnjam();
            }
        }

        private bool IsGuestsOwn(ChaseNearestPlayer chaser)
        {
            // Compares by network id because a guest has its own copy of the object.
            return _guestId != 0 && chaser.Object != null && chaser.Object.Id.Raw == _guestId;
        }

        /// <summary>
        /// Native pointers of the host's current chaser and its Hittable; zero when there is none.
        /// </summary>
        private static IntPtr _ours = IntPtr.Zero;
        private static IntPtr _oursHit = IntPtr.Zero;

        /// <summary>One stalker: shown, coming, then chasing, alive, leaving or gone.</summary>
        private sealed class Stalker
        {
            /// <summary>
            /// True only during the preview of our own stalker.
            /// </summary>
            public bool Seen;
            /// <summary>
            /// Empty for our own stalker; the sighting id for one taken over.
            /// </summary>
            public string From;
            /// <summary>
            /// Player id of the witness, or -1.
            /// </summary>
            public int Witness;

            public Vector3 At;
            public GameObject Figure;
            public double ChaseSeconds;
            /// <summary>
            /// Time.time at which the preview ends.
            /// </summary>
            public float ComeAt;
            /// <summary>
            /// Set only for a taken-over sighting; it receives the all-clear flag.
            /// </summary>
            public Action<bool> Gone;

            public ChaseNearestPlayer Chaser;
            public Fusion.NetworkObject Object;
            public uint NetworkId;
            public float OutAt;
            public float NextThink;
            /// <summary>
            /// Player id being chased, or -1.
            /// </summary>
            public int Target;
            public PlayerManager TargetPlayer;
            public float NoTargetSince;
            public double Damage;
            /// <summary>
            /// Whether the last target was lost by going down or dying.
            /// </summary>
            public bool PutDown;

            public bool Leaving;
            public StalkerEnd End;
            public float LeaveAt;
            /// <summary>
            /// Time.time since when no one has seen it while leaving, or -1.
            /// </summary>
            public float UnseenSince;
            /// <summary>
            /// Null when no exit was found.
            /// </summary>
            public Transform Exit;
        }

        // ---- patches -------------------------------------------------------

        [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
        internal static class NightStartPatch
        {
            /// <summary>
            /// Runs after the game sets up a day; only the host plans.
            /// </summary>
            private static void Postfix(CurrentDayManager __instance)
            {
                if (_live != null && __instance != null && GameRefs.IsHost)
                {
                    _live.StartNight(__instance);
                }
            }
        }

        /// <summary>
        /// Runs wherever the RPC runs; HazardLights checks for the host itself.
        /// </summary>
        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_StartHazardLights))]
        internal static class HazardPatch
        {
            private static void Postfix()
            {
                _live?.HazardLights();
            }
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_EndHunt))]
        internal static class HuntEndPatch
        {
            private static void Postfix()
            {
                _live?.HuntEnded();
            }
        }

        [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_EODFakeBus))]
        internal static class FakeBusPatch
        {
            private static void Postfix()
            {
                _live?.FakeBusCame();
            }
        }

        /// <summary>
        /// Vanish checks for the host itself.
        /// </summary>
        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
        internal static class DayEndPatch
        {
            private static void Postfix()
            {
                _live?.Vanish(StalkerEnd.NightOver);
            }
        }

        [HarmonyPatch(typeof(ChaseNearestPlayer), nameof(ChaseNearestPlayer.Start))]
        internal static class StartPatch
        {
            /// <summary>
            /// Runs before Start on guests and clears jamGun on the host's stalker; KeepGun covers
            /// the other order, when the object already exists when Comes arrives.
            /// </summary>
            private static void Prefix(ChaseNearestPlayer __instance)
            {
                if (_live != null && __instance != null && !GameRefs.IsHost && _live.IsGuestsOwn(__instance))
                {
                    __instance.jamGun = false;
                }
            }
        }

        /// <summary>
        /// Skips the car chasers' chase end while our own chaser is being ended.
        /// </summary>
        [HarmonyPatch(typeof(ChaseWhenNear), nameof(ChaseWhenNear.Rpc_EndChase))]
        internal static class CarChaseEndPatch
        {
            /// <summary>
            /// First priority so this prefix runs ahead of others; returning false skips the
            /// original Rpc_EndChase on ChaseWhenNear.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix()
            {
                return !_endingOurs;
            }
        }
    }
}
