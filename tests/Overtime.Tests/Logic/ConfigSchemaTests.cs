/*
 * Checks the settings schema in two ways. The shipped entry list must validate with no problems,
 * and each of its entries must come back from Find as itself. Hand-built entries that each break
 * one rule must be reported with a recognisable phrase. Each theory row pairs a ConfigEntrySpec
 * with a fragment of the problem text that its Validate output must contain, so the wording of
 * those messages is part of what these tests pin.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class ConfigSchemaTests
{
    [Fact]
    public void Shipped_schema_validates_and_every_entry_can_be_found()
    {
        // Validate with no arguments checks the shipped Entries, and an empty result means no rule
        // is broken.
        Assert.Empty(ConfigSchema.Validate());
        // Assert.Same rather than Equal: Find must return the very instance held in Entries, so
        // two entries sharing a section and key would make one of them fail here.
        Assert.All(ConfigSchema.Entries, e => Assert.Same(e, ConfigSchema.Find(e.Section, e.Key)));
        // The ! asserts that Find locates this entry. The test expects Skip Tutorials in the
        // polish section to take effect only on restart.
        Assert.True(ConfigSchema.Find(ConfigSchema.SectionPolish, "Skip Tutorials")!.RestartOnly);
    }

    /// <summary>
    /// Each row differs from a passing entry in one way. The passing shape has a section with a
    /// numeric prefix, a description ending in a full stop, a default that fits the kind, a range
    /// only on numeric kinds and options only on choice kinds.
    /// </summary>
    public static TheoryData<ConfigEntrySpec, string> BadEntries => new()
    {
        { new("Bug Fixes", "K", "A line.", ConfigValueKind.Bool, true, OvertimePhase.Skeleton), "ordering prefix" },
        { new("20 Fixes", "K", "No full stop", ConfigValueKind.Bool, true, OvertimePhase.Skeleton), "full stop" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Bool, 1, OvertimePhase.Skeleton), "non-boolean default" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Int, 5, OvertimePhase.Skeleton), "needs a range" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Int, 5, OvertimePhase.Skeleton, min: 9, max: 1), "inverted" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Int, 50, OvertimePhase.Skeleton, min: 1, max: 9), "outside its own range" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Int, 5.0, OvertimePhase.Skeleton, min: 1, max: 9), "non-integer default" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Bool, true, OvertimePhase.Skeleton, min: 1, max: 9), "only numeric" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Choice, "C", OvertimePhase.Skeleton, choices: new[] { "A", "B" }), "not one of the options" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Choice, "A", OvertimePhase.Skeleton, choices: new[] { "A" }), "at least two" },
        { new("20 Fixes", "K", "A line.", ConfigValueKind.Text, "A", OvertimePhase.Skeleton, choices: new[] { "A", "B" }), "only choice entries" },
    };

    [Theory]
    [MemberData(nameof(BadEntries))]
    public void An_entry_breaking_a_rule_is_reported(ConfigEntrySpec entry, string problem)
    {
        // Contains takes a predicate, so the entry may report other problems too, as long as one
        // of them carries the expected phrase.
        Assert.Contains(entry.Validate(), p => p.Contains(problem));
    }

    [Fact]
    public void Keys_differing_only_in_case_are_duplicates()
    {
        var a = new ConfigEntrySpec("20 Fixes", "Key", "A line.", ConfigValueKind.Bool, true, OvertimePhase.Skeleton);
        var b = new ConfigEntrySpec("20 Fixes", "KEY", "A line.", ConfigValueKind.Bool, true, OvertimePhase.Skeleton);

        // Keys are compared without regard to case. The problem names the second entry by its key
        // as written, so exactly one problem mentions KEY.
        Assert.Equal("duplicate entry: 20 Fixes / KEY", Assert.Single(ConfigSchema.Validate(new[] { a, b })));
    }
}
