/*
 * Turns a set-piece kind and a night's inputs into a filled SetPiecePlan plus a readable style
 * string. Plan handles the levers every kind shares (call, call beat, reviews), then hands off to
 * one per-kind helper that sets that kind's fields and appends phrases to the same style list.
 * Every random value comes from a fresh SeededRandom built from a stream named after its lever, so
 * no value depends on how many draws ran before it. Roll and Draw key on the night seed and the
 * kind, while SaveRoll keys on the save stream alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// What a night's set piece is, decided once from the night's seed stream
/// (<see cref="SetPieceInputs.NightSeed"/>). Every lever is a pure function
/// of the seeds, so every client that agrees on them agrees on the plan.
/// </summary>
public static class SetPiecePlanner
{
    /// <summary>The chance Colin is a copy on a task-force night.</summary>
    public const double ColinCopyShare = 1.0 / 3.0;

    /// <summary>The chance either task-force officer is a copy rather than the real one.</summary>
    public const double OfficerCopyShare = 0.4;

    /// <summary>The chance the task force brings somebody who is not on the team.</summary>
    public const double ImpostorChance = 0.5;

    /// <summary>The chance a blackout goes dark again once the lights are back.</summary>
    public const double RefailChance = 0.55;

    /// <summary>The chance a robbery has a second wave.</summary>
    public const double SecondWaveChance = 0.35;

    /// <summary>The cap on copies in a set piece's crowd.</summary>
    public const int MaxPackCopies = 4;

    /// <summary>Plans the given shape for the night described by <paramref name="inputs"/>.</summary>
    public static SetPiecePlan Plan(SetPieceKind kind, SetPieceInputs inputs)
    {
        // Checked before any field is read, so a null argument fails here rather than partway
        // through planning.
        if (inputs is null)
        {
            throw new ArgumentNullException(nameof(inputs));
        }

        // Kind and Night are set before the None exit, so even a calm-night plan carries its night
        // number.
        var plan = new SetPiecePlan { Kind = kind, Night = inputs.Night };
        if (kind == SetPieceKind.None)
        {
            // A None plan keeps every other field at its default.
            plan.Style = "none";
            return plan;
        }

        var style = new List<string>();
        var calls = SetPieceContent.CallsFor(kind);
        // A null call here means the kind lists no calls, and Draw is never asked for a bound of
        // zero.
        var call = calls.Count == 0 ? null : calls[Draw(inputs, kind, "call", calls.Count)];
        // Turning calls off blanks only CallId. The call is still drawn and still named in the
        // style, and Blackout's CallAfterFix still reads this field.
        plan.CallId = inputs.CallsOn ? call : null;
        // The beat is 0, 1 or 2.
        plan.CallBeat = Draw(inputs, kind, "call beat", 3);
        // "silent" appears only when the kind has no calls at all, not when calls are switched
        // off.
        style.Add((call ?? "silent") + " on beat " + plan.CallBeat.ToString());

        plan.EmailKey = SetPieceContent.EmailFor(kind);
        plan.EmailFromNet = SetPieceContent.EmailFromNet(kind);

        var perfectReviews = SetPieceContent.PerfectReviewsFor(kind);
        var tierReviews = SetPieceContent.TierReviewsFor(kind);
        // Each review is 0 when the kind lists none, otherwise one drawn entry from its list.
        plan.PerfectReview = perfectReviews.Count == 0 ? 0 : perfectReviews[Draw(inputs, kind, "perfect review", perfectReviews.Count)];
        plan.TierReview = tierReviews.Count == 0 ? 0 : tierReviews[Draw(inputs, kind, "tier review", tierReviews.Count)];
        style.Add("reviews " + plan.PerfectReview.ToString() + "/" + plan.TierReview.ToString());

        // Each of the eight real kinds has a case. Any other value keeps only the shared levers.
        switch (kind)
        {
            case SetPieceKind.Blackout:
                Blackout(inputs, plan, style);
                break;
            case SetPieceKind.TaskForce:
                TaskForce(inputs, plan, style);
                break;
            case SetPieceKind.Robbery:
                Robbery(inputs, plan, style);
                break;
            case SetPieceKind.Inspection:
                Inspection(inputs, plan, style);
                break;
            case SetPieceKind.Outnumbered:
                Outnumbered(inputs, plan, style);
                break;
            case SetPieceKind.Homecoming:
                Homecoming(inputs, plan, style);
                break;
            case SetPieceKind.Rush:
                Rush(inputs, plan, style);
                break;
            case SetPieceKind.RoadClosed:
                RoadClosed(inputs, plan, style);
                break;
        }

        // For example, two phrases become "A on beat 1, reviews 2/3".
        plan.Style = string.Join(", ", style);
        return plan;
    }

    private static void Blackout(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // The lights go out from token 1, 2 or 3.
        plan.LightsAt = 1 + Draw(inputs, plan.Kind, "lights at", 3);
        // The draw of 0 to 2 shifted down gives -1, 0 or +1. A draw of 0 gives -1, "one fewer
        // braves it".
        plan.CustomerDelta = Draw(inputs, plan.Kind, "people", 3) - 1;
        // This is false whenever calls are off, because CallId is then null.
        plan.CallAfterFix = plan.CallId == "SetPieceBlackoutAfter";
        // The 45% thief roll only counts from night 8 on.
        plan.ThiefAfterFix = inputs.Night > 7 && Roll(inputs, plan.Kind, "thief after") < 0.45;
        // Adds 0 or 1 scares.
        plan.ScareBonus = Draw(inputs, plan.Kind, "scares", 2);
        style.Add("dark from token " + plan.LightsAt.ToString());
        style.Add(plan.CustomerDelta == 0
            ? "the usual people"
            : plan.CustomerDelta > 0 ? "one more in the dark" : "one fewer braves it");
        style.Add(plan.ThiefAfterFix ? "a thief once they're back" : "no thief");
        style.Add("+" + plan.ScareBonus.ToString() + " scares");

        // A second outage needs both the overtime flag and a roll under RefailChance. A roll of
        // 0.2 for the place gives 0.35 + 0.11 = 0.46. Places span [0.35, 0.9).
        if (inputs.EveryMachineOvertime && Roll(inputs, plan.Kind, "again") < RefailChance)
        {
            plan.RefailPlace = 0.35 + Roll(inputs, plan.Kind, "again place") * 0.55;
            style.Add("dark again at " + Place(plan.RefailPlace));
            // Returning here keeps "dark once" out of the style.
            return;
        }

        style.Add("dark once");
    }

    private static void TaskForce(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // These four levers are fixed for every task-force night. Only who is a copy, the order
        // and the impostor vary.
        plan.ColinVisits = true;
        // This comes from the save stream with no kind in the label, so the answer does not change
        // from night to night.
        plan.ColinIsACopy = SaveRoll(inputs, "colin") < ColinCopyShare;
        // Colin arrives somewhere in [0, 1) of the night.
        plan.ColinPlace = Roll(inputs, plan.Kind, "colin place");
        plan.CopiesLate = true;
        plan.CustomerDelta = 2;
        plan.CopyCap = MaxPackCopies;

        // Each officer is rolled separately against 40%, so zero, one or both can be copies.
        var okaforIsACopy = SaveRoll(inputs, "okafor") < OfficerCopyShare;
        var brandtIsACopy = SaveRoll(inputs, "brandt") < OfficerCopyShare;
        // Each slot takes one of two ids by its copy flag. The Okafor slot starts first.
        var officers = new List<string> { okaforIsACopy ? "483" : "482", brandtIsACopy ? "485" : "484" };
        // A draw of 1 puts the Brandt slot first.
        if (Draw(inputs, plan.Kind, "officer order", 2) == 1)
        {
            officers.Reverse();
        }

        // Colin's id always leads, then the two officers, so the list holds three entries, or four
        // with the impostor.
        var people = new List<string> { plan.ColinIsACopy ? "481" : "480" };
        people.AddRange(officers);
        var impostor = Roll(inputs, plan.Kind, "impostor") < ImpostorChance;
        if (impostor)
        {
            people.Add("486");
        }

        plan.NetPeople = people;
        style.Add(plan.ColinIsACopy ? "Colin is a copy" : "Colin is Colin");
        style.Add((okaforIsACopy ? "Okafor is a copy" : "Okafor is Okafor") + ", " + (brandtIsACopy ? "Brandt is a copy" : "Brandt is Brandt"));
        // The order is read back from which of Okafor's two ids sits at index 0.
        style.Add(officers[0] == "482" || officers[0] == "483" ? "Okafor first" : "Brandt first");
        style.Add(impostor ? "and one who is not on the team" : "nobody else");
        style.Add("in at " + Place(plan.ColinPlace));
    }

    private static void Robbery(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // From night 10 the crew starts at 3 rather than 2, so Thieves is 2–3 before then and 3–4
        // after.
        var baseThieves = inputs.Night >= 10 ? 3 : 2;
        plan.Thieves = baseThieves + Draw(inputs, plan.Kind, "thieves", 2);
        // The first wave lands in [0.1, 0.55).
        plan.WavePlace = 0.1 + Roll(inputs, plan.Kind, "wave place") * 0.45;
        // The gap is 2.0 to 4.0 seconds in half-second steps. A draw of 3 gives 3.5.
        plan.WaveGap = 2f + Draw(inputs, plan.Kind, "wave gap", 5) * 0.5f;
        style.Add(plan.Thieves.ToString() + " thieves at " + Place(plan.WavePlace) + " "
            + plan.WaveGap.ToString("0.0", CultureInfo.InvariantCulture) + "s apart");

        // Without this 35% roll, SecondWave and its place stay at their defaults.
        if (Roll(inputs, plan.Kind, "second wave") < SecondWaveChance)
        {
            plan.SecondWave = 2;
            // The second wave always brings 2 thieves and lands in [0.65, 0.9), after the first
            // wave's latest start.
            plan.SecondWavePlace = 0.65 + Roll(inputs, plan.Kind, "second wave place") * 0.25;
            style.Add("back with 2 at " + Place(plan.SecondWavePlace));
        }
    }

    private static void Inspection(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // Draw rebuilds its generator from the same "call" label and bound, so this picks the same
        // call Plan drew. The checks are therefore the same whether calls are on or off.
        var call = plan.CallId
            ?? SetPieceContent.CallsFor(plan.Kind)[Draw(inputs, plan.Kind, "call", SetPieceContent.CallsFor(plan.Kind).Count)];
        plan.Checks = SetPieceContent.ChecksFor(call);
        // Strict only when every check is in play.
        plan.Strict = plan.Checks == InspectionChecks.All;
        // The bonus is 15, 20 or 25.
        plan.Bonus = 15 + Draw(inputs, plan.Kind, "bonus", 3) * 5;
        // Grading starts in [0.2, 0.45).
        plan.GradeFrom = 0.2 + Roll(inputs, plan.Kind, "grade from") * 0.25;
        // The bar spans ±0.04 around 0.82 when strict and 0.72 otherwise. A strict roll of 0.5
        // gives 0.78 + 0.04 = 0.82.
        plan.PassBar = (plan.Strict ? 0.82 : 0.72) - 0.04 + Roll(inputs, plan.Kind, "bar") * 0.08;
        // Either 0 or 1 extra customers.
        plan.CustomerDelta = Draw(inputs, plan.Kind, "busier", 2);
        // Same night gate as Blackout's thief, with a 40% chance.
        plan.ExtraThief = inputs.Night > 7 && Roll(inputs, plan.Kind, "thief") < 0.4;
        style.Add(plan.Checks.ToString()
            + (plan.Strict ? ", strict" : string.Empty)
            + ", $" + plan.Bonus.ToString()
            + ", watching from " + Place(plan.GradeFrom)
            + " for " + Place(plan.PassBar)
            + (plan.CustomerDelta > 0 ? ", busier" : string.Empty)
            + (plan.ExtraThief ? ", a thief" : string.Empty));
    }

    private static void Outnumbered(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // Copies come first, capped at 3 or 4 by the line after next.
        plan.CopiesFirst = true;
        // One or two extra people.
        plan.CustomerDelta = 1 + Draw(inputs, plan.Kind, "more", 2);
        // Subtracting 0 or 1 from MaxPackCopies gives a cap of 4 or 3.
        plan.CopyCap = MaxPackCopies - Draw(inputs, plan.Kind, "cap", 2);
        plan.ScareBonus = Draw(inputs, plan.Kind, "scares", 2);
        // This is the only kind whose arrival window is copies only. Its width is [0.3, 0.5).
        Arrivals(inputs, plan, 0.3, 0.5, true);
        style.Add("+" + plan.CustomerDelta.ToString() + " people, up to " + plan.CopyCap.ToString()
            + " copies first, in a cluster at " + Place(plan.ArrivalFrom)
            + ", +" + plan.ScareBonus.ToString() + " scares");
    }

    private static void Homecoming(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // Every arrival comes from people already met.
        plan.AllFromMet = true;
        plan.CustomerDelta = 1 + Draw(inputs, plan.Kind, "more", 2);
        // The Pubert and nuisance levers are rolled separately, so both, either or neither can
        // happen.
        plan.Pubert = Roll(inputs, plan.Kind, "pubert") < 0.35;
        plan.Nuisance = Roll(inputs, plan.Kind, "nuisance") < 0.25;
        // The window width is [0.35, 0.55), not copies only.
        Arrivals(inputs, plan, 0.35, 0.55, false);
        style.Add("+" + plan.CustomerDelta.ToString() + " faces they know, together from " + Place(plan.ArrivalFrom)
            + (plan.Pubert ? ", Pubert's stand" : string.Empty)
            + (plan.Nuisance ? ", a nuisance" : string.Empty));
    }

    private static void Rush(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // This adds 2 or 3 people, the most of any kind.
        plan.CustomerDelta = 2 + Draw(inputs, plan.Kind, "more", 2);
        // After night 7 an extra thief comes 75% of the time.
        plan.ExtraThief = inputs.Night > 7 && Roll(inputs, plan.Kind, "thief") < 0.75;
        plan.Nuisance = Roll(inputs, plan.Kind, "nuisance") < 0.4;
        // The window width is [0.25, 0.45).
        Arrivals(inputs, plan, 0.25, 0.45, false);
        style.Add("+" + plan.CustomerDelta.ToString() + " people in a crowd at " + Place(plan.ArrivalFrom)
            + (plan.ExtraThief ? ", a second thief" : string.Empty)
            + (plan.Nuisance ? ", a nuisance" : string.Empty));
    }

    private static void RoadClosed(SetPieceInputs inputs, SetPiecePlan plan, List<string> style)
    {
        // The customer change is -2 or -3, so the style reads like "-2 people".
        plan.CustomerDelta = -(2 + Draw(inputs, plan.Kind, "fewer", 2));
        // Adds 1 or 2 scares, never none.
        plan.ScareBonus = 1 + Draw(inputs, plan.Kind, "scares", 2);
        plan.SurpriseBonus = 1;
        // The fake bus and the nuisance are separate 50% and 40% rolls.
        plan.FakeBus = Roll(inputs, plan.Kind, "fake bus") < 0.5;
        plan.Nuisance = Roll(inputs, plan.Kind, "nuisance") < 0.4;
        // The widest possible window, [0.2, 0.6).
        Arrivals(inputs, plan, 0.2, 0.6, false);
        style.Add(plan.CustomerDelta.ToString() + " people, the few who come in from " + Place(plan.ArrivalFrom)
            + ", +" + plan.ScareBonus.ToString() + " scares"
            + (plan.FakeBus ? ", the fake bus if it can" : string.Empty)
            + (plan.Nuisance ? ", somebody from the woods" : string.Empty));
    }

    /// <summary>Places the night's arrival window: its width between the bounds, then its start.</summary>
    private static void Arrivals(SetPieceInputs inputs, SetPiecePlan plan, double shortest, double longest, bool copiesOnly)
    {
        // The width is spread linearly between the two bounds.
        plan.ArrivalWidth = shortest + Roll(inputs, plan.Kind, "arrival width") * (longest - shortest);
        // Scaling the start by (1 - width) keeps the window inside [0, 1). A width of 0.4 and a
        // roll of 0.5 give a start of 0.3 and an end of 0.7.
        plan.ArrivalFrom = Roll(inputs, plan.Kind, "arrival from") * (1d - plan.ArrivalWidth);
        plan.ArrivalCopiesOnly = copiesOnly;
    }

    /// <summary>A roll in [0, 1) from the save stream, the same every night of a save.</summary>
    private static double SaveRoll(SetPieceInputs inputs, string lever) =>
        new SeededRandom(StorySeed.Stream(inputs.SaveStream, "set piece " + lever)).Next(1000000) / 1e6;

    /// <summary>
    /// Fixed two decimals in the invariant culture, so the style text does not vary with the
    /// machine's locale.
    /// </summary>
    private static string Place(double place) =>
        place.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A roll in [0, 1) from the night's stream.</summary>
    private static double Roll(SetPieceInputs inputs, SetPieceKind kind, string lever) =>
        new SeededRandom(StorySeed.Stream(inputs.NightSeed, "set piece " + kind.ToString() + " " + lever)).Next(1000000) / 1e6;

    /// <summary>A draw in [0, <paramref name="bound"/>) from the night's stream.</summary>
    private static int Draw(SetPieceInputs inputs, SetPieceKind kind, string lever, int bound) =>
        new SeededRandom(StorySeed.Stream(inputs.NightSeed, "set piece " + kind.ToString() + " " + lever)).Next(bound);
}
