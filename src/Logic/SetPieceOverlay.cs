using System;

namespace Overtime.Logic;

/// <summary>
/// Lays a night's set piece over the plan the planner already made: the plan keeps everything it
/// decided, and the set piece's levers are added on top, each only where the night's inputs offer
/// it.
/// </summary>
public static class SetPieceOverlay
{
    public static void Apply(NightPlan plan, SetPiecePlan? piece, NightInputs inputs)
    {
        if (plan == null || piece == null || piece.Kind == SetPieceKind.None) return;

        plan.SetPiece = piece;

        // The set piece moves the count of new people, never past the ceiling and never below
        // none; with customers off there are none to move.
        int ceiling = inputs == null || inputs.CustomersOn ? Math.Max(0, inputs?.CustomerCeiling ?? 0) : 0;
        if (ceiling > 0 && piece.CustomerDelta != 0)
        {
            plan.ExtraCustomers = Math.Clamp(plan.ExtraCustomers + piece.CustomerDelta, 0, ceiling);
            plan.MinNewFaces = Math.Min(plan.MinNewFaces, plan.ExtraCustomers);
        }

        plan.ExtraThief |= piece.ExtraThief;
        // The one-offs come only where the night offers them at all.
        bool systems = inputs == null || inputs.SystemsOn;
        plan.FakeBus |= piece.FakeBus && systems && (inputs == null || inputs.FakeBusAvailable);
        plan.NuisanceVisitor |= piece.Nuisance && systems;
        plan.PubertStand |= piece.Pubert && systems && (inputs == null || inputs.PubertAvailable);

        plan.ScareBonus += Math.Max(0, piece.ScareBonus);
        plan.SurpriseBonus += Math.Max(0, piece.SurpriseBonus);

        if (piece.AllFromMet)
        {
            // Every new face from the met is a Regulars night's choice, so it rides on that.
            plan.AllFromMet = true;
            plan.FavourMet = true;
        }
        plan.CopiesFirst |= piece.CopiesFirst;
        plan.CopiesLate |= piece.CopiesLate;
        if (piece.CopyCap > 0) plan.CopyCap = piece.CopyCap;
    }
}
