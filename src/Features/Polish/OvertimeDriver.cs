/*
 * Runs registered callbacks on every frame (Update), on every late frame (LateUpdate), or at a
 * slower cadence, from one hidden object that survives scene loads. Add and AddSlow create that
 * object on first use through Ensure, and the Remove methods destroy it once all three lists are
 * empty, so the next Add builds a fresh one. Each callback is wrapped in Inside.Enter and
 * Inside.Exit with a marker id registered when it was added.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Polish;

/// <summary>
///     Runs the work that has no scene of its own to hang off.
///     One holder, one object.
/// </summary>
internal sealed class OvertimeDriver : MonoBehaviour
{
    /// <summary>
    /// Each action list has an id list kept at the same indexes; RemoveFrom removes from both at
    /// one index so they stay aligned.
    /// </summary>
    private static readonly List<Action> Ticks = new();
    private static readonly List<Action> LateTicks = new();
    private static readonly List<Action> SlowTicks = new();
    private static readonly List<int> TickIds = new();
    private static readonly List<int> LateTickIds = new();
    private static readonly List<int> SlowTickIds = new();
    private static readonly SlowTick SlowGate = new();
    private static GameObject _holder;
    /// <summary>
    /// Outlives the holder, so the type is injected into IL2CPP only once even after the holder is
    /// destroyed and rebuilt.
    /// </summary>
    private static bool _registered;

    public OvertimeDriver(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Either argument may be null. Adding the same delegate twice makes it run twice a frame, and
    /// it then takes two removals to stop it.
    /// </summary>
    public static void Add(Action tick, Action lateTick = null)
    {
        Ensure();
        if (tick is not null)
        {
            Ticks.Add(tick);
            TickIds.Add(MarkerId(tick));
        }

        if (lateTick is not null)
        {
            LateTicks.Add(lateTick);
            LateTickIds.Add(MarkerId(lateTick));
        }
    }

    /// <summary>
    ///     For work that recurs and does not need to react within a frame or two.
    /// </summary>
    public static void AddSlow(Action tick)
    {
        Ensure();
        SlowTicks.Add(tick);
        SlowTickIds.Add(MarkerId(tick));
    }

    /// <summary>
    /// Removes only the first entry equal to the delegate, so callers should pass the same instance
    /// they added.
    /// </summary>
    public static void Remove(Action tick, Action lateTick = null)
    {
        if (tick is not null) RemoveFrom(Ticks, TickIds, tick);
        if (lateTick is not null) RemoveFrom(LateTicks, LateTickIds, lateTick);
        ReleaseWhenIdle();
    }

    public static void RemoveSlow(Action tick)
    {
        RemoveFrom(SlowTicks, SlowTickIds, tick);
        ReleaseWhenIdle();
    }

    private static void RemoveFrom(List<Action> ticks, List<int> ids, Action tick)
    {
        int index = ticks.IndexOf(tick);
        if (index >= 0)
        {
            ticks.RemoveAt(index);
            ids.RemoveAt(index);
        }
    }

    private static int MarkerId(Action tick)
    {
        return Inside.Register(
            "Driver: " + MarkerNames.Short(tick.Method.DeclaringType?.FullName, tick.Method.Name));
    }

    /// <summary>
    /// The holder stays alive while any list still has an entry.
    /// </summary>
    private static void ReleaseWhenIdle()
    {
        if (Ticks.Count != 0 || LateTicks.Count != 0 || SlowTicks.Count != 0 || _holder == null)
            return;
        UnityEngine.Object.Destroy(_holder);
        _holder = null;
    }

    private void Update()
    {
        Watchdog.Beat();
        Inside.FrameStart();
        for (int index = 0; index < Ticks.Count; index++)
        {
            Inside.Enter(TickIds[index]);
            Ticks[index]();
            Inside.Exit();
        }

        // Per-frame ticks run on every frame; slow ticks run only on frames the gate reports as
        // due, measured in unscaled time.
        if (!SlowGate.Due(Time.unscaledTime))
            return;
        for (int index = 0; index < SlowTicks.Count; index++)
        {
            Inside.Enter(SlowTickIds[index]);
            SlowTicks[index]();
            Inside.Exit();
        }
    }

    private void LateUpdate()
    {
        for (int index = 0; index < LateTicks.Count; index++)
        {
            Inside.Enter(LateTickIds[index]);
            LateTicks[index]();
            Inside.Exit();
        }
    }

    private static void Ensure()
    {
        if (_holder != null)
            return;
        if (!_registered)
        {
            ClassInjector.RegisterTypeInIl2Cpp<OvertimeDriver>();
            _registered = true;
        }

        // The object is kept across scene loads and hidden from the hierarchy.
        _holder = new GameObject("Overtime");
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.HideAndDontSave;
        _holder.AddComponent<OvertimeDriver>();
    }
}
