/*
 * Pins how ConsoleCommands.Plan turns a typed line into a plan. Setting commands map to a config
 * section, key and value, and plain commands carry a kind and a move flag. Bad lines come back
 * with Ok false and an error whose opening words are checked. IsCommandLine separately decides
 * whether a line counts as a command at all.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class ConsoleCommandsTests
{
    /// <summary>
    /// The rows show that leading spaces and letter case are ignored and that Plan accepts a line
    /// without the slash. The argument comes back in the setting's own spelling, so much more
    /// becomes Much More.
    /// </summary>
    [Theory]
    [InlineData("/latejoin invite", "00 Overtime", "Late Join Mode", "Invites")]
    [InlineData("  /SCARES much more", "00 Overtime", "Scares", "Much More")]
    [InlineData("cap 7", "10 Late Join", "Max Players", "7")]
    public void Setting_commands_ask_for_the_entry_and_value(string typed, string section, string key, string value)
    {
        var plan = ConsoleCommands.Plan(typed);

        Assert.True(plan.Ok);
        Assert.Equal((section, key, value), (plan.Section, plan.Key, plan.Value));
    }

    [Theory]
    [InlineData("/unstuck", CommandKind.Unstuck, false)]
    [InlineData("/unstuck MOVE", CommandKind.Unstuck, true)]
    [InlineData("/respawn Bucket", CommandKind.Respawn, false)]
    [InlineData("/help", CommandKind.Help, false)]
    public void Plain_commands_run(string typed, CommandKind kind, bool move)
    {
        var plan = ConsoleCommands.Plan(typed);

        Assert.True(plan.Ok);
        Assert.Equal((kind, move), (plan.Kind, plan.Move));
        // Section stays null for plain commands, unlike the setting rows above.
        Assert.Null(plan.Section);
    }

    [Theory]
    [InlineData("/", "type help")]
    [InlineData("/dance", "no command called dance")]
    [InlineData("/unstuck now", "usage: unstuck [move]")]
    [InlineData("/latejoin maybe", "latejoin takes")]
    [InlineData("/scares much more please", "scares takes")]
    [InlineData("/cap 8", "cap takes")]
    [InlineData("/respawn gun", "respawn only knows the bucket")]
    [InlineData("/diag now", "diag takes nothing")]
    public void Bad_lines_are_refused_with_the_reason(string typed, string error)
    {
        var plan = ConsoleCommands.Plan(typed);

        Assert.False(plan.Ok);
        // StartsWith fixes only the leading words of each message, so the rest may carry detail
        // such as the accepted values.
        Assert.StartsWith(error, plan.Error);
    }

    [Theory]
    [InlineData("  /help", true)]
    [InlineData("hi /help", false)]
    [InlineData("", false)]
    public void Only_a_leading_slash_makes_a_command_line(string typed, bool command)
    {
        // Whitespace may come before the slash, but a slash later in the line does not count, and
        // an empty line is not a command.
        Assert.Equal(command, ConsoleCommands.IsCommandLine(typed));
    }
}
