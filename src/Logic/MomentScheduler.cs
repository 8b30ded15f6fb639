using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// Spends a night's budget of moments across the whole night instead of in one clump: nothing
/// while the night is not running, during a hunt or over the report, nothing in the warm-up,
/// nothing closer to the last than the gap, and nothing once the budget is spent.
/// </summary>
public sealed class MomentScheduler
{
    private readonly MomentPlan _plan;
    private readonly string _label;
    private readonly List<string> _fired = new();
    private int _budget;
    private double _gapSeconds;
    private float _lastFiredAt = float.NegativeInfinity;

    public MomentScheduler(MomentPlan plan, string label)
    {
        _plan = plan ?? new MomentPlan(false, 0, 0, 0);
        _label = label ?? "moments";
        _gapSeconds = _plan.MinimumGapSeconds;
    }

    /// <summary>The night being scheduled, or -1 before the first.</summary>
    public int Night { get; private set; } = -1;

    /// <summary>Moments fired this night.</summary>
    public int Fired => _fired.Count;

    /// <summary>
    /// Starts a night: the count and gap timing begin again, the night's bonus is added to the
    /// budget and its pace stretches or shrinks the gap (a pace of 1/3 keeps a third of it).
    /// </summary>
    public void StartNight(int night, int bonus, double pace)
    {
        Night = night;
        _fired.Clear();
        _lastFiredAt = float.NegativeInfinity;
        _budget = _plan.Budget + Math.Max(0, bonus);
        _gapSeconds = _plan.MinimumGapSeconds * (pace > 0 && !double.IsNaN(pace) ? pace : 1d);
    }

    /// <summary>Whether a moment fires now; <paramref name="roll"/> in [0, 1) picks among the options by weight.</summary>
    public MomentDecision Consider(NightMoment moment, List<MomentOption> options, float roll)
        => Decide(moment, options, roll, owed: false);

    /// <summary>
    /// For a moment the night is owed: the warm-up and the gap are waived, everything else still
    /// holds.
    /// </summary>
    public MomentDecision ConsiderOwed(NightMoment moment, List<MomentOption> options, float roll)
        => Decide(moment, options, roll, owed: true);

    /// <summary>One line for the log at the night's end.</summary>
    public string NightSummary()
    {
        string head = _label + ": night " + Night.ToString(CultureInfo.InvariantCulture) + ", "
            + Fired.ToString(CultureInfo.InvariantCulture) + " of " + _budget.ToString(CultureInfo.InvariantCulture);
        return _fired.Count == 0 ? head : head + " (" + string.Join(", ", _fired) + ")";
    }

    private MomentDecision Decide(NightMoment moment, List<MomentOption>? options, float roll, bool owed)
    {
        if (!_plan.Enabled) return new MomentDecision(MomentOutcome.Disabled);
        if (!moment.NightRunning) return new MomentDecision(MomentOutcome.NightNotRunning);
        if (moment.ReportShowing) return new MomentDecision(MomentOutcome.ReportShowing);
        if (moment.HuntActive) return new MomentDecision(MomentOutcome.HuntActive);
        if (Fired >= _budget) return new MomentDecision(MomentOutcome.BudgetSpent);
        if (!owed && moment.SecondsIntoNight < _plan.WarmupSeconds) return new MomentDecision(MomentOutcome.InWarmup);
        if (!owed && moment.SecondsIntoNight - _lastFiredAt < _gapSeconds) return new MomentDecision(MomentOutcome.GapNotElapsed);

        string? id = Pick(options, roll);
        if (id == null) return new MomentDecision(MomentOutcome.NothingEligible);

        _fired.Add(id);
        _lastFiredAt = moment.SecondsIntoNight;
        return new MomentDecision(MomentOutcome.Fired, id);
    }

    /// <summary>The option the roll lands on, walking the weights in order; null with nothing weighted.</summary>
    private static string? Pick(List<MomentOption>? options, float roll)
    {
        if (options == null) return null;
        long total = 0;
        foreach (MomentOption option in options)
            if (option != null && option.Weight > 0 && option.Id != null) total += option.Weight;
        if (total == 0) return null;

        double r = Math.Clamp(double.IsNaN(roll) ? 0d : roll, 0d, 1d);
        long target = Math.Min(total - 1, (long)(r * total));
        foreach (MomentOption option in options)
        {
            if (option == null || option.Weight <= 0 || option.Id == null) continue;
            if (target < option.Weight) return option.Id;
            target -= option.Weight;
        }
        return null;
    }
}
