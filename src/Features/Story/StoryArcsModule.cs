using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Consequences;
using Overtime.Features.Content;
using Overtime.Features.Night;
using Overtime.Logic;
using Overtime.Net;

namespace Overtime.Features.Story
{
    /// <summary>
    /// Small stories carried across nights of one save: who comes back, what the phone is trying
    /// to say, what a patron asked for. Host-decided, single player included.
    /// </summary>
    internal sealed class StoryArcsModule : ModuleBase
    {
        private static StoryArcsModule _live;

        private readonly OvertimeConfig _config;
        private readonly ArcTextPresenter _presenter;
        private ChannelModule _channel;

        private ArcPlan _plan;
        private ArcFacts _facts;
        private int _planSeed;
        private bool _planTold;
        /// <summary>
        /// Ids compare ordinally, so case or culture never merge two beats.
        /// </summary>
        private readonly HashSet<string> _fired = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// _told is not cleared on Revert or when a plan is rebuilt, so a message is logged at most
        /// once while the module lives.
        /// </summary>
        private readonly HashSet<string> _told = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// -1 marks "no plan yet", so FiredOn returns nothing until a night has been planned.
        /// </summary>
        private int _planNight = -1;
        private int _planSlot = -1;

        public StoryArcsModule(OvertimeConfig config) : base("StoryArcs")
        {
            _config = config;
            _presenter = new ArcTextPresenter(Log);
        }

        public override bool Enabled => _config.GetBool("00 Overtime", "New Content");

        internal static StoryArcsModule Live => _live;

        /// <summary>Whether tonight's writing carries a schedule someone asked for a night early.</summary>
        internal static bool NoteDue(int night)
        {
            var shown = _live?._presenter.Shown;
            return shown != null && shown.Night == night && shown.Note != null;
        }

        /// <summary>
        /// True from the morning before a night some arc has already placed, this needs nothing of
        /// tonight's presentation, so the day's own call can ask for it before there is one.
        /// </summary>
        internal static bool NoteDueAhead(int night)
        {
            var live = _live;
            // Guests and non-story saves never plan, so this stays false for them whatever the
            // arcs hold.
            if (live == null || !GameRefs.IsHost || !IsStory)
            {
                return false;
            }
            var plan = live.Plan(night);
            return plan != null && plan.Planned && plan.On(ArcSurface.Note).Count > 0;
        }

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(NightBuiltPatch),
            typeof(ReviewPatch),
            typeof(SceneReadyPatch),
            typeof(CheckMailPatch),
            typeof(TextStartPatch),
        };

        protected override void Apply()
        {
            _channel = ChannelModule.Live;
            if (_channel != null)
            {
                _channel.Handle(WireMessageId.ArcText, OnTexts);
                _channel.GuestGreeted += OnGuestGreeted;
            }
            else
            {
                Log.Warning("the channel is not loaded, so guests will not see the arcs' emails or pages");
            }

            _presenter.Written += OnWritten;
            EndgameHooks.ArcEndings = Endings;
            EndgameHooks.ArcFinale = Finale;
            SetPieceHooks.HomecomingPeople = HomecomingPeople;

            // _live is set last, after handlers and hooks are in place, so the static entry points
            // return nothing while Apply is unfinished.
            _live = this;
            Log.Info("Story Arcs is " + (Settings.On ? "on" : "off") + ", " + Settings.PerSave
                     + " of the " + StoryArcBook.All.Count + " arcs a save");
        }

        protected override void Revert()
        {
            if (_channel != null)
            {
                _channel.Forget(WireMessageId.ArcText);
                _channel.GuestGreeted -= OnGuestGreeted;
            }
            _presenter.Written -= OnWritten;
            // The presenter forgets what it showed, so NoteDue is false after Revert.
            _presenter.Forget();
            EndgameHooks.ArcEndings = null;
            EndgameHooks.ArcFinale = null;
            SetPieceHooks.HomecomingPeople = null;
            _plan = null;
            _facts = null;
            _planNight = -1;
            _fired.Clear();
            // Clearing _live first stops every static entry point and patch, since each one
            // returns or does nothing on null.
            _live = null;
        }

        private ArcSettings Settings => new ArcSettings
        {
            On = _config.GetBool("46 Consequences", "Story Arcs")
                 && _config.GetBool("46 Consequences", "Consequences"),
            PerSave = _config.GetInt("46 Consequences", "Arcs Per Save"),
        };

        /// <summary>
        /// Only game modes below 1 count as story saves; every arc path checks this before
        /// planning.
        /// </summary>
        private static bool IsStory => SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1;

        /// <summary>The arcs a night was planned with, null where none is wanted.</summary>
        internal static ArcPlan PlanFor(int night) => _live?.Plan(night);

        /// <summary>Whether an arc holds this person on this night, the book decides where there is no plan.</summary>
        internal static bool Holds(string id, int night)
        {
            var plan = PlanFor(night);
            // Without a planned night the book alone decides whether someone is an arc speaker, so
            // patrons keep their arc lines even when no arc runs.
            return plan == null || !plan.Planned ? StoryArcBook.IsArcSpeaker(id) : plan.Holds(id);
        }

        /// <summary>The patrons an arc asked for among tonight's candidates, in the order it asked.</summary>
        internal static IReadOnlyList<CustomerSpec> PinnedTonight(IEnumerable<CustomerSpec> candidates, int night)
        {
            var live = _live;
            var plan = PlanFor(night);
            var pinned = new List<CustomerSpec>();
            if (plan == null || !plan.Planned)
            {
                return pinned;
            }
            // Candidates are read into a list once, because each cue searches the whole list.
            var poll = candidates != null ? candidates.ToList() : new List<CustomerSpec>();
            foreach (var cue in plan.On(ArcSurface.Customer))
            {
                // The first matching candidate is taken, so a repeated DialogueId pins only one
                // body.
                var spec = poll.FirstOrDefault(s => s != null && s.DialogueId == cue.ContentId);
                if (spec == null)
                {
                    live.LogOnce("night " + night + ": " + cue.Beat.Id + " sends " + cue.ContentId
                                 + ", whose body is not free tonight, so it waits");
                    continue;
                }
                pinned.Add(spec);
            }
            return pinned;
        }

        /// <summary>The call a night's plan sends ahead of the day's own, or null where it sends none.</summary>
        internal static PhoneScript CallFor(int night)
        {
            // Only the first call cue is used; a plan placing several calls sends just one ahead
            // of the day's.
            var cue = PlanFor(night)?.On(ArcSurface.Call).FirstOrDefault();
            return cue != null ? PhoneScripts.Find(cue.ContentId) : null;
        }

        /// <summary>A patron is let in, fires the beat an arc put under that person.</summary>
        internal static void WentIn(CustomerSpec spec)
        {
            var live = _live;
            var cue = spec == null ? null : live?._plan?.Find(spec.DialogueId);
            if (cue != null && cue.Surface == ArcSurface.Customer)
            {
                live.Fire(cue);
            }
        }

        /// <summary>A phone call lands, fires the beat an arc put under the script.</summary>
        internal static void Rang(string callId)
        {
            var live = _live;
            var cue = live?._plan?.Find(callId);
            if (cue != null && cue.Surface == ArcSurface.Call)
            {
                live.Fire(cue);
            }
        }

        /// <summary>Everything tonight has already carried, so the paper can hold to it.</summary>
        internal static IReadOnlyList<string> FiredOn(int night)
        {
            var live = _live;
            if (live == null || live._planNight != night || live._plan == null)
            {
                return Array.Empty<string>();
            }
            var fired = live._fired.ToList();
            foreach (var cue in live._plan.On(ArcSurface.Email))
            {
                // Tonight's emails count as carried even before they fire, because the inbox shows
                // them from the start of the night.
                if (!fired.Contains(cue.EchoId))
                {
                    fired.Add(cue.EchoId);
                }
            }
            return fired;
        }

        /// <summary>The payoffs a night's plan holds, read to write the ending straight.</summary>
        internal static IReadOnlyList<ArcCue> PayoffsDue(int night) => PlanFor(night)?.Payoffs ?? Array.Empty<ArcCue>();

        private IReadOnlyList<string> HomecomingPeople(int night)
        {
            var plan = Plan(night);
            // Homecoming needs the save stream from the facts, so there are no people until a plan
            // has been built.
            return plan != null && _facts != null ? StoryArcs.HomecomingPeople(plan, _facts.SaveStream) : Array.Empty<string>();
        }

        /// <summary>Each message once, so a plan that stays out of reach is not logged every night.</summary>
        internal void LogOnce(string message)
        {
            if (_told.Add(message))
            {
                Log.Info(message);
            }
        }

        private ArcFacts FactsFor(int night)
        {
            var saveManager = SaveManager.Instance;
            if (saveManager == null)
            {
                return null;
            }
            var slot = SaveManager.CurrentSaveSlot;
            var seed = StoryVarietyModule.SaveSeed(saveManager);
            // A non-null reason means pack people are held back, which turns off both extra
            // patrons and extra phone lines.
            var cut = ChannelModule.Live?.WhyPackPeopleAreHeld();
            var health = ContentHealth.Current;
            return new ArcFacts
            {
                Night = night,
                Story = IsStory,
                SaveStream = StorySeed.ForSave(seed, slot),
                Ledger = ConsequencesModule.Live?.Book(),
                Settings = Settings,
                PeopleOn = cut == null && health.WhyNot(CustomerCandidates.Needs) == null
                           && _config.GetBool("60 Content", "Extra Customers"),
                CallsOn = cut == null && health.WhyNot(new[] { "Dialogue" }) == null
                          && _config.GetBool("65 Cut Content", "Extra Phone Lines"),
                MailOn = health.WhyNot(new[] { "Misc Text" }) == null,
                ReviewsOn = health.WhyNot(new[] { "Misc Text" }) == null
                            && _config.GetBool("60 Content", "Extra Reviews"),
            };
        }

        /// <summary>The plan a night is written to, host-decided and rebuilt only when tonight is.</summary>
        private ArcPlan Plan(int night)
        {
            if (!GameRefs.IsHost || SaveManager.Instance == null)
            {
                return null;
            }
            var slot = SaveManager.CurrentSaveSlot;
            var seed = StoryVarietyModule.SaveSeed(SaveManager.Instance);
            // The cached plan is reused only while night, save slot and save seed all match; a
            // change in any of them rebuilds it and empties the fired set, so beats from another
            // night or save never count as carried here.
            if (_plan != null && _planNight == night && _planSlot == slot && _planSeed == seed)
            {
                return _plan;
            }
            _facts = FactsFor(night);
            _plan = StoryArcs.Plan(_facts);
            _planNight = night;
            _planSlot = slot;
            _planSeed = seed;
            // A rebuilt plan has not been told or shown yet, so NightBuilt will log it and send
            // its writing again.
            _planTold = false;
            _fired.Clear();
            return _plan;
        }

        private void Fire(ArcCue cue)
        {
            // Beats are deduplicated by EchoId, not ContentId, so a beat reached from several
            // hooks (inbox, text written, patron let in) is noted and logged only once per plan.
            if (cue == null || !_fired.Add(cue.EchoId))
            {
                return;
            }
            NightPlanModule.Note(cue.IsPayoff
                ? cue.Arc.Title + " ended: " + cue.Beat.Ending
                : cue.Arc.Title + " (" + cue.Beat.Id + ")");
            Log.Info("night " + _planNight + ": " + cue.Beat.Id + " (" + cue.Surface + " " + cue.ContentId + ")"
                     + (cue.IsPayoff ? ", " + cue.Arc.Id + " ends: " + cue.Beat.Ending : string.Empty));
        }

        /// <summary>Host only, in story saves; tells the night's plan once and shows its writing.</summary>
        private void NightBuilt(CurrentDayManager day)
        {
            if (day == null || !GameRefs.IsHost || !IsStory)
            {
                return;
            }
            // Plan returns null for guests or with no save loaded, which ends the method here.
            var plan = Plan(day.curDay);
            // SetUpDay can run more than once for the same plan; _planTold keeps the description,
            // the fired mail and the broadcast to the first run.
            if (plan == null || _planTold)
            {
                return;
            }
            _planTold = true;
            Log.Info(plan.Describe());
            // An unplanned night is still described once but shows and sends no writing.
            if (!plan.Planned)
            {
                return;
            }

            var payload = new ArcTextPayload(day.curDay);
            foreach (var cue in StoryArcs.Inbox(_facts))
            {
                // Only mail whose content id the plan holds is a beat and fires; other inbox mail
                // is shown but marked as not echoed.
                var echoed = plan.Find(cue.ContentId) != null;
                payload.Mail.Add(new ArcShown(cue.ContentId, echoed, cue.Names));
                if (echoed)
                {
                    Fire(plan.Find(cue.ContentId));
                }
            }
            var paper = plan.On(ArcSurface.Paper).FirstOrDefault();
            var note = plan.On(ArcSurface.Note).FirstOrDefault();
            // Paper and note take only the first cue of their surface and are always marked
            // echoed, since the plan placed them.
            payload.Paper = paper == null ? null : new ArcShown(paper.ContentId, true, paper.Names);
            payload.Note = note == null ? null : new ArcShown(note.ContentId, true, note.Names);

            _presenter.Show(payload);
            // The host always shows the payload locally, but guests get it only when it has
            // something in it.
            if (payload.Any)
            {
                _channel?.Broadcast(WireMessageId.ArcText, payload.Encode());
            }
        }

        private void OnWritten(string textId)
        {
            if (!GameRefs.IsHost)
            {
                return;
            }
            var cue = _plan?.Find(textId);
            // Only paper and note fire on being written; mail fires when the inbox is built and
            // calls and patrons fire through their own hooks.
            if (cue != null && (cue.Surface == ArcSurface.Paper || cue.Surface == ArcSurface.Note))
            {
                Fire(cue);
            }
        }

        private void OnTexts(int senderPlayerId, byte[] payload)
        {
            // The host decided this writing and already shows it, so only guests take the
            // broadcast.
            if (GameRefs.IsHost)
            {
                return;
            }
            ArcTextPayload texts;
            if (!ArcTextPayload.TryDecode(payload, out texts))
            {
                Log.Warning("dropped the arcs' writing for tonight, it did not decode");
                return;
            }
            _presenter.Show(texts);
        }

        private void OnGuestGreeted(PlayerRef player)
        {
            var texts = _presenter.Shown;
            // A guest who joins late gets only writing made for the save's current night, never a
            // stale payload from an earlier one.
            if (!GameRefs.IsHost || texts == null || !texts.Any || texts.Night != GameRefs.SaveNight)
            {
                return;
            }
            _channel.SendToPlayer(player, WireMessageId.ArcText, texts.Encode());
        }

        /// <summary>A loaded night has nothing still drawn, so decided beats can draw again.</summary>
        private void OnSceneReady()
        {
            _presenter.SceneChanged();
            // A loaded scene redraws nothing it had, so clearing the fired set and _planTold lets
            // tonight's beats fire again and the writing be sent again.
            _fired.Clear();
            _planTold = false;
        }

        /// <summary>
        /// A perfect review re-pointed at the row an arc staged for tonight, or -1 where none is.
        /// </summary>
        private int ReviewRowFor(bool perfectReview, int rolled)
        {
            if (!perfectReview || !GameRefs.IsHost || !ContentIntegrity.IsOrdinaryReview(true, rolled)
                || !ReviewRows.EveryMachineReads)
            {
                return -1;
            }
            var cue = Plan(GameRefs.SaveNight)?.On(ArcSurface.Review).FirstOrDefault();
            int row;
            // A review beat already fired tonight is not re-pointed again, and a content id that
            // does not parse as an integer never replaces the row.
            if (cue == null || _fired.Contains(cue.EchoId) || !int.TryParse(cue.ContentId, out row))
            {
                return -1;
            }
            // A row missing from the review table leaves the beat waiting instead of pointing the
            // review at a row that is not there.
            if (!GameText.HasMiscRow("Reviews", "Perfect Review " + cue.ContentId))
            {
                LogOnce("Perfect Review " + cue.ContentId + " is not in the review table, so "
                        + cue.Beat.Id + " waits");
                return -1;
            }
            Fire(cue);
            return row;
        }

        /// <summary>The arcs this save has ended, or none where there is no save loaded.</summary>
        private IReadOnlyList<ArcEnding> Endings()
        {
            // Ending needs no planning, so a plan that cannot start is no reason to lose it.
            var facts = FactsFor(int.MaxValue);
            return facts == null
                ? Array.Empty<ArcEnding>()
                : StoryArcs.Ended(facts)
                    .Select(e => new ArcEnding(e.Item1.Id, e.Item2.Id, e.Item2.Dark,
                        e.Item1.Title + ": " + e.Item2.Ending))
                    .ToList();
        }

        /// <summary>The reaction to put under a loaded night's closing call, or none where the night does not earn it.</summary>
        private static ArcCallback Finale(ArcEnding ending)
        {
            var row = StoryArcs.FindBeat(ending?.Ending).Item2;
            // A FinaleRow of zero or less means this ending earns no reaction under the closing
            // call.
            return row == null || row.FinaleRow <= 0
                ? null
                : new ArcCallback { Ending = ending, PerfectRow = row.FinaleRow };
        }

        [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
        internal static class NightBuiltPatch
        {
            /// <summary>
            /// Low priority puts this postfix after higher-priority SetUpDay postfixes, so the day
            /// it reads is already set up.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(CurrentDayManager __instance) => _live?.NightBuilt(__instance);
        }

        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
        internal static class ReviewPatch
        {
            /// <summary>
            /// Priority 20 is low in Harmony's order, so this prefix runs after most others have
            /// set reviewIndex.
            /// </summary>
            [HarmonyPriority(20)]
            private static void Prefix(ref int reviewIndex, bool perfectReview)
            {
                var overridden = _live?.ReviewRowFor(perfectReview, reviewIndex) ?? -1;
                // Only a positive row replaces the game's roll; -1 leaves the rolled review as it
                // was.
                if (overridden > 0)
                {
                    reviewIndex = overridden;
                }
            }
        }

        [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
        internal static class SceneReadyPatch
        {
            private static void Postfix() => _live?.OnSceneReady();
        }

        /// <summary>The inbox paints when it is opened, so the arcs' mail is written again then.</summary>
        [HarmonyPatch(typeof(EmailManager), nameof(EmailManager.Rpc_CheckMail))]
        internal static class CheckMailPatch
        {
            private static void Postfix() => _live?._presenter.Refresh();
        }

        [HarmonyPatch(typeof(LanguageText), nameof(LanguageText.Start))]
        internal static class TextStartPatch
        {
            private static void Postfix(LanguageText __instance) => _live?._presenter.Started(__instance);
        }
    }
}
