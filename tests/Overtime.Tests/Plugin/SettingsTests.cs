/*
 * Checks how OvertimeConfig reads a settings file: the config version migration, values pushed by
 * a host, a choice that is not on a row's list, and chaos mode. Bound writes the given text, if
 * any, to a new file under the fixture's root and binds a fresh OvertimeConfig to it, so each test
 * works on its own config and never on the plugin's.
 */
using BepInEx.Configuration;
using Overtime.Config;
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class SettingsTests(PluginFixture plugin)
{
    private OvertimeConfig Bound(string? fileText)
    {
        string path = Path.Combine(plugin.Root, "settings-" + Guid.NewGuid().ToString("N") + ".cfg");
        // With null text nothing is written, so the config binds to a file that does not exist
        // yet.
        if (fileText != null) File.WriteAllText(path, fileText);
        var config = new OvertimeConfig();
        config.Bind(new ConfigFile(path, false));
        return config;
    }

    /// <summary>
    /// Each case gives the version written, the outcome expected, and the version the row holds
    /// afterwards: a missing, older or matching version ends at 1.1.1, while a newer or unreadable
    /// one is left as written.
    /// </summary>
    [Theory]
    [InlineData(null, MigrationOutcome.Fresh, "1.1.1")]
    [InlineData("1.1.1", MigrationOutcome.UpToDate, "1.1.1")]
    [InlineData("1.0.4", MigrationOutcome.Migrated, "1.1.1")]
    [InlineData("2.0.0", MigrationOutcome.NewerThanBuild, "2.0.0")]
    [InlineData("one point one", MigrationOutcome.Malformed, "one point one")]
    public void The_config_version_decides_the_migration(string? written, MigrationOutcome outcome, string after)
    {
        var config = Bound(written == null ? null : "[90 Advanced]\nConfig Version = " + written + "\n");
        Assert.Equal(outcome, config.Migration.Outcome);
        Assert.Equal(after, config.GetText("90 Advanced", "Config Version"));
    }

    [Fact]
    public void The_hosts_values_decide_host_only_rows_until_cleared()
    {
        var config = Bound("[00 Overtime]\nScares = Off\n");
        int told = 0;
        // told counts how often the watcher on Scares is called.
        config.Watch("00 Overtime", "Scares", () => told++);

        // Override keys are the section and key joined by " / ".
        config.HostOverrides.Apply(new Dictionary<string, string>
        {
            ["00 Overtime / Scares"] = "Much More",
            ["70 Polish / Chat Key"] = "Z",
        });

        // The host's Scares wins and calls the watcher once, while Chat Key still reads Y after
        // the host sent Z.
        Assert.Equal("Much More", config.GetChoice("00 Overtime", "Scares"));
        Assert.Equal(1, told);
        Assert.Equal(ScareLevel.MuchMore, config.Scares);
        Assert.Equal("Y", config.GetText("70 Polish", "Chat Key"));
        // HostAuthoritativeValues still reports the file's own Off for Scares, not the host's
        // value.
        Assert.Contains(config.HostAuthoritativeValues(), p => p.Key == "00 Overtime / Scares" && p.Value == "Off");
        config.HostOverrides.Clear();
        Assert.Equal("Off", config.GetChoice("00 Overtime", "Scares"));
    }

    [Fact]
    public void A_choice_off_the_list_in_the_file_reads_as_the_rows_default() =>
        Assert.Equal(ScareLevel.More, Bound("[00 Overtime]\nScares = Loads\n").Scares);

    [Fact]
    public void Chaos_mode_adjusts_the_rows_it_names_and_tells_their_watchers()
    {
        var config = Bound(null);
        int told = 0;
        config.Watch("40 Scares", "Night Scare Budget", () => told++);

        // Chaos raises the scare budget to 10 and Scares to Much More, leaves Chat Key at Y and
        // calls the budget's watcher once; turning it off brings the budget back to 2.
        config.SetChaos(true);

        Assert.Equal(10, config.GetInt("40 Scares", "Night Scare Budget"));
        Assert.Equal(ScareLevel.MuchMore, config.Scares);
        Assert.Equal("Y", config.GetText("70 Polish", "Chat Key"));
        Assert.Equal(1, told);
        config.SetChaos(false);
        Assert.Equal(2, config.GetInt("40 Scares", "Night Scare Budget"));
    }
}
