/*
 * Checks the content pack copied beside the tests from end to end. It parses the manifest,
 * confirms every listed file exists, and loads the pack through a folder-backed source. Each
 * category's table is then merged into a fresh game table, and its counts are compared with the
 * manifest. Last, it runs the integrity check over the merged lookup and looks up the store-life
 * keys and every record field of each consequence and endgame speaker.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Content;

public class ShippedPackTests
{
    /// <summary>
    /// Serves pack files from a folder on disk. A missing file returns false instead of throwing,
    /// so the loader can record it as a problem.
    /// </summary>
    private sealed class Folder(string root) : IContentSource
    {
        public bool TryRead(string path, out string text)
        {
            string file = Path.Combine(root, path);
            text = File.Exists(file) ? File.ReadAllText(file) : null!;
            return text != null;
        }
    }

    [Fact]
    public void The_pack_copied_beside_the_plugin_passes_the_gate_the_merge_and_the_integrity_check()
    {
        // The path is built from the test assembly's folder rather than the working directory.
        string root = Path.Combine(AppContext.BaseDirectory, "Content", "pack");
        var manifest = ContentManifest.Parse(File.ReadAllText(Path.Combine(root, ContentPack.ManifestPath)));
        Assert.True(manifest.IsSupported);
        // Assert.Equal compares sequences in order, so the manifest must list the tables in the
        // same order as ContentCategory.All.
        Assert.Equal(ContentCategory.All.Select(ContentCategory.TableName), manifest.Tables);
        Assert.Empty(ContentPack.MissingFiles(manifest, "ENGLISH", relative => File.Exists(Path.Combine(root, relative))));

        var pack = ContentPack.Load(new Folder(root), "ENGLISH");
        Assert.Empty(pack.Problems);

        var lookup = new ContentLookup();
        foreach (string category in ContentCategory.All)
        {
            string name = ContentCategory.TableName(category)!;
            ContentTable table = pack.Table(category);
            // Every table must be let through to the merge; any other gate outcome fails here.
            Assert.Equal(ContentGateOutcome.Merge, ContentGate.ForTable(manifest, name, table).Outcome);

            // The game's Misc Text holds the entries the pack adds its keys to; its other tables
            // gain the pack's entries whole.
            var game = new ContentTable();
            // Misc entries are copied by name only, so their values can come only from the merge.
            if (category == ContentCategory.Misc)
                foreach (ContentEntry entry in table.Entries) game.Entries.Add(new ContentEntry(entry.Name));
            ContentMerge.Apply(game, table, ContentCategory.ModeOf(category),
                ContentMerge.LastShippedPhotoId, DonorPortraits.ForRecords());
            // Entry and value counts are compared as one tuple, so a failure shows both the
            // expected and the actual pair.
            Assert.Equal((manifest.CountsFor(name).Entries, manifest.CountsFor(name).Values),
                (game.Entries.Count, game.ValueCount));
            lookup.Add(category, game);
        }

        ContentIntegrityReport report = ContentIntegrity.Verify(lookup, ContentSwitches.AllOn);
        // The report's summary becomes the failure message, naming whatever the check found.
        Assert.True(report.Passed, report.Summary());
        Assert.All(StoreLifeText.AllKeys(), row => Assert.True(lookup.Has("MISC", row.Group, row.Key), row.Group + " / " + row.Key));
        // The consequence and endgame people are stamped on bodies too, so each needs a whole record.
        foreach (CustomerSpec person in ConsequenceContent.Speakers().Concat(EndgameContent.Speakers()))
            foreach (var (category, entry, key) in ContentIntegrity.PersonKeys.Select(key => ("DIALOGUE", person.DialogueId, key)).Concat(new[] {
                ("DIALOGUE", person.DialogueId, person.Person + " Photo1"), ("MISC", "EOD Report Names", person.DialogueId),
                ("MISC", "EOD Report Descs", person.DialogueId), ("ID_DB", person.DatabaseName, "Name"), ("ID_DB", person.DatabaseName, "PHOTO ID") }))
                Assert.True(lookup.Has(category, entry, key), entry + " / " + key);
    }
}
