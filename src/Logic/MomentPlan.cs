using System;

namespace Overtime.Logic;

/// <summary>
/// How many moments a night may hold, how far apart they must be, and how long the night runs
/// before the first may come.
/// </summary>
public sealed class MomentPlan
{
    /// <summary>The shortest gap any plan keeps, matching the setting's floor.</summary>
    public const int ShortestGapSeconds = 30;

    /// <summary>Nothing extra comes in the first minute of a night.</summary>
    public const double ScareWarmupSeconds = 60d;

    public const int SurpriseBudget = 2;
    public const int SurpriseGapSeconds = 180;
    public const double SurpriseWarmupSeconds = 90d;

    public MomentPlan(bool enabled, int budget, int minimumGapSeconds, double warmupSeconds)
    {
        Enabled = enabled;
        Budget = Math.Max(0, budget);
        MinimumGapSeconds = Math.Max(0, minimumGapSeconds);
        WarmupSeconds = Math.Max(0d, warmupSeconds);
    }

    /// <summary>False when the setting turns the moments off altogether.</summary>
    public bool Enabled { get; }

    /// <summary>Moments a night holds before its own bonus.</summary>
    public int Budget { get; }

    public int MinimumGapSeconds { get; }

    public double WarmupSeconds { get; }

    /// <summary>
    /// The extra scares for a Scares setting: Off none at all; Vanilla nothing of its own, only
    /// what the night's plan adds; More the configured budget and gap; Much More twice the
    /// budget at half the gap.
    /// </summary>
    public static MomentPlan For(ScareLevel level, int budget, int minimumGapSeconds)
    {
        int gap = Math.Max(ShortestGapSeconds, minimumGapSeconds);
        return level switch
        {
            ScareLevel.Off => new MomentPlan(false, 0, gap, ScareWarmupSeconds),
            ScareLevel.Vanilla => new MomentPlan(true, 0, gap, ScareWarmupSeconds),
            ScareLevel.MuchMore => new MomentPlan(true, budget * 2, Math.Max(ShortestGapSeconds, gap / 2), ScareWarmupSeconds),
            _ => new MomentPlan(true, budget, gap, ScareWarmupSeconds),
        };
    }

    /// <summary>The odd moments: only at Humour More.</summary>
    public static MomentPlan ForSurprises(HumourLevel humour) => humour == HumourLevel.More
        ? new MomentPlan(true, SurpriseBudget, SurpriseGapSeconds, SurpriseWarmupSeconds)
        : new MomentPlan(false, 0, SurpriseGapSeconds, SurpriseWarmupSeconds);
}
