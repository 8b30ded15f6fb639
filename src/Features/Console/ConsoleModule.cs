using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.InputSystem;
using Inside = Overtime.Core.Inside;

using Object = Il2CppSystem.Object;


namespace Overtime.Features.Console;

/// <summary>The slash-command box, and the unstuck command behind it and its key.</summary>
internal sealed class ConsoleModule : ModuleBase
{
    private readonly OvertimeConfig _config;
    private readonly Action _tick;
    /// <summary>The console key's edge.</summary>
    private readonly KeyEdge _consoleEdge = new();
    private readonly KeyEdge _unstuckEdge = new();
    private KeyCode _consoleKey = KeyCode.BackQuote;
    private KeyCode _unstuckKey = KeyCode.F8;
    private readonly Action<string> _run;
    private readonly Unstuck _unstuck;

    /// <summary>How many recent diagnostics lines the diag command shows.</summary>
    private const int DiagLines = 20;

    /// <summary>Chatter's chat box, located by name because Chatter is not a reference this mod carries.</summary>
    private const string ChatterComposer = "ShiftAtMidnightChatter.ChatComposer";
    /// <summary>
    /// Static, so a second module instance never patches Chatter's Tick twice in one process.
    /// </summary>
    private static bool _chatterHooked;
    /// <summary>Whether the Chatter box is open, as its own Tick answered last.</summary>
    private static bool _chatterOpen;
    /// <summary>The frame on which Chatter's Tick last answered.</summary>
    private static int _chatterSeenFrame = -1;

    public ConsoleModule(OvertimeConfig config) : base("Console")
    {
        _config = config;
        _tick = Tick;
        _run = Run;
        _unstuck = new Unstuck(Log);
    }

    public override bool Enabled => _config.GetBool("70 Polish", "Console");

    /// <summary>Null when the console is off.</summary>
    public Action<string>? Runner => Enabled ? _run : null;

    protected override IEnumerable<Type> PatchTypes => Array.Empty<Type>();

    protected override void Apply()
    {
        // Both settings share one reader, so a change to either rereads both keys and resets both
        // edges.
        _config.Watch("70 Polish", "Console Key", ReadKeys);
        _config.Watch("70 Polish", "Unstuck Key", ReadKeys);
        ReadKeys();
        HookChatter();
        OvertimeDriver.AddSlow(_tick);
    }

    /// <summary>
    /// Hooks Chatter's chat box once, so the command box and Chatter's chat take turns with Return.
    /// </summary>
    /// <remarks>
    /// Only done when another chat mod is loaded. When Chatter's box is not where this build
    /// looks, a warning says so and nothing is hooked.
    /// </remarks>
    private void HookChatter()
    {
        if (_chatterHooked) return;

        var plugins = IL2CPPChainloader.Instance?.Plugins;
        if (plugins == null) return;
        // Hooking is skipped unless the chat check reports another chat mod, so the patch never
        // runs without Chatter loaded.
        var chat = ChatStandDown.Evaluate(true, plugins.Keys);
        if (chat != ChatVerdict.AnotherChatIsLoaded) return;

        try
        {
            var target = AccessTools.Method(AccessTools.TypeByName(ChatterComposer), "Tick");
            if (target == null)
            {
                Log.Warning("Chatter is installed but its chat box is not where this build of Overtime looks, so Return in the command box may open Chatter's chat as well");
                return;
            }
            var prefix = AccessTools.Method(typeof(ConsoleModule), nameof(BeforeChatterTick));
            // The prefix is wrapped before it is patched in, so the wrapping applies from the
            // first call.
            Inside.WrapMethod(prefix, Name);
            new Harmony("Calsatro.Overtime." + Name + ".Chatter").Patch(target, prefix: new HarmonyMethod(prefix));
            _chatterHooked = true;
            Log.Info("Chatter is installed, so the command box and Chatter's chat take turns with Return");
        }
        catch (Exception e)
        {
            Log.Warning("could not hold Chatter's chat key back while the command box is open: " + e.Message);
        }
    }

    /// <summary>Records whether Chatter's box is open this frame and says whether its Tick may run.</summary>
    private static bool BeforeChatterTick(bool ____open)
    {
        _chatterOpen = ____open;
        // Stamped with the frame so ChatterOpen can tell a fresh answer from one left over when
        // Chatter stops ticking.
        _chatterSeenFrame = Time.frameCount;
        var box = TypingBox.Shared;
        // Returning false skips Chatter's Tick for this frame.
        return ConsoleBesideChatter.ChatterMayTick(____open, box.IsOpen, Time.frameCount, box.ClosedFrame);
    }

    protected override void Revert()
    {
        // Only a command box is closed; a box opened for another kind is left to its owner.
        if (TypingBox.Shared.IsOpen && TypingBox.Shared.Kind == BoxKind.Command) TypingBox.Shared.Close("console unloading", false);
        OvertimeDriver.RemoveSlow(_tick);
        _config.Unwatch("70 Polish", "Console Key", ReadKeys);
        _config.Unwatch("70 Polish", "Unstuck Key", ReadKeys);
    }

    private void ReadKeys()
    {
        // A key name the game cannot read falls back to the old habit rather than to nothing at
        // all: an empty console key would be an invisible switch off.
        _consoleKey = Enum.TryParse<KeyCode>(_config.GetText("70 Polish", "Console Key"), true, out var key)
            ? key : KeyCode.BackQuote;

        // An unstuck key the game cannot read turns the key off.
        _unstuckKey = Enum.TryParse<KeyCode>(_config.GetText("70 Polish", "Unstuck Key"), true, out var unstuck)
            ? unstuck : KeyCode.None;
        // Suppressed after a key change so a key already held down does not count as a fresh
        // press.
        _consoleEdge.Suppress();
        _unstuckEdge.Suppress();

        Log.Verbose("console on " + _consoleKey + ", unstuck on " + _unstuckKey);
    }

    private void Tick()
    {
        // Both edges are read every tick, even when unstuck fires, so neither sees a stale press
        // on the next tick.
        var unstuckFired = _unstuckKey != KeyCode.None && _unstuckEdge.WentDown(Input.GetKey(_unstuckKey));
        var toggled = _consoleEdge.WentDown(Input.GetKey(_consoleKey));
        // An unstuck press wins over a console toggle pressed on the same tick.
        if (unstuckFired)
        {
            Reply(_unstuck.Run(false, "the " + _unstuckKey + " key"));
            return;
        }

        if (toggled && !TypingBox.Shared.IsOpen && ConsoleBesideChatter.ConsoleMayOpen(ChatterOpen))
            TypingBox.Shared.TryOpen(BoxKind.Command, "/ ", _run);
    }

    /// <summary>
    /// Whether the Chatter box is thought open now, as its own Tick answered within the last
    /// five frames.
    /// </summary>
    private static bool ChatterOpen => _chatterOpen && Time.frameCount - _chatterSeenFrame < 5;

    /// <summary>Parses and acts on one line, writing the answer into the notes.</summary>
    public void Run(string typed)
    {
        var plan = ConsoleCommands.Plan(typed);
        Log.Info("command: " + typed?.Trim() + (plan.Ok ? "" : " (" + plan.Error + ")"));

        if (!plan.Ok)
        {
            // A bare Return is the player shutting the box, not a command to misspell.
            if (plan.Kind != CommandKind.None || !string.IsNullOrWhiteSpace(typed?.Trim().TrimStart('/')))
                Reply(plan.Error);
            return;
        }

        // Some commands change a setting only the host may change, so a guest is refused.
        var runner = GameRefs.Runner;
        var networked = runner != null && runner.IsRunning;
        // Offline, networked is false, so the host-only check never refuses a single player.
        if (!CommandGate.Allows(plan.Spec.HostOnly, networked, networked && runner!.IsServer))
        {
            Log.Info("refused " + plan.Spec.Name + " on a guest");
            Reply(plan.Spec.Name + " is the host's to change, and the host's setting is the one this shift runs on");
            return;
        }

        switch (plan.Kind)
        {
            // Any kind not listed, including help, prints the help lines.
            default:
                foreach (var line in ConsoleCommands.HelpLines()) Reply(line);
                break;
            case CommandKind.Unstuck:
                Reply(_unstuck.Run(plan.Move, "the unstuck command"));
                break;
            case CommandKind.LateJoin:
            case CommandKind.Scares:
            case CommandKind.Cap:
                Write(plan);
                break;
            case CommandKind.Night:
                Reply(Fixes.FixesModule.Stalls.Describe());
                break;
            case CommandKind.Stalker:
                Reply(Scares.StalkerModule.Live?.Force() ?? "Stalkers is not loaded");
                break;
            case CommandKind.Respawn:
                Reply(Fixes.FixesModule.Missions.RespawnByHand());
                break;
            case CommandKind.Diag:
                Diag();
                break;
        }
    }

    /// <summary>Writes a console setting and reports by the value the file handled.</summary>
    private void Write(CommandPlan plan)
    {
        if (!_config.TrySet(plan.Section, plan.Key, plan.Value, out var handled))
        {
            Log.Warning(plan.Section + " / " + plan.Key + " did not take " + plan.Value
                        + ", it holds " + (handled ?? "nothing"));
            Reply(plan.Key + " could not be set to " + plan.Value);
            return;
        }

        Log.Info(plan.Section + " / " + plan.Key + " set to " + handled + " from the console");
        // Cap is worded as taking effect from the next hosted lobby, not the current one.
        Reply(plan.Kind == CommandKind.Cap
            ? "Max Players is " + handled + " from the next lobby you host"
            : plan.Key + " is " + handled);
    }

    private void Diag()
    {
        if (!Core.Diagnostics.On)
        {
            Reply("the diagnostics file is off; turn on 90 Advanced / Diagnostics File to keep lines");
            return;
        }

        foreach (var line in Core.Diagnostics.Recent(DiagLines))
            Reply(line);
        foreach (var line in Core.Diagnostics.Counts())
            Reply(line);
        Reply("the whole file is " + Core.Diagnostics.Path);
    }

    private void Reply(string? text)
    {
        // A reply that cleans to null is neither logged nor shown.
        var tidy = ChatLine.Clean(text);
        if (tidy == null) return;

        Log.Info("reply: " + tidy);
        HistoryLines.Show("Overtime", tidy);
    }
}
