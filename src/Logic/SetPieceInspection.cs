using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Grades regional's inspection night. The floors and shelves are sampled through the night and
/// only the samples from the point the inspector starts watching count; each checked fraction
/// must reach the bar. The line fails on people walking out, and anybody shot where the game
/// would punish it fails the inspection outright.
/// </summary>
public static class SetPieceInspection
{
    /// <summary>Walk-outs the line may have: none under strict checks, one otherwise.</summary>
    public const int WalkoutsAllowed = 1;

    public static InspectionResult Grade(InspectionChecks checks, double passBar, double gradeFrom,
        List<(double Hygiene, double Stock)> samples, int walkouts, int shot)
    {
        double floors = -1, shelves = -1;
        if (samples != null && samples.Count > 0)
        {
            // The watched part of the night: from gradeFrom of the samples on, at least the last.
            int from = Math.Min(samples.Count - 1, (int)Math.Floor(samples.Count * Math.Clamp(gradeFrom, 0d, 1d)));
            double hygiene = 0, stock = 0;
            for (int i = from; i < samples.Count; i++)
            {
                hygiene += samples[i].Hygiene;
                stock += samples[i].Stock;
            }
            int watched = samples.Count - from;
            floors = hygiene / watched;
            shelves = stock / watched;
        }

        walkouts = Math.Max(0, walkouts);
        shot = Math.Max(0, shot);
        bool strict = checks == InspectionChecks.All;
        int allowed = strict ? 0 : WalkoutsAllowed;

        // An unseen fraction cannot fail its check.
        InspectionChecks failed = InspectionChecks.None;
        if ((checks & InspectionChecks.Floors) != 0 && floors >= 0 && floors < passBar) failed = InspectionChecks.Floors;
        else if ((checks & InspectionChecks.Shelves) != 0 && shelves >= 0 && shelves < passBar) failed = InspectionChecks.Shelves;
        else if ((checks & InspectionChecks.Line) != 0 && walkouts > allowed) failed = InspectionChecks.Line;
        // A shot customer is the line's loss whatever was being checked.
        else if (shot > 0) failed = InspectionChecks.Line;

        return new InspectionResult(failed == InspectionChecks.None, failed, floors, shelves, walkouts, shot);
    }

    /// <summary>How clean the floors are, 1 spotless to 0, from the game's hygiene penalty (0 to 1).</summary>
    public static double Hygiene(float hygienePenalty) => Fraction(hygienePenalty);

    /// <summary>How full the shelves are, 1 full to 0, from the game's stock penalty (0 to 1).</summary>
    public static double Stock(float stockPenalty) => Fraction(stockPenalty);

    /// <summary>The night and the result in one stored number; zero is no result.</summary>
    public static int Encode(int night, bool passed) => night <= 0 ? 0 : night * 2 + (passed ? 1 : 0);

    /// <summary>
    /// The stored result, for the morning after the inspection only: null when nothing is stored
    /// or it belongs to another night.
    /// </summary>
    public static bool? ResultFor(int stored, int night)
    {
        if (stored < 2) return null;
        int inspected = stored / 2;
        return inspected == night - 1 ? (stored & 1) == 1 : null;
    }

    /// <summary>The morning email's key for a result.</summary>
    public static string EmailFor(bool passed) =>
        passed ? SetPieceContent.InspectionPassedEmail : SetPieceContent.InspectionFailedEmail;

    private static double Fraction(float penalty) =>
        float.IsNaN(penalty) ? 0d : Math.Clamp(1d - penalty, 0d, 1d);
}
