using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Story;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

/// <summary>
/// The plugin loaded once per run on the stand-ins, as the host example loads it. Harmony patches
/// stay in after Unload, so a second Load would patch everything twice.
/// </summary>
public sealed class PluginFixture : IDisposable
{
    public PluginFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "overtime-tests-" + Guid.NewGuid().ToString("N"));
        Paths.SetRoot(Root);
        Application.persistentDataPath = Path.Combine(Root, "persistent");
        Logger.WriteToConsole = false;
        StandInWorld.Create();
        Plugin = new Overtime.Plugin();
        Plugin.Load();
        EngineLoop.Run(3);
    }

    public string Root { get; }

    public Overtime.Plugin Plugin { get; }

    internal OvertimeConfig Config => (OvertimeConfig)Field("_config");

    internal ModuleRegistry Registry => (ModuleRegistry)Field("_registry");

    internal T Module<T>() where T : IOvertimeModule => Registry.Modules.OfType<T>().Single();

    /// <summary>Sets a setting through the plugin's own config, for a test that needs it another way.</summary>
    internal void Set(string section, string key, string value) =>
        Assert.True(Config.TrySet(section, key, value, out _), section + " / " + key + " = " + value);

    /// <summary>
    /// Keeps how far this player has played the story, in the prefs and as the plugin holds it, and
    /// forgets it when asked; the action returned puts it back.
    /// </summary>
    internal Action KeepPlayedTo(bool forget = false)
    {
        const string key = "OvertimeStory.PlayedTo";
        const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        object mark = typeof(StoryVarietyModule).GetField("_playedToMark", hidden)!.GetValue(Module<StoryVarietyModule>())!;
        FieldInfo held = mark.GetType().GetField("_mark", hidden)!;
        object was = held.GetValue(mark)!;
        int? stored = PlayerPrefs.HasKey(key) ? PlayerPrefs.GetInt(key) : null;
        if (forget)
        {
            held.SetValue(mark, -1);
            PlayerPrefs.DeleteKey(key);
        }
        return () =>
        {
            held.SetValue(mark, was);
            if (stored == null) PlayerPrefs.DeleteKey(key);
            else PlayerPrefs.SetInt(key, stored.Value);
        };
    }

    private object Field(string name) =>
        typeof(Overtime.Plugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Plugin)!;

    public void Dispose()
    {
        Plugin.Unload();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Game objects made for one test, the way the game's scenes hold them.</summary>
internal static class Stage
{
    /// <summary>A component on a new object, networked under the given player when one is named.</summary>
    public static T Make<T>(Fusion.PlayerRef? authority = null, Vector3 at = default) where T : Component
    {
        var thing = new GameObject(typeof(T).Name);
        thing.transform.position = at;
        if (authority != null) thing.AddComponent<Fusion.NetworkObject>().InputAuthority = authority.Value;
        return thing.AddComponent<T>();
    }

    public static Fusion.PlayerRef Guest => Fusion.PlayerRef.FromEncoded(2);

    public static void Frames(int count, Action? each = null)
    {
        for (int i = 0; i < count; i++)
        {
            each?.Invoke();
            EngineLoop.Tick();
        }
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}
