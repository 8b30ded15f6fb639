using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Overtime.Logic;

/// <summary>The typed commands and what each one asks for, with no game code behind it.</summary>
public sealed class CommandSpec
{
    public CommandSpec(CommandKind kind, string name, string usage, string summary, bool hostOnly)
    {
        Kind = kind;
        Name = name;
        Usage = usage;
        Summary = summary;
        HostOnly = hostOnly;
    }

    public CommandKind Kind { get; }

    public string Name { get; }

    public string Usage { get; }

    public string Summary { get; }

    public bool HostOnly { get; }
}

/// <summary>
/// A command read out of what was typed, or the reason it was not runnable.
///
/// Produced without a world, so every error and every settings write can be asked for in a test. It never
/// speaks, moves a character or touches a screen.
/// </summary>
public sealed class CommandPlan
{
    private CommandPlan(CommandSpec? spec, string? error, string? section, string? key, string? value, bool move)
    {
        Spec = spec;
        Error = error;
        Section = section;
        Key = key;
        Value = value;
        Move = move;
    }

    public CommandSpec? Spec { get; }

    public CommandKind Kind => Spec?.Kind ?? CommandKind.None;

    /// <summary>True when there is a command to carry out.</summary>
    public bool Ok => Spec != null && Error == null;

    public string? Error { get; }

    /// <summary>The config entry a command wants set, or null when it sets nothing.</summary>
    public string? Section { get; }

    public string? Key { get; }

    public string? Value { get; }

    /// <summary>True when <see cref="CommandKind.Unstuck"/> was asked to hand the player a new floor tile as well.</summary>
    public bool Move { get; }

    internal static CommandPlan Run(CommandSpec spec, bool move = false) => new(spec, null, null, null, null, move);

    internal static CommandPlan Write(CommandSpec spec, string section, string key, string value) => new(spec, null, section, key, value, false);

    internal static CommandPlan Named(CommandSpec spec, string value) => new(spec, null, null, null, value, false);

    internal static CommandPlan Refuse(CommandSpec? spec, string error) => new(spec, error, null, null, null, false);
}

/// <summary>
/// The game's own console commands, and what each one is allowed to ask for. Pure: it knows the words and
/// their arguments, not the game.
/// </summary>
public static class ConsoleCommands
{
    /// <summary>The single character that turns the typed bar into a command instead of a chat line.</summary>
    public const char Prefix = '/';

    /// <summary>The one shop item the <c>respawn</c> command may bring back.</summary>
    public const string BucketItem = "bucket";

    public static IReadOnlyList<CommandSpec> All => Specs;

    public static CommandSpec? Find(string name)
    {
        return Specs.FirstOrDefault(spec => string.Equals(spec.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a typed line is for the command box rather than the chat. A single leading slash, with nothing
    /// before it but spaces, is the whole rule.
    /// </summary>
    public static bool IsCommandLine(string? typed)
    {
        if (string.IsNullOrEmpty(typed))
        {
            return false;
        }

        // Leading spaces are allowed before the slash; anything else before it makes the line
        // chat.
        string stripped = typed.TrimStart();

        return stripped.Length > 0 && stripped[0] == Prefix;
    }

    /// <summary>Every command and what it does, for the <c>help</c> line.</summary>
    public static IEnumerable<string> HelpLines()
    {
        return Specs.Select(spec => spec.Usage + ": " + spec.Summary + (spec.HostOnly ? " (host)" : string.Empty));
    }

    /// <summary>Reads what was typed, which starts with the slash.</summary>
    public static CommandPlan Plan(string typed)
    {
        // Split strips the slash itself, so a line typed with or without it reads the same.
        List<string> words = Split(typed);

        if (words.Count == 0)
        {
            return CommandPlan.Refuse(null, "type help for the list of commands");
        }

        CommandSpec? spec = Find(words[0]);

        if (spec == null)
        {
            return CommandPlan.Refuse(null, "no command called " + words[0] + ", type help for the list");
        }

        List<string> arguments = words.Skip(1).ToList();

        switch (spec.Kind)
        {
            case CommandKind.Unstuck:

                if (arguments.Count == 0)
                {
                    return CommandPlan.Run(spec);
                }

                // Only the word move, in any case, is accepted as the one argument.
                if (arguments.Count != 1 || !string.Equals(arguments[0], "move", StringComparison.OrdinalIgnoreCase))
                {
                    return CommandPlan.Refuse(spec, "usage: " + spec.Usage);
                }

                return CommandPlan.Run(spec, move: true);

            case CommandKind.LateJoin:
                if (arguments.Count != 1 || !LateJoinWords.TryGetValue(arguments[0], out string? lateJoin))
                {
                    return CommandPlan.Refuse(spec, "latejoin takes off, invites or open");
                }

                return CommandPlan.Write(spec, "00 Overtime", "Late Join Mode", lateJoin);

            case CommandKind.Scares:
                // Words are joined and hyphens dropped, so "much more" and "much-more" both read
                // as "muchmore"; the count check stops three words or more.
                string scares = string.Concat(arguments).Replace("-", string.Empty);

                if (arguments.Count is not (1 or 2) || !ScareWords.TryGetValue(scares, out string? scare))
                {
                    return CommandPlan.Refuse(spec, "scares takes off, vanilla, more or muchmore");
                }

                return CommandPlan.Write(spec, "00 Overtime", "Scares", scare);

            case CommandKind.Cap:
                // NumberStyles.None refuses signs, spaces and separators, so only plain digits
                // from 3 to 7 are taken.
                if (arguments.Count != 1 || !int.TryParse(arguments[0], NumberStyles.None, CultureInfo.InvariantCulture, out int cap) || cap < 3 || cap > 7)
                {
                    return CommandPlan.Refuse(spec, "cap takes a number from 3 to 7");
                }

                return CommandPlan.Write(spec, "10 Late Join", "Max Players", cap.ToString(CultureInfo.InvariantCulture));

            case CommandKind.Respawn:

                /* One name only: the bucket is the one object this brings back. */
                if (arguments.Count != 1 || !string.Equals(arguments[0], BucketItem, StringComparison.OrdinalIgnoreCase))
                {
                    return CommandPlan.Refuse(spec, "respawn only knows the bucket: respawn bucket");
                }

                return CommandPlan.Named(spec, BucketItem);

            default:
                if (arguments.Count != 0)
                {
                    return CommandPlan.Refuse(spec, spec.Name + " takes nothing after it");
                }

                return CommandPlan.Run(spec);
        }
    }

    private static List<string> Split(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return new List<string>();
        }

        string stripped = typed!.Trim();

        if (stripped[0] == Prefix)
        {
            stripped = stripped.Substring(1);
        }

        // An empty separator array splits on any whitespace, and empty entries are dropped, so
        // runs of spaces make no empty words.
        return stripped.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Every command the game lets through, in the order <c>help</c> lists them.</summary>
    private static readonly CommandSpec[] Specs =
    {
        new(CommandKind.Unstuck, "unstuck", "unstuck [move]", "lets go of whatever interaction is holding you; run it twice, or add move, to be put on the nearest store floor", false),
        new(CommandKind.LateJoin, "latejoin", "latejoin off|invites|open", "who can join a shift that has started", true),
        new(CommandKind.Scares, "scares", "scares off|vanilla|more|muchmore", "how much extra horror is added", true),
        new(CommandKind.Cap, "cap", "cap 3-7", "how many the lobby holds, from the next lobby you host", true),
        new(CommandKind.Night, "night", "night", "where tonight's running order is and what it is waiting on", true),
        new(CommandKind.Stalker, "stalker", "stalker", "sends a stalker now, for testing: seen for a moment, then it comes (not during a hunt)", true),
        new(CommandKind.Respawn, "respawn", "respawn bucket", "puts the shrine's bucket back where the game first put it, when it is gone and the shrine still wants it", true),
        new(CommandKind.Diag, "diag", "diag", "the last diagnostics lines and what each module has said", false),
        new(CommandKind.Help, "help", "help", "this list", false)
    };

    /// <summary>
    /// "invite" is also accepted for "Invites"; keys match in any case.
    /// </summary>
    private static readonly Dictionary<string, string> LateJoinWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["off"] = "Off",
        ["invites"] = "Invites",
        ["invite"] = "Invites",
        ["open"] = "Open"
    };

    private static readonly Dictionary<string, string> ScareWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["off"] = "Off",
        ["vanilla"] = "Vanilla",
        ["more"] = "More",
        ["muchmore"] = "Much More"
    };
}
