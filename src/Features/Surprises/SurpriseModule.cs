using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Night;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Surprises;

// Harmless surprises during a night, chosen by weight from what the catalogue can do right now.
// Everything is host-decided and host-only. On only at Humour More with the Odd Moments switch on.
[HarmonyPatch]
internal sealed class SurpriseModule : ModuleBase
{
    private static SurpriseModule? _live;

    private readonly OvertimeConfig _config;
    private readonly SurpriseCatalogue _catalogue;
    private MomentScheduler? _scheduler;
    private int _summarisedNight = -1;

    public SurpriseModule(OvertimeConfig config)
        : base("Surprises")
    {
        _config = config;
        _catalogue = new SurpriseCatalogue(() => _config.GetBool("50 Humour", "Cow Behaviour"),
            () => _config.GetBool("50 Humour", "Spin Wheel Surprises"),
            () => _config.GetBool("50 Humour", "Wandering Customers"));
    }

    public override bool Enabled => _config.Humour == HumourLevel.More && _config.GetBool("50 Humour", "Odd Moments");

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(NightStartPatch), typeof(OccurrencePatch), typeof(DayEndPatch), typeof(NightWatch.SessionEndPatch),
        typeof(WheelSpinPatch),
    };

    protected override void Apply()
    {
        _scheduler = new MomentScheduler(MomentPlan.ForSurprises(_config.Humour), "odd moments");
        _live = this;
    }

    protected override void Revert() => _live = null;

    // Opportunity moments raised from elsewhere in the mod.
    public static bool Offer() => _live != null && _live.Consider(false);
    public static bool Owe() => _live != null && _live.Consider(true);

    // Starts the scheduler on a new night, with the night plan's surprise bonus and pace when the
    // plan is for this night.
    private void StartNight(int night)
    {
        // Goes on only when NightWatch reports a new night or the scheduler is on a different
        // night, so repeated calls in a night do not reset it.
        if (!NightWatch.NoteNight(night) && _scheduler!.Night == night)
        {
            return;
        }

        _catalogue.Rescan();
        var allowance = NightPlanModule.PlanFor(CurrentDayManager.Instance);
        if (allowance != null && allowance.Night == night)
        {
            // Chaos adds two to the night's allowance and divides its pace by three.
            var doubled = ChaosState.On;
            // For example, a bonus of 1 and a pace of 0.9 with chaos on start the night with 3 and
            // a pace of 0.3.
            _scheduler!.StartNight(night, allowance.SurpriseBonus + (doubled ? 2 : 0), allowance.MomentPace * (doubled ? 1 / 3d : 1));
        }
        else
        {
            // With no plan for this night there is no bonus and the pace is 1.
            _scheduler!.StartNight(night, 0, 1);
        }
    }

    private bool Consider(bool owed)
    {
        if (!GameRefs.IsHost)
        {
            return false;
        }

        var day = CurrentDayManager.Instance;
        if (day == null)
        {
            return false;
        }

        // Also the catch-up for a night whose start this scheduler missed.
        StartNight(day.curDay);
        // An owed moment uses ConsiderOwed, for surprises the scheduler still owes the night;
        // other moments may still be turned down.
        var decision = owed
            ? _scheduler!.ConsiderOwed(NightWatch.Moment(), _catalogue.Eligible(), UnityEngine.Random.value)
            : _scheduler!.Consider(NightWatch.Moment(), _catalogue.Eligible(), UnityEngine.Random.value);
        if (decision.Outcome != MomentOutcome.Fired)
        {
            return false;
        }

        Diagnostics.Doing("surprise " + decision.MomentId);
        // The eligible list can be stale by now, so a failed Perform is logged and not counted.
        if (!_catalogue.Perform(decision.MomentId))
        {
            Log.Warning("the catalogue offered " + decision.MomentId + " and then could not send it");
            return false;
        }

        Log.Info("night " + _scheduler!.Night + ": " + decision.MomentId);
        NightPlanModule.Note(decision.MomentId);
        return true;
    }

    private static void RecordSpin()
    {
        if (!GameRefs.IsHost)
        {
            return;
        }
        var key = WheelSpun.KeyFor(SaveManager.CurrentSaveSlot);
        // Written only once per save slot, so later spins do not write it again.
        if (!WheelSpun.Seen(PlayerPrefs.GetInt(key, 0)))
        {
            PlayerPrefs.SetInt(key, 1);
        }
    }

    private void EndNight()
    {
        // Logs once per night, and only after something fired, even if CompleteDay runs more than
        // once.
        if (_scheduler!.Fired > 0 && _scheduler.Night != _summarisedNight)
        {
            _summarisedNight = _scheduler.Night;
            Log.Info(_scheduler.NightSummary());
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightStartPatch
    {
        private static void Postfix(CurrentDayManager __instance)
        {
            if (__instance != null && GameRefs.IsHost)
            {
                _live?.StartNight(__instance.curDay);
            }
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.PlayNextOccurence))]
    internal static class OccurrencePatch
    {
        private static void Postfix() => _live?.Consider(false);
    }

    // A real spin marks this save as one where the wheel has been spun.
    [HarmonyPatch(typeof(SpinWheelManager), nameof(SpinWheelManager.Rpc_Spin))]
    internal static class WheelSpinPatch
    {
        private static void Postfix() => RecordSpin();
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
    internal static class DayEndPatch
    {
        private static void Postfix() => _live?.EndNight();
    }
}
