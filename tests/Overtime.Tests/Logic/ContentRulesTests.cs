/*
 * Covers the smaller rules that read game text and numbers. DrawableRows widens review ranges from
 * the rows a content table actually has, and NamedReviews.Pick chooses a named row. SpokenDates
 * words years, counts, months and days, MissingText falls back to the key, and StoreLifeNote
 * rotates quiet-night lines. The Misc helper builds a ContentTable in memory with the same text
 * everywhere, so only the entry names and keys matter.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class ContentRulesTests
{
    /// <summary>
    /// Groups the pairs by entry name so that each entry appears once, in the order its name first
    /// occurs.
    /// </summary>
    private static ContentTable Misc(params (string Entry, string Key)[] values)
    {
        var table = new ContentTable();
        foreach (var group in values.GroupBy(v => v.Entry))
        {
            var entry = new ContentEntry(group.Key);
            foreach (var (_, key) in group) entry.Values.Add(new ContentValue(key, "text"));
            table.Entries.Add(entry);
        }
        return table;
    }

    [Fact]
    public void Review_ranges_widen_only_over_rows_that_follow_without_a_gap()
    {
        var rows = new DrawableRows();
        rows.ReadFrom(Misc(
            ("Reviews", "Perfect Review 59"), ("Reviews", "Perfect Review 60"), ("Reviews", "Perfect Review 62"),
            ("Reviewer Names", "Name74")));

        // Rows 59 and 60 are present but 61 is not, so the perfect range stops at 60 and row 62 is
        // ignored; UpperExclusive is Last plus one. The lone Name74 row leaves reviewer names at
        // the vanilla last.
        Assert.Equal((1, 60, 61), (rows.Perfect.First, rows.Perfect.Last, rows.Perfect.UpperExclusive));
        Assert.Equal(ReviewRanges.VanillaReviewerName.Last, rows.ReviewerName.Last);
        Assert.True(rows.Widened);
    }

    [Fact]
    public void A_tier_row_counts_only_when_every_tier_carries_it()
    {
        var all = ReviewRanges.TierRuns.Select(prefix => ("Reviews", prefix + " 20")).ToArray();
        var rows = new DrawableRows();

        // all[1..] drops the first tier prefix, so row 20 is missing from one tier and the tier
        // range stays vanilla. With every prefix present, the range reaches 20.
        rows.ReadFrom(Misc(all[1..]));
        Assert.Equal(ReviewRanges.VanillaTier.Last, rows.Tier.Last);
        rows.ReadFrom(Misc(all));
        Assert.Equal(20, rows.Tier.Last);
    }

    [Theory]
    [InlineData(0.1f, 1, 161)]
    [InlineData(0.9f, 0, -1)]
    public void A_named_review_is_drawn_from_people_met_and_rows_unused(float roll, int draw, int row)
    {
        // With roll 0.1 and a draw returning 1, Pick yields row 161. With roll 0.9 it yields -1
        // even though people were met, so the roll decides whether a named review happens at all.
        var met = new HashSet<string> { "206", "210", "225" };
        var used = new HashSet<int> { 163 };

        Assert.Equal(row, NamedReviews.Pick(met.Contains, used.Contains, roll, _ => draw));
    }

    [Fact]
    public void No_named_review_without_somebody_met()
    {
        // -1 means no named review, and a met predicate that never matches gives it even with a
        // roll of 0.
        Assert.Equal(-1, NamedReviews.Pick(_ => false, _ => false, 0f, _ => 0));
    }

    /// <summary>
    /// Short forms drop the leading century words. 2006 is said as two thousand in full but with oh
    /// in the short form.
    /// </summary>
    [Theory]
    [InlineData(1987, "nineteen eighty-seven", "eighty-seven")]
    [InlineData(1905, "nineteen oh five", "oh five")]
    [InlineData(2006, "two thousand six", "oh six")]
    [InlineData(2012, "twenty twelve", "twelve")]
    [InlineData(1900, "nineteen hundred", "hundred")]
    public void Years_are_said_in_full_and_short(int year, string full, string shortYear)
    {
        Assert.Equal((full, shortYear), (SpokenDates.Year(year), SpokenDates.ShortYear(year)));
    }

    [Theory]
    [InlineData("42", 42)]
    [InlineData("Forty-Two", 42)]
    [InlineData("lots", -1)]
    public void Said_numbers_count(string said, int count)
    {
        // Counts accept digits or spelled-out words in any case, and anything else yields -1.
        Assert.Equal(count, SpokenDates.Count(said));
    }

    [Fact]
    public void Dates_are_said_as_month_and_ordinal_day()
    {
        Assert.Equal(("March", "twenty-first", "thirtieth"), (SpokenDates.Month(3), SpokenDates.Day(21), SpokenDates.Day(30)));
    }

    [Theory]
    [InlineData("  ", "key")]
    [InlineData("shown", "shown")]
    public void Missing_text_shows_its_key(string text, string shown)
    {
        // Whitespace-only text counts as missing, so the key is shown in its place.
        Assert.Equal(shown, MissingText.Resolve(text, "key"));
    }

    [Fact]
    public void Every_quiet_night_writes_one_of_the_quiet_lines_and_each_comes_round()
    {
        // With a fixed seed and nights 0 to QuietLines minus one, each quiet key must come up
        // exactly once. The identity lookup makes every note equal its key, and sorting both sides
        // makes the order free.
        var notes = Enumerable.Range(0, StoreLifeNote.QuietLines)
            .Select(night => StoreLifeNote.Compose(null, StoreLifeNote.QuietLine(42UL, night), key => key)).ToList();

        Assert.Equal(Enumerable.Range(1, StoreLifeNote.QuietLines).Select(StoreLifeNote.QuietKey).OrderBy(k => k), notes.OrderBy(k => k));
    }
}
