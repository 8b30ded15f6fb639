/*
 * Exercises the content-pack reading chain. A JsonValue parser with forgiving lookups sits under
 * ContentManifest and ContentTable, and ContentPack.Load reads manifest.json and then per-language
 * table files through an IContentSource. The in-memory Files source decides exactly which paths
 * exist in each test. Load collects problems as text on the pack, while the lower-level
 * ContentTable.Parse throws FormatException.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class ContentParsingTests
{
    /// <summary>
    /// Looks up paths verbatim in the dictionary, so a path that was not given reads as an absent
    /// file.
    /// </summary>
    private sealed class Files(Dictionary<string, string> files) : IContentSource
    {
        public bool TryRead(string path, out string text) => files.TryGetValue(path, out text!);
    }

    /// <summary>
    /// The languages array mixes a number and a null with two names, and the test expects only the
    /// two strings to survive. It also expects ENGLISH as the fallback language.
    /// </summary>
    private const string Manifest = """
        { "pack": "test", "contentVersion": 1, "gameVersion": "1.1.0",
          "languages": ["ENGLISH", "FRENCH", 3, null],
          "tables": ["Misc Text"],
          "counts": { "Misc Text": { "entries": 1, "values": 2 } } }
        """;

    /// <summary>
    /// Builds a one-entry table named Reviews with keys a and b. The text is spliced into the JSON
    /// raw, so arguments must not contain quotes or backslashes.
    /// </summary>
    private static string Table(string first, string second) =>
        $$"""{ "entries": [ { "name": "Reviews", "values": [ { "key": "a", "value": "{{first}}" }, { "key": "b", "value": "{{second}}" } ] } ] }""";

    [Fact]
    public void Manifest_reads_its_header_and_keeps_only_text_names()
    {
        var manifest = ContentManifest.Parse(Manifest);

        Assert.Equal(("test", 1, "ENGLISH"), (manifest.Name, manifest.ContentVersion, manifest.FallbackLanguage));
        Assert.True(manifest.IsSupported);
        Assert.True(manifest.Carries("FRENCH"));
        Assert.Equal(2, manifest.Languages.Count);
        Assert.Equal((1, 2), (manifest.CountsFor("Misc Text").Entries, manifest.CountsFor("Misc Text").Values));
        // A table with no counts block reads as undeclared instead of throwing.
        Assert.False(manifest.CountsFor("Dialogue").IsDeclared);
    }

    /// <summary>
    /// The rows cover truncated JSON, a missing entries array, an entry without a name and a value
    /// without a key.
    /// </summary>
    [Theory]
    [InlineData("{ \"entries\": ")]
    [InlineData("{ \"rows\": [] }")]
    [InlineData("{ \"entries\": [ { \"values\": [] } ] }")]
    [InlineData("{ \"entries\": [ { \"name\": \"x\", \"values\": [ { \"value\": \"no key\" } ] } ] }")]
    public void Table_refuses_malformed_json_and_missing_names_or_keys(string json)
    {
        Assert.Throws<FormatException>(() => ContentTable.Parse(json));
    }

    [Fact]
    public void Table_keeps_an_entry_without_values_and_a_value_without_text_as_empty()
    {
        var table = ContentTable.Parse("""{ "entries": [ { "name": "x" }, { "name": "y", "values": [ { "key": "k" } ] } ] }""");

        Assert.Empty(table.Find("x").Values);
        // A missing values array gives an empty list, and a value without text gives string.Empty
        // rather than null.
        Assert.Equal(string.Empty, table.Find("y").Find("k").Value);
    }

    [Fact]
    public void Json_lookups_chain_through_missing_members_to_fallbacks()
    {
        var root = JsonValue.Parse("""{ "a": { "n": 2.5, "t": "x" } }""");

        // Indexing a missing member yields a Null value that can itself be indexed, so a lookup
        // chain never throws.
        Assert.Equal(JsonKind.Null, root["missing"]["deeper"]["still"].Kind);
        // 2.5 is not a whole number, so AsInt returns the fallback 7. AsText on a number likewise
        // returns its fallback rather than the number's text.
        Assert.Equal(7, root["a"]["n"].AsInt(7));
        Assert.Equal("fb", root["a"]["n"].AsText("fb"));
        Assert.Equal("x", root["a"]["t"].AsText(null));
        Assert.Empty(root["a"].Items);
    }

    [Fact]
    public void Pack_fills_a_translation_from_the_fallback_language()
    {
        // The French value for b is a single space. The pack treats it as blank and fills it from
        // English, so b reads two while a keeps un, and no problem is reported.
        var pack = ContentPack.Load(new Files(new()
        {
            ["manifest.json"] = Manifest,
            ["ENGLISH/Misc Text.json"] = Table("one", "two"),
            ["FRENCH/Misc Text.json"] = Table("un", " "),
        }), "FRENCH");

        var reviews = pack.Table(ContentCategory.Misc).Find("Reviews");
        Assert.Empty(pack.Problems);
        Assert.Equal(("un", "two"), (reviews.Find("a").Value, reviews.Find("b").Value));
        Assert.Equal(16, pack.Fingerprint.Length);
    }

    [Theory]
    [InlineData(null, "there is no manifest.json")]
    [InlineData("{", "manifest.json will not parse")]
    public void Pack_without_a_readable_manifest_is_broken(string? manifest, string problem)
    {
        var files = new Dictionary<string, string>();
        // A null row leaves manifest.json out entirely, which models a missing file as opposed to
        // one that will not parse.
        if (manifest != null) files["manifest.json"] = manifest;

        var pack = ContentPack.Load(new Files(files), "ENGLISH");

        Assert.Null(pack.Manifest);
        Assert.StartsWith(problem, Assert.Single(pack.Problems));
    }

    [Fact]
    public void Pack_reports_a_missing_or_broken_table_and_leaves_it_out()
    {
        var pack = ContentPack.Load(new Files(new()
        {
            ["manifest.json"] = Manifest,
            ["ENGLISH/Misc Text.json"] = "{ \"entries\": 3 }",
        }), "ENGLISH");

        // An entries member holding a number instead of an array is a parse failure of that file.
        // The table is then left out, so Table returns null.
        Assert.Contains(pack.Problems, p => p.StartsWith("ENGLISH/Misc Text.json will not parse"));
        Assert.Null(pack.Table(ContentCategory.Misc));
    }
}
