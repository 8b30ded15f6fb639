// Stand-in for the BepInEx (BepInEx 6) plugin attributes and loader folders; a host sets the folders before it creates a plugin.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

/// <summary>A loaded plugin as the loader lists it.</summary>
public class PluginInfo { }

/// <summary>
/// The loader's folders. Each folder under the root follows it unless set on its own; a host points
/// <see cref="BepInExRootPath"/> (or <see cref="SetRoot"/>) at a folder of its own.
/// </summary>
public static class Paths
{
    static string _root, _config;

    public static Version BepInExVersion { get; set; } = new(6, 0, 0);

    public static string BepInExRootPath
    {
        get => _root ?? Path.Combine(AppContext.BaseDirectory, "BepInEx");
        set => _root = value;
    }

    public static string ConfigPath
    {
        get => _config ?? Path.Combine(BepInExRootPath, "config");
        set => _config = value;
    }

    /// <summary>Puts the loader's root at a folder and lets config follow it.</summary>
    public static void SetRoot(string bepInExRootPath)
    {
        _root = bepInExRootPath;
        _config = null;
    }
}
