using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Overtime.Host;

/// <summary>
/// Does what the loader does for the plugin and nothing more: points the loader's folders at one of
/// its own, makes the game's objects, creates the plugin, loads it, runs frames, unloads it. The
/// plugin's log goes to the console and to LogOutput.log in that folder.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int frames = args.Length > 0 && int.TryParse(args[0], out int given) ? given : 600;
        string root = Path.Combine(AppContext.BaseDirectory, "run");
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        using var disk = new DiskLogListener(Path.Combine(root, "LogOutput.log"));
        Logger.Listeners.Add(disk);

        StandInWorld.Create();

        // The plugin's files are where Plugin.PluginDirectory looks: Overtime.dll and Content/ beside this program.
        var plugin = new Plugin();
        plugin.Load();
        EngineLoop.Run(frames);
        plugin.Unload();

        // The console only gets what the Log Level lets through; the diagnostics file has every line,
        // among them one per module saying how it loaded.
        string diagnostics = Path.Combine(root, "Overtime-diagnostics.log");
        if (File.Exists(diagnostics))
        {
            foreach (string line in File.ReadLines(diagnostics))
                if (line.Contains("] module ", StringComparison.Ordinal) || line.Contains("] settings: ", StringComparison.Ordinal))
                    Console.WriteLine(line);
        }
        Console.WriteLine("loader folder " + root + ":");
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            Console.WriteLine("  " + Path.GetRelativePath(root, file));
        Logger.Listeners.Remove(disk);
        return 0;
    }
}
