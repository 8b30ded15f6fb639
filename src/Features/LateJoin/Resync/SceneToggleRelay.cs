/*
 * Records the scene-changing game calls the host makes during a night and can replay them on
 * another machine. A Harmony patch resolves each replayable catalog entry to a method on its owner
 * type and wraps the ones it finds; its postfix forwards every call to the relay held in _live. On
 * the host, OnFired stores the call as a SceneToggleEntry in the ledger unless the unpredict
 * module holds that method. Replay later invokes the resolved method on the owner's current
 * instance with the RPC path on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Overtime.Logic;

namespace Overtime.Features.LateJoin.Resync;

internal sealed class SceneToggleRelay
{
    /// <summary>
    /// Static because the Harmony postfix is static: only the relay that last called Attach
    /// receives fired calls, and none does once Detach sets it to null.
    /// </summary>
    private static SceneToggleRelay _live;

    private readonly SceneToggleLedger _ledger = new SceneToggleLedger();
    /// <summary>
    /// Maps catalog id to method. It is copied from the patch on Attach, and ReplayOne skips
    /// entries whose id has no method here.
    /// </summary>
    private readonly Dictionary<byte, MethodInfo> _methods = new Dictionary<byte, MethodInfo>();
    private readonly ModuleLog _log;
    private bool _warnedAboutCapacity;

    public SceneToggleRelay(ModuleLog log) => _log = log;

    public SceneToggleLedger Ledger => _ledger;

    // Returns what could not be resolved against this game; the patch does not wrap a method that
    // is missing.
    public IReadOnlyList<string> Attach()
    {
        _live = this;
        foreach (KeyValuePair<byte, MethodInfo> resolved in SceneTogglePatch.Resolved)
        {
            _methods[resolved.Key] = resolved.Value;
        }

        // Missing is the patch's own list, filled while Harmony enumerated TargetMethods, so
        // Attach has nothing to report if it runs before patching.
        return SceneTogglePatch.Missing;
    }

    public void Detach()
    {
        _methods.Clear();
        _ledger.Clear();
        _live = null;
    }

    public void NewNight()
    {
        _ledger.Clear();
        // Lets the capacity warning appear once more in the new night.
        _warnedAboutCapacity = false;
    }

    // Each entry is invoked with the target's remote-procedure path switched on, using the
    // arguments exactly as they were recorded.
    public int Replay(IReadOnlyList<SceneToggleEntry> entries)
    {
        int made = 0;
        foreach (SceneToggleEntry entry in entries)
        {
            if (ReplayOne(entry))
            {
                made++;
            }
        }

        return made;
    }

    private bool ReplayOne(SceneToggleEntry entry)
    {
        SceneToggle toggle = SceneToggleCatalog.Find(entry.Id);
        // Unknown ids and methods not resolved against this game return false, so they are left
        // out of Replay's count.
        if (toggle == null || !_methods.TryGetValue(entry.Id, out MethodInfo method))
        {
            return false;
        }

        Fusion.NetworkBehaviour target = Target(toggle.Owner);
        if (target == null)
        {
            return false;
        }

        target.InvokeRpc = true;
        try
        {
            // The finally resets the flag even when the call throws; the exception still leaves
            // Replay, and the remaining entries are not played.
            method.Invoke(target, Arguments(toggle, entry));
        }
        finally
        {
            target.InvokeRpc = false;
        }

        _log.Verbose("replayed " + entry);
        return true;
    }

    private static object[] Arguments(SceneToggle toggle, SceneToggleEntry entry)
    {
        switch (toggle.Args)
        {
            case SceneToggleArgs.Index: return new object[] { entry.Index };
            case SceneToggleArgs.Flag: return new object[] { entry.Flag };
            // The argument order matches Entry below: the index first, then the speed.
            case SceneToggleArgs.IndexAndSpeed: return new object[] { entry.Index, entry.Speed };
            default: return Array.Empty<object>();
        }
    }

    private static MethodInfo Resolve(SceneToggle toggle) => AccessTools.Method(OwnerType(toggle.Owner), toggle.Method);

    private static Type OwnerType(SceneToggleOwner owner)
    {
        switch (owner)
        {
            case SceneToggleOwner.StoreManager: return typeof(StoreManager);
            case SceneToggleOwner.EventManager: return typeof(EventManager);
            case SceneToggleOwner.Computer: return typeof(Computer);
            case SceneToggleOwner.CarTutorialManager: return typeof(CarTutorialManager);
            case SceneToggleOwner.FlickeringLights: return typeof(FlickeringLightsEvent);
            // Any owner not listed falls to CurrentDayManager, matching Target's default.
            default: return typeof(CurrentDayManager);
        }
    }

    private static Fusion.NetworkBehaviour Target(SceneToggleOwner owner)
    {
        switch (owner)
        {
            case SceneToggleOwner.StoreManager: return StoreManager.Instance;
            case SceneToggleOwner.EventManager: return EventManager.Instance;
            case SceneToggleOwner.Computer: return Computer.Instance;
            case SceneToggleOwner.CarTutorialManager: return CarTutorialManager.Instance;
            case SceneToggleOwner.FlickeringLights:
                UnityEngine.GameObject lights = EventManager.Instance == null ? null : EventManager.Instance.flickeringLightsEvent;
                return lights == null ? null : lights.GetComponent<FlickeringLightsEvent>();
            default: return CurrentDayManager.Instance;
        }
    }

    private void OnFired(MethodBase method, object[] args)
    {
        // Only the host records, so calls made on any other machine, including those Replay makes
        // there, never reach the ledger.
        if (!Core.GameRefs.IsHost)
        {
            return;
        }

        SceneToggle toggle = SceneToggleCatalog.Find(method.Name);
        if (toggle == null)
        {
            return;
        }

        if (Unpredict.UnpredictNightModule.Holds(method.Name))
        {
            return;
        }

        // The warning fires only when Record refuses while the ledger is at capacity, and only
        // once per night; refusals for any other reason are silent.
        if (!_ledger.Record(Entry(toggle, args)) && _ledger.AtCapacity && !_warnedAboutCapacity)
        {
            _warnedAboutCapacity = true;
            _log.Warning("the scene toggle ledger is full at " + SceneToggleLedger.MaxEntries + ", so anything else tonight will be missing for a late joiner");
        }
    }

    private static SceneToggleEntry Entry(SceneToggle toggle, object[] args)
    {
        switch (toggle.Args)
        {
            case SceneToggleArgs.Index:
                // Missing arguments become 0, false or 0f, and Convert turns the boxed argument
                // into the recorded type.
                return SceneToggleEntry.WithIndex(toggle.Id, args.Length == 0 ? 0 : Convert.ToInt32(args[0]));
            case SceneToggleArgs.Flag:
                return SceneToggleEntry.WithFlag(toggle.Id, args.Length != 0 && Convert.ToBoolean(args[0]));
            case SceneToggleArgs.IndexAndSpeed:
                return SceneToggleEntry.WithIndexAndSpeed(toggle.Id, args.Length == 0 ? 0 : Convert.ToInt32(args[0]), args.Length < 2 ? 0f : Convert.ToSingle(args[1]));
            default:
                return SceneToggleEntry.WithoutArguments(toggle.Id);
        }
    }

    [HarmonyPatch]
    internal static class SceneTogglePatch
    {
        public static readonly Dictionary<byte, MethodInfo> Resolved = new Dictionary<byte, MethodInfo>();
        public static readonly List<string> Missing = new List<string>();

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Both lists are cleared each time Harmony asks for the targets and are filled lazily
            // as it enumerates, so they reflect only the latest patch run.
            Resolved.Clear();
            Missing.Clear();
            foreach (SceneToggle toggle in SceneToggleCatalog.Replayable)
            {
                MethodInfo method = Resolve(toggle);
                if (method == null)
                {
                    Missing.Add(toggle.ToString());
                    continue;
                }

                Resolved[toggle.Id] = method;
                yield return method;
            }
        }

        /// <summary>
        /// __originalMethod tells the single postfix which wrapped method fired. The call is
        /// dropped when no relay is attached.
        /// </summary>
        private static void Postfix(MethodBase __originalMethod, object[] __args) => _live?.OnFired(__originalMethod, __args);
    }
}
