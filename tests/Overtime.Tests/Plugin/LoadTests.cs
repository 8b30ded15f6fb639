/*
 * Checks the plugin's module registry and its Harmony patches. The tests confirm that every module
 * loads and that every patch target exists in the game. A module whose load throws must be
 * reported while the others still load, and an unloaded module's patches must stop running. Two
 * small modules are built here: Failing, whose Load can throw, and CowWatch, which counts
 * Cow.Start calls through a postfix.
 */
using System.Reflection;
using HarmonyLib;
using Overtime.Core;
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class LoadTests(PluginFixture plugin)
{
    [Fact]
    public void Every_registered_module_loads_and_the_loader_folder_gets_the_diagnostics_and_crash_archive()
    {
        // The count is the number of modules the plugin registers, so adding or removing a module
        // means changing it here.
        Assert.Equal(52, plugin.Registry.Modules.Count);
        Assert.All(plugin.Registry.Modules, m => Assert.Equal("loaded", plugin.Registry.Describe(m.Name)));
        Assert.True(File.Exists(Path.Combine(plugin.Root, "Overtime-diagnostics.log")));
        Assert.True(Directory.Exists(Path.Combine(plugin.Root, "Overtime-logs", "current")));
    }

    [Fact]
    public void Every_patch_target_of_every_module_is_in_the_game()
    {
        var missing = new List<string>();
        foreach (IOvertimeModule module in plugin.Registry.Modules)
        {
            // PatchTypes is a non-public instance property and is read by reflection; if it is
            // missing, the null-forgiving access throws and fails the test.
            var types = (IEnumerable<Type>)module.GetType()
                .GetProperty("PatchTypes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(module)!;
            // Every target of every patch class is resolved, and each one with a null Method is
            // collected so the assert lists all the gaps at once.
            foreach (Type patch in types)
            foreach (PatchTarget target in PatchTargets.Of(patch))
                if (target.Method == null) missing.Add(module.Name + ": " + target.Owner + "." + target.Name);
        }
        Assert.Empty(missing);
    }

    /// <summary>
    /// Load throws a MissingMethodException when throws is true and otherwise marks the module
    /// loaded; Unload clears the mark.
    /// </summary>
    private sealed class Failing(string name, bool throws) : IOvertimeModule
    {
        public string Name => name;
        public bool Enabled => true;
        public bool Loaded { get; private set; }
        public void Load() { if (throws) throw new MissingMethodException("Store.Gone is not in this build of the game"); Loaded = true; }
        public void Unload() => Loaded = false;
    }

    [Fact]
    public void A_module_whose_load_throws_stands_down_and_the_rest_go_on()
    {
        // A fresh registry, kept apart from the plugin's, so the broken module cannot disturb the
        // real ones.
        var registry = new ModuleRegistry(Log.For);
        var broken = new Failing("Broken", true);
        var after = new Failing("After", false);
        registry.Register(broken);
        registry.Register(after);

        registry.LoadAll();

        // Describe reports a failed module as a fixed prefix followed by the exception's message.
        Assert.Equal("failed and stood down: Store.Gone is not in this build of the game", registry.Describe("Broken"));
        Assert.Equal("loaded", registry.Describe("After"));
        Assert.True(after.Loaded);
        // UnloadAll must unload the module that did load and report it as off.
        registry.UnloadAll();
        Assert.False(after.Loaded);
        Assert.Equal("off", registry.Describe("After"));
    }

    private sealed class CowWatch() : ModuleBase("Cow watch")
    {
        /// <summary>
        /// Seen is static because the Harmony postfix that counts calls is static.
        /// </summary>
        public static int Seen;
        protected override IEnumerable<Type> PatchTypes => [typeof(StartPatch)];

        [HarmonyPatch(typeof(Cow), nameof(Cow.Start))]
        private static class StartPatch
        {
            private static void Postfix() => Seen++;
        }
    }

    [Fact]
    public void An_unloaded_module_no_longer_changes_the_game()
    {
        var module = new CowWatch();
        var cow = Stage.Make<Cow>();
        // Start runs once while the module is loaded and once after it is unloaded, so a Seen of 1
        // shows the postfix was removed.
        module.Load();
        cow.Start();

        module.Unload();
        cow.Start();

        UnityEngine.Object.Destroy(cow.gameObject);
        Assert.Equal(1, CowWatch.Seen);
    }
}
