using BepInEx.Logging;
using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// The channel registry, so a module's channel can be created before Attach has wired it to BepInEx.
///
/// Until Attach has been called the sink is null.
/// </summary>
internal static class Log
{
    private static readonly Dictionary<string, ModuleLog> Channels = new(StringComparer.Ordinal);
    private static ILogSink? _sink;
    private static IMirrorSink? _mirror;
    /// <summary>
    /// Until Attach, only warnings and above pass, which is also the level Detach falls back to.
    /// </summary>
    private static Func<OvertimeLogLevel> _level = () => OvertimeLogLevel.Warning;

    /// <summary>Wires the registry up to BepInEx once the source exists, and re-reads the threshold so changing it retunes everything.</summary>
    public static void Attach(ManualLogSource source, Func<OvertimeLogLevel> level)
    {
        _sink = new BepInExLogSink(source);
        _level = level;
        // Clearing means For makes a new channel for the sink, but a ModuleLog already held in a
        // static field keeps the one it was given.
        Channels.Clear(); // Channels made before the sink existed are re-made.
    }

    /// <summary>
    /// Back to no sink, for tests and for a plugin that leaves.
    /// </summary>
    public static void Detach()
    {
        _sink = null;
        _mirror = null;
        _level = () => OvertimeLogLevel.Warning;
        Channels.Clear();
    }

    /// <summary>Sets where the tool log is mirrored, or stops when given null.</summary>
    public static void Mirror(IMirrorSink? mirror)
    {
        _mirror = mirror;
    }

    /// <summary>Gets the channel for a module, creating it on first use.</summary>
    public static ModuleLog For(string moduleName)
    {
        if (Channels.TryGetValue(moduleName, out ModuleLog? existing))
        {
            return existing;
        }

        // The mirror is passed as a function, so a later Mirror call reaches channels that already
        // exist.
        var channel = new ModuleLog(_sink, _level, moduleName, () => _mirror);
        Channels[moduleName] = channel;
        return channel;
    }
}
