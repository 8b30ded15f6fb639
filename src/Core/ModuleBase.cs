using HarmonyLib;
using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// Base class for everything Overtime does.
///
/// A module names its own Harmony id and patches exactly the classes it says it patches.
///
/// Load throws instead of catching: every target is checked before anything is patched, so a missing method leaves nothing
/// applied and says why.
/// </summary>
internal abstract class ModuleBase : IOvertimeModule
{
    private Harmony? _harmony;

    protected ModuleBase(string name)
    {
        Name = name;
        Log = Core.Log.For(name);
    }

    public string Name { get; }

    /// <summary>This module's channel.</summary>
    protected ModuleLog Log { get; }

    /// <summary>What this module patches, which is the whole of its contribution to the game.</summary>
    protected abstract IEnumerable<Type> PatchTypes { get; }

    /// <summary>False when the toggle this module stands for is off, so Overtime leaves exactly what it was plugged into.</summary>
    public virtual bool Enabled => true;

    public void Load()
    {
        // Listed once, so both loops see the same types even if PatchTypes makes a new sequence
        // each time.
        List<Type> patches = PatchTypes.ToList();

        // Checking every target first keeps a partial Load from leaving patches behind.
        foreach (Type patch in patches)
        {
            foreach (PatchTarget target in PatchTargets.Of(patch))
            {
                // Throwing here, before the Harmony instance exists, means a missing target leaves
                // nothing patched.
                if (target.Method == null)
                {
                    throw new MissingMethodException(
                        $"{target.Owner}.{target.Name} is not in this build of the game");
                }
            }
        }

        // The id includes the module name, so each module's patches can be told apart from the
        // others'.
        _harmony = new Harmony($"Calsatro.Overtime.{Name}");
        foreach (Type patch in patches)
        {
            // Each class is wrapped before PatchAll, so the wrapping is in place when Harmony
            // applies it.
            Inside.WrapPatches(patch, Name);
            _harmony.PatchAll(patch);
        }
        // Apply runs only after every patch is in, so it can rely on them.
        Apply();
    }

    public void Unload()
    {
        // Revert runs first, then this module's Harmony patches are removed.
        Revert();
        _harmony?.UnpatchAll(_harmony.Id);
        _harmony = null;
    }

    /// <summary>Hook for anything beyond the Harmony patches, such as an event subscription.</summary>
    protected virtual void Apply()
    {
    }

    /// <summary>Undoes what Apply did.</summary>
    protected virtual void Revert()
    {
    }
}
