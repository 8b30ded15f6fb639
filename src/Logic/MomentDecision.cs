namespace Overtime.Logic;

/// <summary>What the scheduler decided at one moment: the outcome, and the moment to fire when it is Fired.</summary>
public sealed class MomentDecision
{
    public MomentDecision(MomentOutcome outcome, string? momentId = null)
    {
        Outcome = outcome;
        MomentId = momentId;
    }

    public MomentOutcome Outcome { get; }

    /// <summary>Null unless the outcome is Fired.</summary>
    public string? MomentId { get; }
}
