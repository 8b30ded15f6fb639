using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// The inspector's verdict on a night: whether it passed, which check it failed on, the floor and
/// shelf fractions (negative when unseen), and how many people walked out or were shot.
/// </summary>
public sealed class InspectionResult
{
    public InspectionResult(bool passed, InspectionChecks failedOn, double floors, double shelves, int walkouts, int shot)
    {
        Passed = passed;
        FailedOn = failedOn;
        Floors = floors;
        Shelves = shelves;
        Walkouts = walkouts;
        Shot = shot;
    }

    public bool Passed { get; }
    public InspectionChecks FailedOn { get; }
    public double Floors { get; }
    public double Shelves { get; }
    public int Walkouts { get; }
    public int Shot { get; }

    public string Describe()
        => (Passed ? "passed" : "failed on " + FailedOn)
           + ": floors " + Percent(Floors) + ", shelves " + Percent(Shelves)
           + ", " + Walkouts + " walked out, " + Shot + " people shot";

    /// <summary>
    /// Any negative value reads as unseen. 0.456 prints as 46%, and invariant culture keeps the
    /// format the same in every player locale.
    /// </summary>
    private static string Percent(double value) => value < 0
        ? "unseen"
        : (value * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
}
