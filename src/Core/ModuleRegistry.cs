/*
 * Keeps the registered modules in a list alongside a state per module name, and drives their
 * loading, unloading and reporting. Register must come before LoadAll, since LoadAll walks only
 * the list as it stands. LoadAll records each outcome, UnloadAll reads those states to choose what
 * to unload, and Describe turns them into text. Each log comes from the supplied factory, asked
 * again by name at every use.
 */
using System;
using System.Collections.Generic;
using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// The modules in registration order, which is load order. A module whose Load throws stands down
/// and the rest go on; unloading runs the other way round and only for modules that loaded.
/// </summary>
internal sealed class ModuleRegistry
{
    private readonly Func<string, ModuleLog> _logFor;
    private readonly List<IOvertimeModule> _modules = new();
    /// <summary>
    /// Keyed by Name, so two modules with the same name share one entry and read the later outcome.
    /// </summary>
    private readonly Dictionary<string, (ModuleState State, string? Why)> _states = new(StringComparer.Ordinal);

    public ModuleRegistry(Func<string, ModuleLog> logFor)
    {
        _logFor = logFor;
    }

    public IReadOnlyList<IOvertimeModule> Modules => _modules;

    public void Register(IOvertimeModule module)
    {
        _modules.Add(module);
        // Starting as Disabled makes Describe answer "off" before LoadAll, not "not registered".
        _states[module.Name] = (ModuleState.Disabled, null);
    }

    public void LoadAll()
    {
        foreach (IOvertimeModule module in _modules)
        {
            ModuleLog log = _logFor(module.Name);
            if (!module.Enabled)
            {
                _states[module.Name] = (ModuleState.Disabled, null);
                log.Verbose("switched off in the settings, not loaded");
                continue;
            }

            try
            {
                module.Load();
                _states[module.Name] = (ModuleState.Loaded, null);
                log.Verbose("loaded");
            }
            catch (Exception ex)
            {
                // Only the message is kept for Describe; the full exception goes to the log.
                _states[module.Name] = (ModuleState.FailedAndStoodDown, ex.Message);
                log.Error("failed to load and stands down, the game keeps its own behaviour here: " + ex);
            }
        }
    }

    public void UnloadAll()
    {
        for (int i = _modules.Count - 1; i >= 0; i--)
        {
            IOvertimeModule module = _modules[i];
            if (_states[module.Name].State != ModuleState.Loaded)
            {
                continue;
            }

            try
            {
                module.Unload();
            }
            catch (Exception ex)
            {
                _logFor(module.Name).Error("failed to unload: " + ex.Message);
            }
            // Reset even when Unload throws, so a second UnloadAll skips this module.
            _states[module.Name] = (ModuleState.Disabled, null);
        }
    }

    /// <summary>One line on a module's state, for the diagnostics file.</summary>
    public string Describe(string name)
    {
        if (!_states.TryGetValue(name, out var state))
        {
            return "not registered";
        }
        return state.State switch
        {
            ModuleState.Loaded => "loaded",
            ModuleState.FailedAndStoodDown => "failed and stood down: " + state.Why,
            _ => "off",
        };
    }
}
