namespace Overtime.Logic;

/// <summary>A night's answer: the outcome, and the moment when it is Chosen.</summary>
public sealed class VeteranChoice
{
    public VeteranChoice(VeteranOutcome outcome, VeteranMoment? moment)
    {
        Outcome = outcome;
        Moment = moment;
    }

    public VeteranOutcome Outcome { get; }

    /// <summary>Null unless the outcome is Chosen.</summary>
    public VeteranMoment? Moment { get; }
}
