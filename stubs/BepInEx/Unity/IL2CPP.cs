// Stand-in for BepInEx.Unity.IL2CPP (BepInEx 6): the plugin base class and the loader's list of loaded plugins.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

/// <summary>
/// A plugin: the loader creates it, then calls Load. The parameterless constructor gives it the loader's
/// Config (config folder/GUID.cfg) and Log (named after the plugin); a host may set either afterwards.
/// </summary>
public abstract class BasePlugin
{
    protected BasePlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Log = Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().FullName) + ".cfg"), false, metadata);
    }

    public ManualLogSource Log { get; set; }
    public ConfigFile Config { get; set; }

    public abstract void Load();

    public virtual bool Unload() => false;
}

public class IL2CPPChainloader : BepInEx.Bootstrap.BaseChainloader<BasePlugin>
{
    public static IL2CPPChainloader Instance { get; set; } = new();
}
