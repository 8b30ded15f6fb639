/*
 * Applies the configured LOD bias and shadow distance, and switches Obi rope solvers off when they
 * are far from the player's camera holder. Solvers are collected by Rescan when a CameraManager
 * awakes, and also when a rope net is created. The slow tick sweeps that list, turning each solver
 * on or off by distance. Turning culling off in the settings, or unloading the module, turns every
 * solver in the list back on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Obi;
using Overtime.Config;
using Overtime.Core;
using UnityEngine;

namespace Overtime.Features.Polish;

internal sealed class PerformanceModule : ModuleBase
{
    /// <summary>
    /// A running solver is switched off only past the cull distance plus this margin; with a cull
    /// distance of 20, it stays on up to 25, and a stopped one restarts only at 20 or closer.
    /// </summary>
    private const float CullHysteresis = 5f;
    /// <summary>
    /// The sweep has its own timer in scaled time, on top of the driver's slow cadence.
    /// </summary>
    private const float SecondsBetweenSweeps = 0.5f;
    private static PerformanceModule _live;
    private readonly OvertimeConfig _config;
    private readonly Action _tick;
    /// <summary>
    /// Holds solvers that may already be destroyed; Tick drops those entries.
    /// </summary>
    private readonly List<ObiSolver> _solvers = new();
    private float _nextSweep;

    public PerformanceModule(OvertimeConfig config) : base("Performance")
    {
        _config = config;
        _tick = Tick;
    }

    public override bool Enabled => _config.GetBool("00 Overtime", "Performance Fixes");

    private bool RopeCullingOn => _config.GetBool("30 Performance", "Obi Rope Culling");

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(QualityPatch),
        typeof(RopePatch)
    };

    protected override void Apply()
    {
        _live = this;
        ApplyQuality();
        _config.Watch("30 Performance", "LOD Bias", ApplyQuality);
        _config.Watch("30 Performance", "Shadow Distance", ApplyQuality);
        _config.Watch("30 Performance", "Obi Rope Culling", CullingChanged);
        OvertimeDriver.AddSlow(_tick);
    }

    protected override void Revert()
    {
        OvertimeDriver.RemoveSlow(_tick);
        _config.Unwatch("30 Performance", "LOD Bias", ApplyQuality);
        _config.Unwatch("30 Performance", "Shadow Distance", ApplyQuality);
        _config.Unwatch("30 Performance", "Obi Rope Culling", CullingChanged);
        // Solvers are turned back on before the list is cleared, so none stays off once the module
        // stops tracking it.
        StartSolvers();
        _solvers.Clear();
        _live = null;
    }

    private void ApplyQuality()
    {
        QualitySettings.lodBias =
            _config.GetFloat("30 Performance", "LOD Bias");
        QualitySettings.shadowDistance =
            _config.GetFloat("30 Performance", "Shadow Distance");
        Log.Info($"lod bias {QualitySettings.lodBias}, shadow distance {QualitySettings.shadowDistance}");
    }

    /// <summary>Culling switched off starts every solver it stopped.</summary>
    private void CullingChanged()
    {
        // Turning culling on does nothing here; the next sweep applies it.
        if (!RopeCullingOn) StartSolvers();
    }

    private void StartSolvers()
    {
        foreach (ObiSolver solver in _solvers)
            if (solver != null)
                solver.enabled = true;
    }

    private void Rescan()
    {
        // Starts from an empty list, so solvers from the previous scene are not kept.
        _solvers.Clear();
        Il2CppArrayBase<ObiSolver> found = UnityEngine.Object.FindObjectsOfType<ObiSolver>();
        if (found is null) return;
        foreach (ObiSolver solver in found)
            _solvers.Add(solver);
        Log.Verbose($"{_solvers.Count} rope solvers in this scene");
    }

    /// <summary>
    ///     Measured from the player's camera holder, and a solver that is already running is
    ///     given a little extra distance before it is switched off.
    /// </summary>
    private void Tick()
    {
        // _nextSweep starts at zero, so the first tick with culling on sweeps at once.
        if (!RopeCullingOn || Time.time < _nextSweep) return;
        _nextSweep = Time.time + SecondsBetweenSweeps;

        ClientPlayer player = ClientPlayer.Instance;
        GameObject holder = player == null ? null : player.camHolder;
        if (holder == null) return;
        Vector3 eye = holder.transform.position;
        float cull = _config.GetFloat("30 Performance", "Obi Rope Cull Distance");

        // The loop runs backwards so that RemoveAt does not skip the entry after a removed one.
        for (int i = _solvers.Count - 1; i >= 0; i--)
        {
            ObiSolver solver = _solvers[i];
            // Unity's equality reports a destroyed solver as null, so such an entry is dropped
            // from the list.
            if (solver == null)
            {
                _solvers.RemoveAt(i);
                continue;
            }

            float distance = Vector3.Distance(eye, solver.transform.position);
            // For example, with a cull distance of 20, an enabled solver at 23 stays on, but a
            // disabled one at 23 stays off.
            float threshold = solver.enabled ? cull + CullHysteresis : cull;
            solver.enabled = distance <= threshold;
        }
    }

    [HarmonyPatch(typeof(CameraManager), nameof(CameraManager.Awake))]
    internal static class QualityPatch
    {
        private static void Postfix()
        {
            // Quality is applied again here, and the solver list is rebuilt from the objects found
            // in the scene.
            _live?.ApplyQuality();
            _live?.Rescan();
        }
    }

    [HarmonyPatch(typeof(RopeNet), nameof(RopeNet.CreateNet))]
    internal static class RopePatch
    {
        private static void Postfix(ObiSolver solver)
        {
            // The solver may already be in the list from Rescan, so this check keeps it from being
            // added twice.
            if (_live is null || solver == null || _live._solvers.Contains(solver))
                return;
            _live._solvers.Add(solver);
        }
    }
}
