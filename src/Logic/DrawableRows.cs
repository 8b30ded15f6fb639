namespace Overtime.Logic;

/// <summary>The row ranges in force this run, kept apart from <see cref="ReviewRanges"/> which is the vanilla truth.</summary>
public sealed class DrawableRows
{
    public RollRange Perfect { get; private set; } = ReviewRanges.VanillaPerfect;
    public RollRange Tier { get; private set; } = ReviewRanges.VanillaTier;
    public RollRange ReviewerName { get; private set; } = ReviewRanges.VanillaReviewerName;

    /// <summary>
    /// True when any range reaches past its vanilla last row.
    /// </summary>
    public bool Widened => Perfect.Last > ReviewRanges.VanillaPerfect.Last
                           || Tier.Last > ReviewRanges.VanillaTier.Last
                           || ReviewerName.Last > ReviewRanges.VanillaReviewerName.Last;

    /// <summary>Back to the shipped table.</summary>
    public void Reset()
    {
        Perfect = ReviewRanges.VanillaPerfect;
        Tier = ReviewRanges.VanillaTier;
        ReviewerName = ReviewRanges.VanillaReviewerName;
    }

    /// <summary>Read a merged misc::Reviews list into these ranges; with no table, back to vanilla.</summary>
    public void ReadFrom(ContentTable misc)
    {
        if (misc == null)
        {
            Reset();
            return;
        }
        // Both lookups go to the same table; a missing entry is passed on as found.
        ContentEntry reviews = misc.Find("Reviews");
        Perfect = ReviewRanges.PerfectFromTable(reviews);
        Tier = ReviewRanges.TierFromTable(reviews);
        ReviewerName = ReviewRanges.ReviewerNameFromTable(misc.Find("Reviewer Names"));
    }

    public override string ToString() =>
        "perfect " + Perfect + ", mid and bad " + Tier + ", names " + ReviewerName;
}
