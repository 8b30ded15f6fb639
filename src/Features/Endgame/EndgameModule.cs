using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Consequences;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Endgame
{
    /// <summary>
    /// The machinery around the last night and the endless run. On the story's
    /// last night it decides which people, calls and reviews come back from the
    /// run. On endless nights it plans each night, tiered by how far the run has
    /// gone, with milestones and set pieces. It ASKS; every door answers on its
    /// own, and a door that cannot run at this moment passes.
    /// </summary>
    internal sealed class EndgameModule : ModuleBase
    {
        /// <summary>
        /// The one live instance, found by the patch methods below so they read
        /// configuration through the same object everything else uses rather
        /// than through a second route in.
        /// </summary>
        private static EndgameModule _live;

        /// <summary>
        /// The player-preferences key, after the slot number, that the endless
        /// run's seed is kept under.
        /// </summary>
        private const string RunSeedKey = "OvertimeEndlessRun";

        private readonly OvertimeConfig _config;
        private FinalePlan _finale;
        private RunRecord _run;
        private string _finaleKey;
        private EndlessNight _endless;
        private string _endlessKey;

        /// <summary>
        /// Messages already written, so each one is logged once.
        /// </summary>
        private readonly HashSet<string> _told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Epilogue themes already given to a review tonight.
        /// </summary>
        private readonly List<EpilogueTheme> _epilogueUsed = new List<EpilogueTheme>();

        /// <summary>
        /// Everything tonight's plan actually acted on, each name once so the count
        /// the night ends with is not inflated.
        /// </summary>
        private readonly HashSet<string> _firedTonight = new HashSet<string>(StringComparer.Ordinal);

        private bool _pendingPerfect;

        /// <summary>
        /// The review number the endgame put in place of the one the game had
        /// drawn, waiting for the read-back to say back IT and not something drawn
        /// in between. -1 when nothing is waiting.
        /// </summary>
        private int _pendingReview = -1;
        private bool _pieceAsked;
        private bool _completedBefore;
        private int _completingNight;

        public EndgameModule(OvertimeConfig config) : base("Endgame")
        {
            _config = config;
        }

        public override bool Enabled => _config.GetBool("00 Overtime", "New Content");

        /// <summary>The live instance, for other features to read.</summary>
        internal static EndgameModule Live => _live;

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(NightBuiltPatch),
            typeof(OccurrencePatch),
            typeof(ReviewPatch),
            typeof(TallyPatch),
            typeof(SceneReadyPatch),
        };

        protected override void Apply()
        {
            _live = this;
            // Runs on every apply, even when the endgame is off, so the log always says which way
            // it went and how much content it holds.
            Log.Info("Endgame is " + (On ? "on" : "off") + ", endless post-game " + (EndlessOn ? "on" : "off") + "; " + EndgameContent.Speakers().Count() +
                            " people and " + EndgameContent.Calls().Count() + " calls it can send");
        }

        protected override void Revert()
        {
            // Clearing the instance first makes every static hook below answer as though the
            // endgame were off from here on.
            _live = null;
            // The cached plans are dropped with their keys so that a later apply rebuilds them
            // instead of reusing a plan from a different run.
            _finale = null;
            _run = null;
            _finaleKey = null;
            _endless = null;
            _endlessKey = null;
            ResetTonight();
        }

        private bool On
            => _config.GetBool("49 Endgame", "Endgame");

        private bool EndlessOn
            => On && _config.GetBool("49 Endgame", "Endless Post Game");

        private static int GameMode
            => SaveManager.GetGameMode(SaveManager.CurrentSaveSlot);

        private static bool IsStory
            => GameMode < (int) CurrentDayManager.GameMode.GameDayEndless;

        // ------------------------------------------------------------------
        // Hooks other modules read
        // ------------------------------------------------------------------

        /// <summary>
        /// Whether the book keeps its word into the endless run (host end only).
        /// False when the endgame is off, when the run is not the endless one,
        /// when this machine is not the host, or when that single door is closed.
        /// </summary>
        internal static bool KeepsTheBookInEndless
            => _live != null && _live.EndlessOn && Core.GameRefs.IsHost &&
               !IsStory && _live._config.GetBool("49 Endgame", "Consequences In Endless");

        /// <summary>
        /// The stream seed for one endless night's picks, or null when the endless
        /// run is not in play here. Drawn from the run's own seed, so a night's
        /// picks stay the same however often it is built.
        /// </summary>
        internal static ulong? EndlessNightSeed(int night)
        {
            var live = _live;
            if (live == null || !live.EndlessOn || !Core.GameRefs.IsHost || IsStory)
                return null;
            // The night number is mixed into the run's stream, so each night draws differently
            // while the same night always draws the same.
            return StorySeed.Stream(live.RunStream(night), "night plan " + night.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Shapes an endless night's picks in place when one is in play. Nothing
        /// changes when the endgame is off or the run is not the endless one.
        /// </summary>
        internal static void ShapeEndless(NightPlan plan, CurrentDayManager day, bool customersOn)
        {
            var endless = _live?.EndlessFor(day);
            if (endless == null || plan == null) return;
            EndlessPlanner.Shape(plan, endless, customersOn);
        }

        /// <summary>
        /// The call the last night or an endless night asks for, with how many
        /// occurrences it rings after. Null when there is none, or when nothing
        /// registers the call asked for.
        /// </summary>
        internal static PhoneScript CallFor(CurrentDayManager day, out int ringAfter, out bool major)
        {
            ringAfter = 0;
            major = false;
            var live = _live;
            if (live == null || day == null || !Core.GameRefs.IsHost) return null;

            string callId = null;
            ulong stream = 0;

            // Night 13 is the story's last night; an endless night is any night of a game mode
            // past the story ones.
            if (IsStory && day.curDay == 13)
            {
                callId = live.FinaleFor(day)?.CallId;
                stream = live.NightSeed(day.curDay);
                // Marked major so the call can ring past the everyday intake cap.
                major = true; // the final scripted push, beyond the everyday intake cap
            }
            else if (!IsStory)
            {
                var endless = live.EndlessFor(day);
                callId = endless?.RingingCall;
                stream = live.RunStream(day.curDay);
                major = endless?.Milestone?.Kind == MilestoneKind.Call;
            }

            // An id that nothing registers yields no call, and the miss is logged once rather than
            // every time the night is built.
            var wanted = callId == null ? null : Logic.PhoneScripts.Find(callId);
            if (wanted == null)
            {
                if (callId != null) live.LogOnce("the endgame asked for a call named " + callId + " that nothing registers");
                return null;
            }

            // Next(3) gives 0, 1 or 2, so the call rings after at most two occurrences; it is
            // seeded so every rebuild of the night picks the same count.
            ringAfter = new SeededRandom(StorySeed.Stream(stream, "endgame ring")).Next(3);
            return wanted;
        }

        /// <summary>
        /// Whether tonight's call is the last night's own call.
        /// </summary>
        internal static bool RingsEarly(CurrentDayManager day, PhoneScript call)
        {
            var live = _live?._finale;
            return live != null && call != null && day != null && IsStory && day.curDay == 13 &&
                   string.Equals(live.CallId, call.Id, StringComparison.Ordinal);
        }

        /// <summary>Records that a call of the endgame's, or the arc's last call, rang.</summary>
        internal static void Rang(string callId)
        {
            var live = _live;
            if (live == null || string.IsNullOrEmpty(callId)) return;
            // A call of this module's, or the arc's own wire call, is worth a mark.
            if (EndgameContent.FindCall(callId) == null && !IsArcCall(live, callId))
                return;
            live.Fired("call " + callId);
        }

        private static bool IsArcCall(EndgameModule live, string callId)
            => live._finale != null && string.Equals(live._finale.CallId, callId, StringComparison.Ordinal);

        /// <summary>
        /// Whether the story's last night is showing its final sequence right now.
        /// </summary>
        internal static bool HoldsThePhone
        {
            get
            {
                var day = CurrentDayManager.Instance;
                var store = StoreManager.Instance;
                return _live != null && IsStory && day != null && day.curDay == 13 &&
                       store != null && store.finalSequence != null && store.finalSequence.activeSelf;
            }
        }

        /// <summary>The people asked for tonight, in the order they should come.</summary>
        internal IReadOnlyList<Echo> PeopleFor(CurrentDayManager day)
        {
            var items = new List<Echo>();
            // Guests always get an empty list; only the host decides who comes.
            if (day == null || !Core.GameRefs.IsHost) return items;

            if (IsStory && day.curDay == 13)
            {
                var finale = FinaleFor(day);
                if (finale != null) items.AddRange(finale.Visitors.Select(v => v.AsEcho()));
            }
            else if (!IsStory)
            {
                var milestone = EndlessFor(day)?.Milestone;
                var spec = milestone != null && milestone.Kind == MilestoneKind.Returning
                    ? EndgameContent.FindSpeaker(milestone.Id) : null;
                if (spec != null)
                    items.Add(new Echo
                    {
                        Id = "milestone " + milestone.Number + " " + spec.DialogueId,
                        Kind = EchoKind.WarmRegular, Channels = EchoChannel.Customer, Customer = spec,
                        Summary = spec.Person + " came back to the store (milestone " + milestone.Number + ")",
                    });
            }

            return items;
        }

        /// <summary>A planned person's première was curtained in and was kept.</summary>
        internal void WentIn(Echo echo, CustomerSpec spec)
        {
            if (echo == null || spec == null) return;
            // A copy return records which database customer stood in, so the tally tells the copy
            // apart from the person it echoes.
            Fired(echo.Kind == EchoKind.CopyReturn ? echo.Summary + ", as " + spec.DatabaseName : echo.Summary);
        }

        internal bool Dead(string person)
            => ConsequencesModule.Live?.Dead(person) ?? false;

        /// <summary>
        /// The night's plan key. Tied to the save's identity and to the night
        /// alone, so every machine computes it the same (the store seed is
        /// per-save and fixed for the whole run). Zero with no save loaded.
        /// </summary>
        internal ulong NightSeed(int night)
        {
            var save = SaveManager.Instance;
            // Zero with no save loaded, so nothing that seeds from it should run before a save
            // exists.
            return save == null ? 0 : StorySeed.For(StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, night);
        }

        /// <summary>Writes a line once, so a night that plans nothing says that once.</summary>
        internal void LogOnce(string message)
        {
            if (_told.Add(message)) Log.Info(message);
        }

        /// <summary>
        /// The last night's plan, once: reads the run off the book and this
        /// store's own tallies, then proposes what the night should be.
        /// </summary>
        private FinalePlan FinaleFor(CurrentDayManager day)
        {
            var save = SaveManager.Instance;
            if (!On || save == null || day == null || day.curDay != 13 || !IsStory) return null;

            var slot = SaveManager.CurrentSaveSlot;
            var saveSeed = StoryVarietyModule.SaveSeed(save);
            // Keyed by slot and save seed, so the finale is planned once per save and rebuilt only
            // when either one changes.
            var key = slot + "/" + saveSeed;
            if (_finale != null && _finaleKey == key) return _finale;

            var night = day.curDay;
            var endings = EndgameHooks.ReadArcEndings();
            // The run is read up to the night before, since tonight has not happened yet.
            _run = RunRecord.From(ConsequencesModule.Live?.Book(), night - 1, endings);

            // The arc's own last pages, one per ending still on its books. Empty
            // when the arc is off, which is what makes the change contained: the
            // very same planner, handed a run with neither people nor calls.
            var callbacks = new List<ArcCallback>();
            var read = EndgameHooks.ArcFinale;
            if (read != null)
                foreach (var ending in endings)
                {
                    var callback = read(ending);
                    if (callback != null) callbacks.Add(callback);
                }

            // A host whose pack did not reach the guests is not shipping THIS
            // run; holding the pack's people and calls off keeps every table in
            // the game.
            var why = Net.ChannelModule.Live?.WhyPackPeopleAreHeld();
            var health = ContentHealth.Current;

            _finale = FinalePlanner.Plan(new FinaleInputs
            {
                Night = night,
                SaveStream = StorySeed.ForSave(saveSeed, slot),
                Run = _run,
                PeopleOn = why == null && health.WhyNot(CustomerCandidates.Needs) == null &&
                           _config.GetBool("60 Content", "Extra Customers"),
                CallsOn = why == null && health.WhyNot(new[] { "Dialogue" }) == null &&
                          _config.GetBool("65 Cut Content", "Extra Phone Lines"),
                ReviewsOn = why == null && health.WhyNot(new[] { "Misc Text" }) == null &&
                            _config.GetBool("60 Content", "Extra Reviews"),
                Met = person => Content.Customers.ExtraCustomerModule.HappenedBefore(person, night),
                Dead = person => Dead(person),
                Rang = callId => Content.Customers.ExtraCustomerModule.HappenedBefore(callId, night),
                MostVisitors = _config.GetInt("49 Endgame", "Last Night Visitors"),
                EpilogueReviews = _config.GetInt("49 Endgame", "Last Night Reviews"),
                ArcCallbacks = callbacks,
            });
            // The key is stored only after a successful plan, so a throw in the planner leaves the
            // next call to try again.
            _finaleKey = key;
            Log.Info("the run so far: " + _run.Describe());
            Log.Info(_finale.Describe() + " (seed " + saveSeed + ")");
            return _finale;
        }

        /// <summary>
        /// The RUN's identity, not a night's. In the nightmare endless mode it
        /// comes from the save itself; otherwise it is drawn once per save slot
        /// and kept in the player's preferences. Every night of the run seeds
        /// from this, so the run is reproducible and a night that turns out
        /// repetitive cannot be redrawn into variety.
        /// </summary>
        private ulong RunStream(int night)
        {
            var save = SaveManager.Instance;
            var slot = SaveManager.CurrentSaveSlot;
            // Nightmare mode seeds from the save itself, so it needs no stored preference and is
            // the same on every machine that holds that save.
            if (save != null && GameMode >= (int) CurrentDayManager.GameMode.GameDayEndlessNightmare)
                return StorySeed.ForSave(StoryVarietyModule.SaveSeed(save), slot);

            var key = slot + RunSeedKey;
            var remembered = PlayerPrefs.GetString(key, string.Empty);
            // The generator runs only when no usable seed is remembered; it packs a random 32-bit
            // value above the tick count to make 64 bits.
            var seed = EndlessRunSeed.Resolve(
                night, remembered,
                () => (((ulong) (uint) UnityEngine.Random.Range(int.MinValue, int.MaxValue)) << 32) |
                      (uint) Environment.TickCount,
                out var resolved);
            // Preferences are written only when the resolved seed changed, which keeps a disk
            // write off every night build.
            if (resolved != remembered)
            {
                PlayerPrefs.SetString(key, resolved);
                PlayerPrefs.Save();
            }
            return StorySeed.Stream(seed, "endless run " + slot.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// An endless night's plan, once, seeded from the run (persisted day +
        /// save seed + slot), tiered by the night the run has reached. Changes
        /// nothing the plan does not ask for: every door still decides at its
        /// own moment and passes when the store cannot deal it.
        /// </summary>
        private EndlessNight EndlessFor(CurrentDayManager day)
        {
            if (!EndlessOn || day == null || !Core.GameRefs.IsHost || IsStory ||
                SaveManager.Instance == null) return null;

            var night = day.curDay;
            var mode = GameMode;
            // Keyed by slot, mode and night, so a new night or a switch of mode replans while
            // repeated builds of the same night reuse the plan.
            var key = SaveManager.CurrentSaveSlot.ToString(CultureInfo.InvariantCulture) + "/" + mode + "/" + night.ToString(CultureInfo.InvariantCulture);
            if (_endless != null && _endlessKey == key) return _endless;

            var firstNight = EndlessPlanner.FirstNightFor(mode);
            var stream = RunStream(night);
            var ask = new EndgameAsk
            {
                Night = night, Endless = true,
                Tier = EndlessPlanner.TierFor(Math.Max(1, night - firstNight + 1)),
                Reason = "endless", Seed = stream,
            };
            var why = Net.ChannelModule.Live?.WhyPackPeopleAreHeld();
            var health = ContentHealth.Current;

            _endless = EndlessPlanner.Plan(new EndlessInputs
            {
                Night = night,
                FirstNight = firstNight,
                RunSeed = stream,
                Settings = new EndlessSettings
                {
                    On = true,
                    MilestoneEvery = _config.GetInt("49 Endgame", "Milestone Every"),
                    Escalation = _config.GetBool("49 Endgame", "Endless Escalation"),
                    Chaos = Core.ChaosState.On,
                },
                PeopleOn = why == null && health.WhyNot(CustomerCandidates.Needs) == null &&
                           _config.GetBool("60 Content", "Extra Customers"),
                CallsOn = why == null && health.WhyNot(new[] { "Dialogue" }) == null &&
                          _config.GetBool("65 Cut Content", "Extra Phone Lines"),
                ReviewsOn = why == null && health.WhyNot(new[] { "Misc Text" }) == null &&
                            _config.GetBool("60 Content", "Extra Reviews"),
                SetPieces = EndgameHooks.OfferedSetPieces(ask),
                StoreLife = EndgameHooks.OfferedStoreLife(ask),
            });
            _endlessKey = key;
            Log.Info(_endless.Describe());
            return _endless;
        }

        /// <summary>
        /// Notes on the night plan what the last night or an endless milestone
        /// brings. Host only.
        /// </summary>
        private void NightBuilt(CurrentDayManager day)
        {
            // A day that is still waiting on its network spawn is skipped, so the note is written
            // once the night is really built.
            if (day == null || !Core.GameRefs.IsHost || day._waitingOnNetworkSpawn)
                return;

            if (IsStory && day.curDay == 13)
            {
                var finale = FinaleFor(day);
                if (finale != null && finale.Why == null)
                    NightPlanModule.Note("the last night calls back " + finale.Threads.Count + " threads of the run");
                return;
            }

            var endless = EndlessFor(day);
            if (endless?.Milestone != null)
                NightPlanModule.Note("milestone " + endless.Milestone.Number + ": " + endless.Milestone.Kind);
        }

        /// <summary>
        /// From the night's second half on, asks once for the endless night's set
        /// piece or store-life piece. The host only.
        /// </summary>
        private void BeforeOccurrence(CurrentDayManager day)
        {
            if (_pieceAsked || day == null || !Core.GameRefs.IsHost || IsStory) return;
            var endless = EndlessFor(day);
            var list = day.listOfOccurrences;
            // Asks only once the night is halfway through its occurrences; with 9 occurrences,
            // from index 4 on.
            if (endless == null || list == null || day.curOccurrence < list.Count / 2) return;

            // The milestone's own set piece takes precedence over the pool's
            // Stranger so the two never collide.
            string id = null;
            Func<string, EndgameAsk, bool> ask = null;
            if (endless.Milestone?.Kind == MilestoneKind.SetPiece || endless.Stranger == StrangerKind.SetPiece)
            {
                id = endless.Milestone?.Kind == MilestoneKind.SetPiece ? endless.Milestone.Id : endless.StrangerId;
                ask = EndgameHooks.RunSetPiece;
            }
            else if (endless.Milestone?.Kind == MilestoneKind.StoreLife || endless.Stranger == StrangerKind.StoreLife)
            {
                id = endless.Milestone?.Kind == MilestoneKind.StoreLife ? endless.Milestone.Id : endless.StrangerId;
                ask = EndgameHooks.RunStoreLife;
            }
            if (id == null) return;
            // Marked as asked before the call, so a piece that cannot run is not asked for again
            // on every later occurrence tonight.
            _pieceAsked = true;

            var request = new EndgameAsk
            {
                Night = day.curDay, Endless = true, Tier = endless.Tier,
                Reason = endless.Milestone != null ? "milestone" : "stranger",
                Seed = RunStream(day.curDay),
            };
            Core.Diagnostics.Doing("endgame asks for " + id);
            if (ask != null && ask(id, request))
                Fired(request.Reason + " " + id);
            else
                Log.Info("night " + day.curDay + ": " + id + " was asked for and could not run tonight");
        }

        // ------------------------------------------------------------------
        // Reviews
        // ------------------------------------------------------------------

        /// <summary>
        /// Puts the review the last night or an endless milestone asks for in
        /// place of the one the game drew, when every machine can read its row.
        /// -1 leaves the game's own.
        /// </summary>
        private int ReviewFor(int drawn, bool perfect, string level)
        {
            // Cleared on every draw, so a pending review from an earlier draw can never be matched
            // against this one.
            _pendingReview = -1;
            // Only ordinary reviews are replaced, and only when every machine can read the review
            // rows, so no guest is shown a row it lacks.
            if (!Core.GameRefs.IsHost || !ContentIntegrity.IsOrdinaryReview(perfect, drawn) ||
                !Content.ReviewRows.EveryMachineReads)
                return -1;

            var day = CurrentDayManager.Instance;
            var review = -1;
            if (IsStory && day != null && day.curDay == 13)
                review = FinaleFor(day)?.RowFor(perfect, _epilogueUsed) ?? -1;
            else if (!IsStory && perfect)
            {
                var milestone = EndlessFor(day)?.Milestone;
                if (milestone?.Kind == MilestoneKind.Review &&
                    !_firedTonight.Contains("review " + milestone.Id) &&
                    int.TryParse(milestone.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    review = id;
            }
            // Zero and below mean there is no review to put in, so the game's own drawn review
            // stands.
            if (review <= 0) return -1;

            // The row's key is built exactly as the review table names it, so a missing row is
            // caught here and never shown blank.
            var key = perfect ? "Perfect Review " + review : level + " Stock Review " + review;
            if (!GameText.HasMiscRow("Reviews", key))
            {
                LogOnce(key + " is not in the review table, so the endgame leaves that review alone");
                return -1;
            }

            _pendingReview = review;
            _pendingPerfect = perfect;
            return review;
        }

        /// <summary>Marks what tonight's planned review turned out to be.</summary>
        private void ReviewDrawn(int shown, bool perfect)
        {
            // Marked only when the game shows the exact number and kind that was put in; anything
            // else clears the pending value and records nothing.
            if (_pendingReview <= 0 || shown != _pendingReview || perfect != _pendingPerfect)
            {
                _pendingReview = -1;
                return;
            }

            var number = _pendingReview;
            _pendingReview = -1;
            var theme = _finale?.ThemeOf(number, perfect);
            // Story themes go into the used list so that the last night's later reviews pick other
            // themes.
            if (IsStory && theme != null)
            {
                _epilogueUsed.Add(theme.Value);
                Fired("the town on " + theme.Value);
            }
            else
                Fired("review " + number.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------
        // The report and the night's close
        // ------------------------------------------------------------------

        private void BeforeTally(StoreManager store)
        {
            // The state is caught before the tally, so the report runs only on the call that turns
            // completion from false to true. A null store counts as already done.
            _completedBefore = store == null || store.everyoneCompleted;
            // The night is captured before the tally, since completing the day may move the save's
            // night on.
            _completingNight = Core.GameRefs.SaveNight;
        }

        private void AfterTally(StoreManager store)
        {
            if (_completedBefore || store == null || !store.everyoneCompleted || !Core.GameRefs.IsHost) return;

            var fired = string.Join("; ", _firedTonight);
            if (IsStory && _completingNight == (int) CurrentDayManager.GameDay.Day13Night && _finale != null)
            {
                // The ending page, cold: the whole run read off the two books.
                var record = RunRecord.From(ConsequencesModule.Live?.Book(), (int) CurrentDayManager.GameDay.Day13Night,
                    EndgameHooks.ReadArcEndings());
                var line = "the run, all thirteen nights: " + record.Describe();
                Log.Info(line);
                Core.Diagnostics.Marker("endgame: " + line);
                Core.Diagnostics.Marker("endgame: the last night brought " + (fired.Length == 0 ? "nothing it planned" : fired));
            }
            else if (!IsStory && _firedTonight.Count > 0)
                Log.Info("endless night " + _completingNight + " brought " + fired);
        }

        /// <summary>Records what the plan did tonight, and writes it down once.</summary>
        private void Fired(string what)
        {
            // A repeat name is dropped, so notes, log lines and the night's total count each thing
            // once.
            if (!_firedTonight.Add(what)) return;
            NightPlanModule.Note(what);
            Log.Info("night " + Core.GameRefs.SaveNight + ": " + what);
        }

        private void ResetTonight()
        {
            _epilogueUsed.Clear();
            _firedTonight.Clear();
            _pendingReview = -1;
            _pieceAsked = false;
        }

        /// <summary>
        /// Each newly loaded scene begins a fresh night's bookkeeping.
        /// </summary>
        private void OnSceneReady() => ResetTonight();

        // ------------------------------------------------------------------
        // Patches
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
        internal static class NightBuiltPatch
        {
            /// <summary>
            /// Low priority lets other postfixes finish building the night before it is noted.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(CurrentDayManager __instance)
            {
                _live?.NightBuilt(__instance);
            }
        }

        [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.PlayNextOccurence))]
        internal static class OccurrencePatch
        {
            private static void Prefix(CurrentDayManager __instance)
            {
                _live?.BeforeOccurrence(__instance);
            }
        }

        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
        internal static class ReviewPatch
        {
            /// <summary>
            /// Priority 60 runs this prefix after default-priority prefixes, so the endgame's
            /// choice of review is the last word on the index.
            /// </summary>
            [HarmonyPriority(60)]
            private static void Prefix(ref int reviewIndex, bool perfectReview, string reviewLevel)
            {
                var review = _live?.ReviewFor(reviewIndex, perfectReview, reviewLevel) ?? -1;
                if (review > 0) reviewIndex = review;
            }

            private static void Postfix(int reviewIndex, bool perfectReview)
            {
                _live?.ReviewDrawn(reviewIndex, perfectReview);
            }
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CheckWhosCompletedDay))]
        internal static class TallyPatch
        {
            private static void Prefix(StoreManager __instance) => _live?.BeforeTally(__instance);

            private static void Postfix(StoreManager __instance) => _live?.AfterTally(__instance);
        }

        [HarmonyPatch(typeof(FusionNetworkManager), "OnSceneLoadDone")]
        internal static class SceneReadyPatch
        {
            private static void Postfix() => _live?.OnSceneReady();
        }
    }
}
