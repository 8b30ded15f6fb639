/*
 * Plans an occasional scripted night (a set piece) on the host from the save's seed and carries it
 * out through Harmony hooks on the day manager, the lights, the mail, reviews, customers and scene
 * loading. PlanFor decides once per night, slot and seed. OnNightBuilt then broadcasts a notice
 * that guests decode in OnNotice, and both sides swap that night's email through UseEmail and
 * ApplyEmail. During the night, the occurrence prefix and postfix ring the set piece's call, send
 * thief waves and sample the store for an inspection. Grade scores the inspection once and stores
 * the result in PlayerPrefs for the next morning's email. Per-night state lives in instance fields
 * cleared by Forget, and the static patch classes reach the module through _live, which Apply sets
 * and Revert clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.CutContent;
using Overtime.Features.Events;
using Overtime.Features.Content;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.SetPieces;

/// <summary>
/// Host-side handlers check GameRefs.IsHost themselves, while the email path runs on host and
/// guests alike.
/// </summary>
internal sealed class SetPieceModule : ModuleBase
{
    /// <summary>
    /// Occurrence rows are matched with ordinal equality: an EVENT row may ring the game's own
    /// phone, and an END DAY row triggers grading.
    /// </summary>
    private const string EventToken = "EVENT";
    private const string EndDayToken = "END DAY";
    /// <summary>
    /// Name handed to Unity's Invoke on the day manager for delayed thief spawns, so it must match
    /// the method SpawnThief.
    /// </summary>
    private const string SpawnThiefMethod = "SpawnThief";
    /// <summary>
    /// Sender key that Resign replaces when the email comes from the broadcaster.
    /// </summary>
    private const string ManagerFromLine = "FROM: Store Manager";
    /// <summary>Seconds after the lights come back before the help-line's thief walks in.</summary>
    private const float ThiefAfterFixDelay = 8f;
    /// <summary>The story's own lights-out night, which keeps its own customer rules.</summary>
    private const int StoryLightsNight = 2;

    /// <summary>
    /// Patches read this field and do nothing while it is null, that is before Apply and after
    /// Revert.
    /// </summary>
    private static SetPieceModule _live;

    private readonly OvertimeConfig _config;
    private readonly PackGate _calls;
    private readonly PackGate _text;
    /// <summary>
    /// Never cleared by Forget, so each distinct LogOnce message is logged at most once for the
    /// life of the module.
    /// </summary>
    private readonly HashSet<string> _loggedProblems = new(StringComparer.Ordinal);
    /// <summary>
    /// One (hygiene, stock) pair per occurrence on an inspection night, fed to
    /// SetPieceInspection.Grade.
    /// </summary>
    private readonly List<(double Hygiene, double Stock)> _samples = new();

    private ChannelModule _channel;
    private SetPiecePlan _plan;
    /// <summary>
    /// True once PlanFor has decided for the cached night, even when the decision was no set piece,
    /// so a repeat call returns the null plan without deciding again.
    /// </summary>
    private bool _planned;
    /// <summary>Which night, which slot, which save the plan is for.</summary>
    private int _planNight = -1;
    private int _planSlot = -1;
    private int _planSeed = -1;
    /// <summary>
    /// Last notice the host broadcast, kept for late guests and to stop a rebuilt night from
    /// sending a second one.
    /// </summary>
    private SetPieceNotice _notice;

    /// <summary>
    /// _called stops a second ring; _callArmed is set when the lights come back, for a plan whose
    /// call waits for the fix.
    /// </summary>
    private bool _called;
    private bool _callArmed;
    /// <summary>
    /// Each wave flag is set before spawning, so each wave goes out at most once per plan.
    /// </summary>
    private bool _waveSent;
    private bool _secondWaveSent;
    /// <summary>Where the crew walks in, in the script's own occurrence numbers.</summary>
    private int _waveBeat = -1;
    private int _secondWaveBeat = -1;

    /// <summary>
    /// Inspection tallies: counter customers whose patience ran out, and customers killed where the
    /// game would punish it.
    /// </summary>
    private int _walkouts;
    private int _shot;
    private bool _graded;
    /// <summary>
    /// At most one perfect review and one tier review are replaced per plan.
    /// </summary>
    private bool _perfectSwapped;
    private bool _tierSwapped;
    private bool _thiefAfterFixSent;
    /// <summary>
    /// The email key and its night survive Forget. _emailApplied only controls whether the swap is
    /// logged.
    /// </summary>
    private string _emailKey;
    private int _emailNight = -1;
    private bool _emailFromNet;
    private bool _emailApplied;

    public SetPieceModule(OvertimeConfig config) : base("SetPieces")
    {
        _config = config;
        // _calls gates the dialogue pack the set piece's phone call needs; _text gates the misc
        // text used for the email, the reviews and the bonus row.
        _calls = new PackGate(Log, "Dialogue").OnEveryMachine();
        _text = new PackGate(Log, "Misc Text").OnEveryMachine();
    }

    /// <summary>
    /// Both the global New Content option and the Story Variety set-piece option must be on.
    /// </summary>
    public override bool Enabled =>
        _config.GetBool("00 Overtime", "New Content")
        && _config.GetBool("45 Story Variety", "Set Pieces");

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(NightBuiltPatch), typeof(OccurrencePatch), typeof(LightsOutPatch),
        typeof(LightsBackPatch), typeof(MailPatch), typeof(MailOpenedPatch),
        typeof(ReviewPatch), typeof(WalkedOutPatch), typeof(ShotPatch),
        typeof(DayCompletePatch), typeof(SceneReadyPatch)
    };

    protected override void Apply()
    {
        // Without a channel module everything still runs locally, and broadcasts and guest sends
        // are skipped through _channel?.
        _channel = ChannelModule.Live;
        if (_channel != null)
        {
            _channel.Handle(WireMessageId.SetPiece, OnNotice);
            _channel.GuestGreeted += OnGuestGreeted;
            _channel.SessionClosed += OnSessionClosed;
        }
        // Lets an endless run ask which mid-night set pieces it may offer and then run one of
        // them.
        EndgameHooks.SetPieces = OfferedInEndless;
        EndgameHooks.RunSetPiece = RunInEndless;
        _live = this;
    }

    protected override void Revert()
    {
        // Only cleared while the hooks are still this module's own.
        if (EndgameHooks.RunSetPiece == (Func<string, EndgameAsk, bool>)RunInEndless)
        {
            EndgameHooks.SetPieces = null;
            EndgameHooks.RunSetPiece = null;
        }
        if (_channel != null)
        {
            _channel.Forget(WireMessageId.SetPiece);
            _channel.GuestGreeted -= OnGuestGreeted;
            _channel.SessionClosed -= OnSessionClosed;
        }
        // Nulling _live first turns every patch into a no-op. Forget and ForgetEmail then drop the
        // night's state and the email state.
        _live = null;
        Forget();
        ForgetEmail();
    }

    /// <summary>What tonight holds. Nothing while this module is off.</summary>
    internal static SetPiecePlan Tonight(CurrentDayManager day, NightInputs inputs) => _live?.PlanFor(day, inputs);

    /// <summary>
    /// Host only. The result is cached per (night, save slot, save seed): asking twice on night 3
    /// of the same save returns the same plan, while switching slots or seeds plans again.
    /// </summary>
    private SetPiecePlan PlanFor(CurrentDayManager day, NightInputs inputs)
    {
        if (day == null || inputs == null || !GameRefs.IsHost) { return null; }

        var save = SaveManager.Instance;
        var slot = SaveManager.CurrentSaveSlot;
        var saveSeed = StoryVarietyModule.SaveSeed(save);
        if (_planned && _planNight == inputs.Night && _planSlot == slot && _planSeed == saveSeed) { return _plan; }

        // Tallies, wave flags and the notice belong to the old plan, so they are cleared before
        // the new decision is recorded.
        Forget();
        _planned = true;
        _planNight = inputs.Night;
        _planSlot = slot;
        _planSeed = saveSeed;

        // Endless nights are recorded as planned with no plan; RunInEndless places mid-night
        // pieces for them instead.
        if (inputs.Endless || day.endlessMode) { return null; }

        // The schedule draws on a stream built from the save's seed and slot, not on the night
        // seed in inputs.
        var stream = StorySeed.ForSave(saveSeed, slot);
        var kind = SetPieceSchedule.On(stream, inputs.Night);
        if (kind == SetPieceKind.None) { return null; }
        // The night stays marked as planned with a null plan, so this check and its log run only
        // once per night.
        if (!StoryVarietyModule.FullTonight)
        {
            LogOnce("set pieces wait for Story Variety on Full (" + (StoryVarietyModule.NotFullTonight ?? "not Full tonight")
                    + "); tonight would have been " + SetPieceCatalogue.Name(kind));
            return null;
        }

        var inputsForPlan = new SetPieceInputs
        {
            Night = inputs.Night,
            NightSeed = inputs.Seed,
            SaveStream = stream,
            // A call is only ever asked for with Extra Phone Lines on.
            CallsOn = _calls.Open && _config.GetBool("65 Cut Content", "Extra Phone Lines"),
            EveryMachineOvertime = ChannelModule.Live?.WhyPackPeopleAreHeld() == null,
            VeteranHost = inputs.VeteranHost
        };
        _plan = SetPiecePlanner.Plan(kind, inputsForPlan);

        // CustomersOn only changes this log line; the plan itself does not depend on it.
        Log.Warning("night " + inputs.Night + ": " + _plan.Describe()
                    + (inputs.CustomersOn ? string.Empty : ", with nobody new tonight (Extra Customers is off or held)"));
        Diagnostics.Doing("set piece " + _plan.Name + " on night " + inputs.Night);
        return _plan;
    }

    /// <summary>The mid-night set pieces an endless run may offer, while the call pack is open.</summary>
    private System.Collections.Generic.IReadOnlyList<string> OfferedInEndless(EndgameAsk ask)
    {
        // Returns an empty array rather than null, so the endless side can always enumerate the
        // result.
        if (ask == null || !ask.Endless || !_calls.Open) { return Array.Empty<string>(); }
        return SetPieceCatalogue.MidNight;
    }

    /// <summary>Runs a mid-night set piece asked for by an endless run, placed from the
    /// occurrence the night has reached.</summary>
    private bool RunInEndless(string id, EndgameAsk ask)
    {
        // Refuses unless this machine is host, the id parses and the id is one of the catalogue's
        // mid-night pieces.
        var day = CurrentDayManager.Instance;
        if (ask == null || day == null || !GameRefs.IsHost) { return false; }
        if (!SetPieceCatalogue.TryParse(id, out var kind) || Array.IndexOf(SetPieceCatalogue.MidNight, id) < 0) { return false; }

        // A night that already has its own plan keeps it.
        if (_plan != null && _planNight == ask.Night) { return false; }

        // In endless mode the night seed stands in for the save stream, and VeteranHost is left at
        // its default.
        var fresh = SetPiecePlanner.Plan(kind, new SetPieceInputs
        {
            Night = ask.Night,
            NightSeed = ask.Seed,
            SaveStream = ask.Seed,
            CallsOn = _calls.Open && _config.GetBool("65 Cut Content", "Extra Phone Lines"),
            EveryMachineOvertime = ChannelModule.Live?.WhyPackPeopleAreHeld() == null
        });

        // Forget runs after planning and before the new plan is stored, so any earlier piece's
        // flags and tallies are dropped.
        Forget();
        _planned = true;
        _planNight = ask.Night;
        _planSlot = SaveManager.CurrentSaveSlot;
        _planSeed = StoryVarietyModule.SaveSeed(SaveManager.Instance);
        _plan = fresh;
        // Beats are placed relative to where the night is now. Example: with curOccurrence 5,
        // CallBeat is 4, so the call is due at once (5 >= 4 + 1), the first wave comes at 6 and a
        // second wave at 8. ConsiderThieves keeps these preset beats because they are no longer
        // -1.
        fresh.CallBeat = Math.Max(0, day.curOccurrence - 1);
        _waveBeat = day.curOccurrence + 1;
        _secondWaveBeat = fresh.SecondWave > 0 ? day.curOccurrence + 3 : -1;

        Log.Warning("night " + ask.Night + " (endless " + ask.Reason + ", tier " + ask.Tier + "): " + fresh.Describe());
        NightPlanModule.Note("set piece: " + SetPieceContent.Summary(fresh));
        // Tried immediately, so the call can ring without waiting for the next occurrence.
        ConsiderCalling(day, fresh);
        return true;
    }

    /// <summary>
    /// Postfix of SetUpDay; a night still waiting on its network spawn is skipped until a later
    /// SetUpDay.
    /// </summary>
    private void OnNightBuilt(CurrentDayManager day)
    {
        if (day == null) { return; }
        // Only the host decides; guests hear it over the wire.
        if (!GameRefs.IsHost || day._waitingOnNetworkSpawn) { return; }
        NightPlanModule.PlanFor(day);

        // One night, one notice: a rebuilt night keeps what it already sent.
        if (_notice != null && _notice.Night == day.curDay) { return; }

        var night = day.curDay;
        // A cached plan for a different night counts as no plan.
        var plan = _planNight == night ? _plan : null;
        // Tonight's email comes from the plan, or else from last night's inspection result.
        string emailKey = null;
        var emailFromNet = false;
        if (_text.Open)
        {
            if (plan != null)
            {
                emailKey = plan.EmailKey;
                emailFromNet = plan.EmailFromNet;
            }
            else if (!day.endlessMode)
            {
                // Reads the encoded result Grade wrote; a missing key reads as 0, and ResultFor
                // decides whether tonight is the morning after a graded inspection.
                var earlier = SetPieceInspection.ResultFor(PlayerPrefs.GetInt(InspectionKey, 0), night);
                if (earlier.HasValue) { emailKey = SetPieceInspection.EmailFor(earlier.Value); }
            }
        }
        // OnNotice compares against the literal "no set piece" to skip logging, so the two strings
        // must stay the same.
        var line = plan == null
            ? (emailKey == null ? "no set piece" : "the morning after the inspection")
            : plan.Describe();
        // A notice goes out even when nothing happens, so each guest replaces any email key it
        // held from an earlier night.
        _notice = new SetPieceNotice(night, line, emailKey, emailFromNet);
        _channel?.Broadcast(WireMessageId.SetPiece, _notice.Encode());
        // The host applies the email itself here; guests do so when the notice arrives.
        UseEmail(night, emailKey, emailFromNet);

        if (plan != null) { NightPlanModule.Note("set piece: " + SetPieceContent.Summary(plan)); }
    }

    private void OnGuestGreeted(Fusion.PlayerRef guest)
    {
        // A guest greeted after tonight's notice went out gets it sent on its own.
        if (_notice != null && GameRefs.IsHost) { _channel?.SendToPlayer(guest, WireMessageId.SetPiece, _notice.Encode()); }
    }

    private void OnNotice(int _, byte[] payload)
    {
        // Only guests act on a notice; the host already applied its own.
        if (GameRefs.IsHost || !SetPieceNotice.TryDecode(payload, out var notice)) { return; }
        if (notice.Line != "no set piece") { Log.Warning("the host's night " + notice.Night + ": " + notice.Line); }
        // A guest with the misc text pack closed passes a null key, which makes ApplyEmail change
        // nothing.
        UseEmail(notice.Night, _text.Open ? notice.EmailKey : null, notice.EmailFromNet);
    }

    /// <summary>
    /// Dropping the email on session close keeps a key from one session out of the next.
    /// </summary>
    private void OnSessionClosed() => ForgetEmail();

    /// <summary>The game's mail is set up several times over a night, so the night is kept
    /// with the key and the change is made again whenever the mail is there to change.</summary>
    private void UseEmail(int night, string key, bool fromNet)
    {
        _emailNight = night;
        _emailKey = key;
        _emailFromNet = fromNet;
        // Reset so the first successful swap for this key is logged.
        _emailApplied = false;
        ApplyEmail();
    }

    /// <summary>
    /// Called from UseEmail and again after every mail check and email click. It acts only when the
    /// current or save night equals _emailNight and the key has a row in UI Text 5. Mail views are
    /// indexed by night number.
    /// </summary>
    private void ApplyEmail()
    {
        if (_emailKey == null) { return; }
        var email = EmailManager.Instance;
        if (email == null || (GameRefs.CurrentNight != _emailNight && GameRefs.SaveNight != _emailNight)
            || !GameText.HasMiscRow("UI Text 5", _emailKey)) { return; }
        var views = email.viewEmailsByDay;
        var inboxes = email.inboxEmailsByDay;
        var night = _emailNight;
        if (views == null || night < 0 || night >= views.Length || views[night] == null) { return; }

        var swapped = false;
        // Inactive children are included. The second test also matches texts already switched on
        // an earlier call, so repeat calls still redraw and still reach the sender swap.
        foreach (var text in views[night].GetComponentsInChildren<LanguageText>(true))
        {
            if (text == null) { continue; }
            if (string.Equals(text.key, "Enjoy your shift!", StringComparison.Ordinal)) { text.key = _emailKey; }
            if (string.Equals(text.key, _emailKey, StringComparison.Ordinal)) { swapped = true; Redraw(text); }
        }
        // With no matching text on this night's view, the sender lines are left alone.
        if (!swapped) { return; }

        if (_emailFromNet)
        {
            // Both the open view and the inbox entry get the broadcaster's FROM line.
            Resign(views[night]);
            if (inboxes != null && night < inboxes.Length && inboxes[night] != null) { Resign(inboxes[night]); }
        }
        // Logs once per UseEmail, however many times the mail is rebuilt.
        if (!_emailApplied)
        {
            _emailApplied = true;
            Log.Info("the computer's email tonight is " + _emailKey);
        }
    }

    private static void Redraw(LanguageText text)
    {
        // An email that is showing redraws now; a closed one draws from the key when it
        // opens, so redrawing it here would spend time on a panel nobody can see.
        if (text.isActiveAndEnabled) { text.Start(); }
    }

    private static void Resign(GameObject email)
    {
        // Same two steps as ApplyEmail: replace the manager's FROM key, then redraw any text
        // already showing the new one.
        foreach (var text in email.GetComponentsInChildren<LanguageText>(true))
        {
            if (text != null && string.Equals(text.key, ManagerFromLine, StringComparison.Ordinal)) { text.key = "FROM: N.E.T."; }
            if (text != null && string.Equals(text.key, "FROM: N.E.T.", StringComparison.Ordinal)) { Redraw(text); }
        }
    }

    private void ForgetEmail()
    {
        // Clearing the key alone stops ApplyEmail; _emailFromNet is set again by the next
        // UseEmail.
        _emailKey = null;
        _emailNight = -1;
        _emailApplied = false;
    }

    /// <summary>
    /// Prefix of PlayNextOccurence, so it sees the row at curOccurrence before the game plays it.
    /// Host only, and only on the plan's night.
    /// </summary>
    private void BeforeOccurrence(CurrentDayManager day)
    {
        if (_plan == null || day == null || !GameRefs.IsHost || day.curDay != _planNight) { return; }
        var list = day.listOfOccurrences;
        var beat = day.curOccurrence;
        if (list == null || beat < 0 || beat >= list.Count) { return; }

        var row = list[beat];

        // An EVENT row that is about to ring the phone hangs up the set piece's own call first.
        if (string.Equals(row, EventToken, StringComparison.Ordinal) && EventCatalogue.RingsPhone(day.curDay)
            && !EventRollerModule.Placed(day, beat))
        {
            PhoneCallModule.HangUpSetPiece();
        }

        // Grading here scores the inspection before the day ends; the later DayComplete call is a
        // no-op through _graded.
        if (string.Equals(row, EndDayToken, StringComparison.Ordinal)) { Grade(); }
    }

    /// <summary>
    /// Postfix of PlayNextOccurence, after the game has played the occurrence.
    /// </summary>
    private void AfterOccurrence(CurrentDayManager day)
    {
        var plan = _plan;
        if (plan == null || day == null || !GameRefs.IsHost || day.curDay != _planNight) { return; }

        ConsiderCalling(day, plan);
        ConsiderThieves(day, plan);

        // The inspection samples the store after every occurrence.
        if (plan.Kind == SetPieceKind.Inspection) { Sample(); }
    }

    /// <summary>The call goes out the occurrence after its beat, or once the power is back
    /// when it waits for the fix, and never while the game's own call is up next.</summary>
    private void ConsiderCalling(CurrentDayManager day, SetPiecePlan plan)
    {
        if (plan.CallId == null || _called) { return; }
        // Example: with CallBeat 2 the call is due from curOccurrence 3 on. A call waiting for the
        // fix ignores the beat and waits for _callArmed.
        var due = plan.CallAfterFix ? _callArmed : day.curOccurrence >= plan.CallBeat + 1;
        if (!due || OwnCallNext(day)) { return; }
        // _called is set only when the ring succeeds, so a refused ring is tried again at the next
        // occurrence.
        if (PhoneCallModule.RingSetPiece(plan.CallId)) { _called = true; }
    }

    /// <summary>Whether the current occurrence is an EVENT that rings the phone itself.</summary>
    private static bool OwnCallNext(CurrentDayManager day)
    {
        var list = day.listOfOccurrences;
        var beat = day.curOccurrence;
        return EventCatalogue.RingsPhone(day.curDay) && list != null
               && beat >= 0 && beat < list.Count && string.Equals(list[beat], EventToken, StringComparison.Ordinal)
               && !EventRollerModule.Placed(day, beat);
    }

    private void ConsiderThieves(CurrentDayManager day, SetPiecePlan plan)
    {
        if (plan.Kind != SetPieceKind.Robbery) { return; }

        var count = day.listOfOccurrences?.Count ?? 0;
        if (_waveBeat < 0 && count > 0)
        {
            // Placed along the night's occurrences; the second wave at least two beats later.
            _waveBeat = SetPieceBeats.BeatAt(count, plan.WavePlace);
            // Example: if BeatAt gives 4 for the first wave and 5 for the second, the second wave
            // goes at max(6, 5) = 6.
            _secondWaveBeat = plan.SecondWave > 0 ? Math.Max(_waveBeat + 2, SetPieceBeats.BeatAt(count, plan.SecondWavePlace)) : -1;
        }

        var manager = StoreManager.Instance;
        var hunt = GameRefs.Hunt;
        // && binds before ||, so waves wait while there is no store manager, while browsing spawns
        // are off, or while a hunt is in progress. No flag is set, so the next occurrence tries
        // again.
        if (manager == null || !manager.allowedToSpawnBrowsingNPCs || hunt != null && hunt.huntInProgress) { return; }

        if (!_waveSent && day.curOccurrence >= _waveBeat)
        {
            _waveSent = true;
            Wave(day, plan.Thieves, plan.WaveGap);
            NightPlanModule.Note("a crew of " + plan.Thieves + " thieves");
            // Returning here means the two waves never go out on the same occurrence.
            return;
        }
        if (_waveSent && !_secondWaveSent && _secondWaveBeat >= 0 && day.curOccurrence >= _secondWaveBeat)
        {
            _secondWaveSent = true;
            Wave(day, plan.SecondWave, plan.WaveGap);
            NightPlanModule.Note("the crew came back");
        }
    }

    /// <summary>
    /// The first thief spawns now and each further one is scheduled at gap × index. Example: 3
    /// thieves with a 2.5 s gap spawn at 0, 2.5 and 5.0 s.
    /// </summary>
    private void Wave(CurrentDayManager day, int thieves, float gap)
    {
        Diagnostics.Doing("a crew of " + thieves + " thieves");
        day.SpawnThief();
        for (var extra = 1; extra < thieves; extra++) { day.Invoke(SpawnThiefMethod, gap * extra); }
        Log.Info("night " + day.curDay + ": " + thieves + " thieves, " + gap.ToString("0.0", CultureInfo.InvariantCulture) + "s apart");
    }

    private static void BeforeLightsOut(EventManager events)
    {
        // Prefix of Rpc_FlickeringLightsEvent. The smoke object is turned back on only when one is
        // assigned.
        var lights = events == null ? null : events.flickeringLightsEvent;
        var behaviour = lights == null ? null : lights.GetComponent<FlickeringLightsEvent>();
        // A flicker that already finished is armed again so it can play once more.
        if (behaviour == null || !behaviour.finished) { return; }

        behaviour.finished = false;
        if (behaviour.genSmokeParticles != null) { behaviour.genSmokeParticles.SetActive(true); }
    }

    /// <summary>
    /// wasFinished comes from LightsBackPatch, so this runs only when finished went from false to
    /// true during Rpc_FlickSwitch. A switch on lights that were already finished is ignored.
    /// </summary>
    private void AfterLightsBack(bool wasFinished, FlickeringLightsEvent behaviour)
    {
        if (!GameRefs.IsHost || wasFinished || behaviour == null || !behaviour.finished) { return; }

        var day = CurrentDayManager.Instance;
        var manager = StoreManager.Instance;
        // Reopens browsing customers after the fix on any night but the story's own lights-out
        // night.
        if (day != null && day.curDay != StoryLightsNight && manager != null) { manager.allowedToSpawnBrowsingNPCs = true; }

        if (_plan != null && _plan.CallAfterFix) { _callArmed = true; }
        // The delayed thief goes at most once per plan, and only when the plan's night is the
        // current day.
        if (_plan != null && _plan.ThiefAfterFix && !_thiefAfterFixSent && day != null && _plan.Night == day.curDay)
        {
            _thiefAfterFixSent = true;
            day.Invoke(SpawnThiefMethod, ThiefAfterFixDelay);
            NightPlanModule.Note("a thief came in behind the lights");
        }
        NightPlanModule.Note("the lights came back on");
    }

    private void Sample()
    {
        // Penalties are converted through SetPieceInspection; no sample is taken when there is no
        // reviews manager.
        var reviews = ReviewsManager.Instance;
        if (reviews != null)
        {
            _samples.Add((SetPieceInspection.Hygiene(reviews.hygienePenalty), SetPieceInspection.Stock(reviews.stockPenalty)));
        }
    }

    private void WalkedOut(StoreBrowseBehaviour browse)
    {
        // Prefix of Rpc_CancelPatience. It counts only ordinary customers waiting at the counter
        // whose patience PatienceRule says ran out.
        if (_plan?.Kind != SetPieceKind.Inspection || !GameRefs.IsHost || browse == null
            || browse.isThief || browse.isDoppelganger || !browse.waitingAtCounter) { return; }
        if (PatienceRule.RanOut(browse.curPatience)) { _walkouts++; }
    }

    private void Shot(Hittable hit)
    {
        // A customer killed where the game itself would punish it counts against the inspection.
        var browse = hit == null ? null : hit.browseScript;
        if (_plan?.Kind != SetPieceKind.Inspection || !GameRefs.IsHost || browse == null
            || browse.isThief || browse.isDoppelganger || hit.dontPunishForKilling) { return; }
        _shot++;
    }

    /// <summary>Grades the inspection once, at the end day occurrence or when the day completes.</summary>
    private void Grade()
    {
        var plan = _plan;
        if (plan == null || plan.Kind != SetPieceKind.Inspection || _graded) { return; }
        _graded = true;

        // The bar, checks and starting grade come from the plan, and the store samples and tallies
        // come from this night.
        var result = SetPieceInspection.Grade(plan.Checks, plan.PassBar, plan.GradeFrom, _samples, _walkouts, _shot);
        // Encoded with the plan's night, so OnNightBuilt on the following night can find the
        // result and pick its email.
        PlayerPrefs.SetInt(InspectionKey, SetPieceInspection.Encode(plan.Night, result.Passed));

        var manager = StoreManager.Instance;
        // The bonus row key depends on whether the text pack is open. The bonus is paid only if
        // that row exists in Revenue Changes.
        var bonusKey = SetPieceContent.BonusKey(_text.Open);
        if (result.Passed && plan.Bonus > 0 && manager != null && GameText.HasMiscRow("Revenue Changes", bonusKey))
        {
            // Through the game's own revenue, so the end-day screen counts it up the way it
            // counts up its own reward rows (and the journal shows it like one).
            manager.ChangeRevenue(bonusKey, plan.Bonus);
        }
        NightPlanModule.Note("the inspection " + result.Describe());
        Log.Warning("night " + plan.Night + ": regional's inspection (" + plan.Checks + (plan.Strict ? ", strict" : string.Empty)
                    + ") " + result.Describe() + (result.Passed ? ", $" + plan.Bonus + " in the till" : string.Empty));
    }

    /// <summary>
    /// Key name built by NightPlanModule.OnceKey; Grade writes it and OnNightBuilt reads it.
    /// </summary>
    private static string InspectionKey => NightPlanModule.OnceKey("SetPiece.Inspection");

    /// <summary>
    /// Returns the review row to use instead of the game's, or -1 to leave it. Only on the host, on
    /// the plan's save night, with the text pack open and Extra Reviews on.
    /// </summary>
    private int ReviewRowFor(int reviewIndex, bool perfectReview, string reviewLevel)
    {
        var plan = _plan;
        if (!ContentIntegrity.IsOrdinaryReview(perfectReview, reviewIndex) || plan == null || !GameRefs.IsHost
            || !_text.Open || GameRefs.SaveNight != plan.Night || !_config.GetBool("60 Content", "Extra Reviews")) { return -1; }
        if (perfectReview ? _perfectSwapped : _tierSwapped) { return -1; }

        var row = perfectReview ? plan.PerfectReview : plan.TierReview;
        // Example: a perfect review with PerfectReview 3 looks up "Perfect Review 3"; a tier
        // review at level L with TierReview 2 looks up "L Stock Review 2".
        var key = perfectReview
            ? "Perfect Review " + row.ToString(CultureInfo.InvariantCulture)
            : reviewLevel + " Stock Review " + row.ToString(CultureInfo.InvariantCulture);
        // A row of 0 or less means the plan has no review of this kind; a missing text row also
        // leaves the game's review.
        if (row <= 0 || !GameText.HasMiscRow("Reviews", key)) { return -1; }

        if (perfectReview) { _perfectSwapped = true; } else { _tierSwapped = true; }
        NightPlanModule.Note("a review about the " + plan.Name.ToLowerInvariant());
        return row;
    }

    private void OnDayComplete()
    {
        if (!GameRefs.IsHost || _plan == null) { return; }
        // Second grading point for a day that completes without an END DAY row; Grade itself
        // allows only one grade.
        Grade();
    }

    private void OnSceneReady()
    {
        // A finished scene load starts fresh night state, while the email key is kept so the
        // morning's mail can still be changed.
        Forget();
        _emailApplied = false;   // the morning's mail arrives as each computer loads
    }

    /// <summary>
    /// Slot and seed are left as they are; the PlanFor cache needs _planned, which is cleared here,
    /// so stale values never match.
    /// </summary>
    private void Forget()
    {
        _plan = null;
        _planned = false;
        _planNight = -1;
        _notice = null;
        _called = false;
        _callArmed = false;
        _waveBeat = -1;
        _secondWaveBeat = -1;
        _waveSent = false;
        _secondWaveSent = false;
        _samples.Clear();
        _walkouts = 0;
        _shot = 0;
        _graded = false;
        _perfectSwapped = false;
        _tierSwapped = false;
        _thiefAfterFixSent = false;
    }

    private void LogOnce(string message) { if (_loggedProblems.Add(message)) { Log.Info(message); } }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightBuiltPatch
    {
        /// <summary>
        /// Low priority makes this postfix run after higher-priority postfixes on SetUpDay.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(CurrentDayManager __instance) => _live?.OnNightBuilt(__instance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.PlayNextOccurence))]
    internal static class OccurrencePatch
    {
        private static void Prefix(CurrentDayManager __instance) => _live?.BeforeOccurrence(__instance);
        private static void Postfix(CurrentDayManager __instance) => _live?.AfterOccurrence(__instance);
    }

    [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_FlickeringLightsEvent))]
    internal static class LightsOutPatch
    {
        private static void Prefix(EventManager __instance)
        {
            if (_live != null) { BeforeLightsOut(__instance); }
        }
    }

    /// <summary>Captured before the original runs, so the lights coming back on is the
    /// game's own moment rather than the behaviour merely waking up.</summary>
    [HarmonyPatch(typeof(FlickeringLightsEvent), nameof(FlickeringLightsEvent.Rpc_FlickSwitch))]
    internal static class LightsBackPatch
    {
        private static void Prefix(FlickeringLightsEvent __instance, out bool __state)
        {
            // A null instance counts as not finished.
            __state = __instance != null && __instance.finished;
        }

        private static void Postfix(FlickeringLightsEvent __instance, bool __state)
        {
            _live?.AfterLightsBack(__state, __instance);
        }
    }

    [HarmonyPatch(typeof(EmailManager), nameof(EmailManager.Rpc_CheckMail))]
    internal static class MailPatch
    {
        /// <summary>After, because the mail is there to change by then.</summary>
        private static void Postfix() => _live?.ApplyEmail();
    }

    [HarmonyPatch(typeof(EmailManager), nameof(EmailManager.ClickEmail))]
    internal static class MailOpenedPatch
    {
        private static void Postfix() => _live?.ApplyEmail();
    }

    [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
    internal static class ReviewPatch
    {
        /// <summary>
        /// By ref, so the prefix can change the index before CreateReview uses it; only positive
        /// rows replace it.
        /// </summary>
        [HarmonyPriority(Priority.Normal)]
        private static void Prefix(ref int reviewIndex, bool perfectReview, string reviewLevel)
        {
            var swap = _live?.ReviewRowFor(reviewIndex, perfectReview, reviewLevel) ?? -1;
            if (swap > 0) { reviewIndex = swap; }
        }
    }

    [HarmonyPatch(typeof(StoreBrowseBehaviour), nameof(StoreBrowseBehaviour.Rpc_CancelPatience))]
    internal static class WalkedOutPatch
    {
        private static void Prefix(StoreBrowseBehaviour __instance) => _live?.WalkedOut(__instance);
    }

    [HarmonyPatch(typeof(Hittable), nameof(Hittable.Rpc_Die))]
    internal static class ShotPatch
    {
        private static void Prefix(Hittable __instance) => _live?.Shot(__instance);
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
    internal static class DayCompletePatch
    {
        /// <summary>
        /// Postfix of CompleteDay; OnDayComplete checks host and plan itself.
        /// </summary>
        private static void Postfix() => _live?.OnDayComplete();
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        /// <summary>
        /// Postfix of the network manager's scene-load completion, clearing night state on every
        /// machine.
        /// </summary>
        private static void Postfix() => _live?.OnSceneReady();
    }
}
