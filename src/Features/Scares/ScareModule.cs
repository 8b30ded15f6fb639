using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.Scares;

/// <summary>
/// A budget of scares, spent across the whole night instead of in one clump.
///
/// Which horrors are possible is the game's: only scares from tonight's pool whose switch is
/// still off are offered, and firing one goes through the game's own enable call.
/// </summary>
internal sealed class ScareModule : ModuleBase
{
    // The running instance, for the patches and Offer, which are static.
    private static ScareModule _live;

    private readonly OvertimeConfig _config;

    private MomentScheduler _scheduler;
    private MomentPlan _plan;
    private int _summarisedNight = -1;

    public ScareModule(OvertimeConfig config) : base("Scares")
    {
        _config = config;
    }

    public override bool Enabled => _config.Scares != ScareLevel.Off;

    protected override System.Collections.Generic.IEnumerable<System.Type> PatchTypes => new[]
    {
        typeof(NightStartPatch),
        typeof(OccurrencePatch),
        typeof(DayEndPatch),
        typeof(NightWatch.SessionEndPatch),
    };

    protected override void Apply()
    {
        Rebuild();
        _config.Watch("00 Overtime", "Scares", Rebuild);
        _config.Watch("40 Scares", "Night Scare Budget", Rebuild);
        _config.Watch("40 Scares", "Minimum Gap Seconds", Rebuild);
        _live = this;
    }

    protected override void Revert()
    {
        _config.Unwatch("00 Overtime", "Scares", Rebuild);
        _config.Unwatch("40 Scares", "Night Scare Budget", Rebuild);
        _config.Unwatch("40 Scares", "Minimum Gap Seconds", Rebuild);
        _live = null;
    }

    /// <summary>
    /// Whether the budget fires a scare at this moment.
    /// </summary>
    public static bool Offer() => _live != null && _live.Consider();

    private void Rebuild()
    {
        // Read before the scheduler is replaced, so a config change mid-night keeps the night
        // number the old scheduler held.
        int night = _scheduler?.Night ?? -1;
        _plan = MomentPlan.For(_config.Scares,
            _config.GetInt("40 Scares", "Night Scare Budget"),
            _config.GetInt("40 Scares", "Minimum Gap Seconds"));
        _scheduler = new MomentScheduler(_plan, "extra scares");

        if (night >= 0)
            // Carry the night already under way into the new plan.
            _scheduler.StartNight(night, 0, 1.0);

        Log.Verbose("budget is " + _plan.Budget + " a night, " + _plan.MinimumGapSeconds
                    + " seconds apart at the closest");
    }

    /// <summary>
    /// Plan for the night the game is about to run. Does nothing when this night is already
    /// planned and not newly noted.
    /// </summary>
    private void StartNight(int night)
    {
        // Replanning the same night would reset the scheduler's count and its gap timing, so a
        // night is planned once unless NightWatch reports it as newly noted.
        if (!NightWatch.NoteNight(night) && _scheduler.Night == night)
            return;

        // Only a plan for this very night adds its scare bonus and pace.
        NightPlan nightPlan = Features.Night.NightPlanModule.PlanFor(CurrentDayManager.Instance);
        // A plan left over from an earlier night is ignored, so its bonus never leaks into this
        // one.
        if (nightPlan != null && nightPlan.Night == night)
            _scheduler.StartNight(night, nightPlan.ScareBonus, nightPlan.MomentPace);
        else
            _scheduler.StartNight(night, 0, 1.0);
    }

    private void EndNight()
    {
        // _summarisedNight keeps repeated CompleteDay calls from logging the same summary twice,
        // and a night with nothing fired logs none.
        if (_scheduler.Fired > 0 && _scheduler.Night != _summarisedNight)
        {
            _summarisedNight = _scheduler.Night;
            Log.Info(_scheduler.NightSummary());
        }
    }

    /// <summary>
    /// Considers the budget at this occurrence. Only the host decides, and only when reusing
    /// the vanilla toggles is on.
    /// </summary>
    private bool Consider()
    {
        // Only the host decides, so each scare is sent once and not by every client.
        if (!GameRefs.IsHost || !_config.GetBool("40 Scares", "Reuse Vanilla Toggles"))
            return false;

        CurrentDayManager day = CurrentDayManager.Instance;
        if (day == null) return false;
        // Called at each occurrence too, so the budget is planned even when the SetUpDay postfix
        // was missed.
        StartNight(day.curDay);

        // The pool is rebuilt at each moment, so a scare the game switched on since the last one
        // is no longer offered.
        MomentDecision decision = _scheduler.Consider(NightWatch.Moment(),
            ScareCatalogue.EligibleIn(day), UnityEngine.Random.value);

        if (decision.Outcome != MomentOutcome.Fired)
        {
            Log.Verbose("no scare this time: " + decision.Outcome);
            return false;
        }

        Diagnostics.Doing("scare " + decision.MomentId);
        // The scare is already counted as fired here; a failed send is only logged and not
        // refunded.
        if (!ScareCatalogue.Fire(day, decision.MomentId))
        {
            Log.Warning("the catalogue offered " + decision.MomentId + " and then could not send it");
            return false;
        }

        Log.Info("night " + _scheduler.Night + ": " + decision.MomentId + ", " + _scheduler.Fired + " of "
                 + _plan.Budget);
        Features.Night.NightPlanModule.Note(decision.MomentId);
        return true;
    }

    [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
    internal static class NightStartPatch
    {
        private static void Postfix(CurrentDayManager __instance)
        {
            // Clients do not plan, matching Consider, which returns early off the host.
            if (__instance != null && GameRefs.IsHost)
                _live?.StartNight(__instance.curDay);
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), "PlayNextOccurence")]
    internal static class OccurrencePatch
    {
        /// <summary>
        /// The result is dropped: the game's own occurrence has already run, and any scare is an
        /// extra one.
        /// </summary>
        private static void Postfix() => _live?.Consider();
    }

    [HarmonyPatch(typeof(StoreManager), "CompleteDay")]
    internal static class DayEndPatch
    {
        private static void Postfix() => _live?.EndNight();
    }
}
