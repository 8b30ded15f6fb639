// Stand-in for BepInEx.Bootstrap (BepInEx 6): the loader's record of loaded plugins.
namespace BepInEx.Bootstrap;

public abstract class BaseChainloader<TPlugin>
{
    /// <summary>Loaded plugins by GUID; a host lists the ones it loads.</summary>
    public Dictionary<string, PluginInfo> Plugins { get; } = new();
}
