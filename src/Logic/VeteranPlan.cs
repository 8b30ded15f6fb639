using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Whether tonight has a veteran moment, and which. Only story nights from night 3 on; Rare
/// holds a save to three moments at least three nights apart and draws one night in five, Often
/// to six at least two nights apart and one night in two. The draw comes from the night's seed.
/// </summary>
public static class VeteranPlan
{
    public const int FirstNight = 3;

    public static VeteranChoice Choose(VeteranNight night, List<VeteranMoment>? eligible)
    {
        if (night == null || night.Rarity == VeteranRarity.Off) return new VeteranChoice(VeteranOutcome.Disabled, null);
        if (night.Endless) return new VeteranChoice(VeteranOutcome.Endless, null);
        if (!night.Story) return new VeteranChoice(VeteranOutcome.NotStory, null);
        if (night.Night < FirstNight) return new VeteranChoice(VeteranOutcome.TooEarly, null);

        bool often = night.Rarity == VeteranRarity.Often;
        if (night.MomentsSoFar >= (often ? 6 : 3)) return new VeteranChoice(VeteranOutcome.CeilingReached, null);
        if (night.LastNight > 0 && night.Night - night.LastNight < (often ? 2 : 3))
            return new VeteranChoice(VeteranOutcome.TooSoon, null);
        if (eligible == null || eligible.Count == 0) return new VeteranChoice(VeteranOutcome.NothingEligible, null);

        var draw = new SeededRandom(StorySeed.Stream(night.Seed, "veteran moment"));
        if (draw.Next(often ? 2 : 5) != 0) return new VeteranChoice(VeteranOutcome.Quiet, null);
        return new VeteranChoice(VeteranOutcome.Chosen, eligible[draw.Next(eligible.Count)]);
    }
}
