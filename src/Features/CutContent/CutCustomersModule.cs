using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Logic;
using UnityEngine;
using Il2CppObject = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;

namespace Overtime.Features.CutContent;

/// <summary>
/// On the host, the pack's people join the endless night's random spawn pool just before the
/// night is generated. The draw itself stays the stock one. The module also points the list's
/// duplicate Doug Kramer entry back at Doug Kramer and lets the fire at the plaza bring the
/// firefighter in.
/// </summary>
internal sealed class CutCustomersModule : ModuleBase
{
    private static CutCustomersModule? _live;

    private readonly OvertimeConfig _config;
    private readonly HashSet<string> _loggedProblems = new(StringComparer.Ordinal);
    private readonly List<global::Npc> _made = new();

    private CutBodyLookup<GameObject>? _prefabs;
    private bool _plazaWired;
    /// <summary>
    /// The array this module last extended (or found complete), by address, so the same array
    /// coming back is not extended twice.
    /// </summary>
    private nint _extendedPool = IntPtr.Zero;

    public CutCustomersModule(OvertimeConfig config) : base("CutCustomers")
    {
        _config = config;
    }

    public override bool Enabled =>
        _config.GetBool("00 Overtime", "New Content")
        && _config.GetBool("65 Cut Content", "Cut Customers");

    protected override IEnumerable<Type> PatchTypes { get; } = new[]
    {
        typeof(NightGeneratedPatch),
        typeof(SceneReadyPatch),
    };

    protected override void Apply() => _live = this;

    protected override void Revert()
    {
        _live = null;
        _prefabs = null;
        _made.Clear();
        _extendedPool = IntPtr.Zero;
        _plazaWired = false;
    }

    // ----------------------------------------------------------------- the pool

    /// <summary>
    /// The last point before the draw: the scene's pool, and whatever the scene does not carry.
    /// </summary>
    private void BeforeGenerate(EndlessGenerationManager? generation)
    {
        if (generation is null || !GameRefs.IsHost)
        {
            return;
        }
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Npc>? pool = generation.allRandomSpawningNpcs;
        // The array is compared by its native pointer, not by wrapper identity; a new Il2Cpp
        // wrapper for the same array would not match by reference.
        if (pool is null || ((Il2CppObject)pool).Pointer == _extendedPool)
        {
            return;
        }
        WirePlazaNewspaper();
        IReadOnlyDictionary<string, GameObject> prefabs = Prefabs();
        List<global::Npc> toAdd = new();
        // The pool is only remembered as done when every pack body resolved; if any prefab is
        // missing, the next draw tries again.
        bool totalCost = true;
        foreach (CutBody body in CutBodies.All)
        {
            totalCost &= prefabs.ContainsKey(body.Name);
        }
        foreach (CutCustomerSpec spec in CutCustomers.Available(name => prefabs.ContainsKey(name)))
        {
            // An entry that is already in the pool by asset id is skipped, so running again never
            // adds a duplicate.
            if (Has(pool, spec.AssetId))
            {
                continue;
            }
            // The lookup by PrefabName cannot fail because Available was filtered on prefabs that
            // exist.
            global::Npc? built = Build(spec, prefabs[spec.PrefabName]);
            if (built is not null)
            {
                toAdd.Add(built);
            }
        }
        // The duplicate is fixed before the early return, so it is corrected even when nothing new
        // is added.
        FixTheDuplicate(pool, prefabs);
        if (toAdd.Count == 0)
        {
            _extendedPool = totalCost ? ((Il2CppObject)pool).Pointer : IntPtr.Zero;
            return;
        }
        // Il2Cpp arrays cannot grow, so a copy one entry longer for each addition is built and
        // swapped in.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Npc> extended = new(pool.Length + toAdd.Count);
        for (int i = 0; i < pool.Length; i++)
        {
            extended[i] = pool[i];
        }
        for (int i = 0; i < toAdd.Count; i++)
        {
            extended[pool.Length + i] = toAdd[i];
        }
        generation.allRandomSpawningNpcs = extended;
        // The new array is remembered, not the old one, because from now on the generator gives
        // back the new array.
        _extendedPool = totalCost ? ((Il2CppObject)extended).Pointer : IntPtr.Zero;
        _made.AddRange(toAdd);
        Log.Info("the customer pool now holds " + Names(toAdd));
    }

    /// <summary>
    /// The first list entry that is the known Doug Kramer duplicate is given Doug Kramer's id,
    /// prefab and alive requirement.
    /// </summary>
    private void FixTheDuplicate(
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Npc> pool,
        IReadOnlyDictionary<string, GameObject> prefabs)
    {
        if (!prefabs.TryGetValue("Doug Kramer", out GameObject body))
        {
            return;
        }
        for (int i = 0; i < pool.Length; i++)
        {
            global::Npc? member = pool[i];
            // Only the first entry that matches is rewritten; the loop returns right after it.
            if (member == null || !CutCustomers.IsDougDuplicate(((UnityEngine.Object)member).name, member.id))
            {
                continue;
            }
            member.id = "Doug Kramer 1";
            member.prefab = body;
            // The firefighter's Doug Kramer must still be alive for this entry to spawn.
            member.mustBeAliveToSpawn = new(new[] { "Doug Kramer" });
            Log.Info("the customer list's Doug Kramer entry now points at Doug Kramer");
            return;
        }
    }

    // ------------------------------------------------------ the plaza's newspaper

    /// <summary>
    /// The plaza occurrence gets the firefighter as the NPC it spawns, unless it already spawns
    /// one. Done once per scene.
    /// </summary>
    private void WirePlazaNewspaper()
    {
        if (_plazaWired)
        {
            return;
        }
        CurrentDayManager? day = CurrentDayManager.Instance;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject>? occurrences = day == null ? null : day.randomOccurringDayObjs;
        if (occurrences == null)
        {
            // This runs per draw, so a later draw retries.
            return;
        }
        if (!Prefabs().TryGetValue("Aaliyah Johnson 1", out GameObject body))
        {
            LogOnce("Aaliyah Johnson 1 is not in this build's prefab table, so the fire brings nobody in");
            return;
        }
        // The flag is set before the search, so a plaza that is missing or already set up is not
        // searched again this scene.
        _plazaWired = true;
        for (int i = 0; i < occurrences.Length; i++)
        {
            GameObject? occurrence = occurrences[i];
            if (occurrence == null || !string.Equals(((UnityEngine.Object)occurrence).name, "PARKSIDE PLAZA", StringComparison.Ordinal))
            {
                continue;
            }
            DayObjectManager manager = occurrence.GetComponent<DayObjectManager>();
            // An occurrence that already spawns an NPC keeps its own.
            if (manager == null || manager.spawnsNpc)
            {
                return;
            }
            manager.npcToSpawn = body;
            manager.spawnsNpc = true;
            Log.Info("the fire at the plaza now brings the firefighter in");
            return;
        }
    }

    // ----------------------------------------------------------------- helpers

    private global::Npc? Build(CutCustomerSpec spec, GameObject body)
    {
        // The asset is created through Il2Cpp so the game sees a real Npc; if the cast fails, null
        // is returned and the spec is skipped.
        global::Npc? npc = ((Il2CppObject)ScriptableObject.CreateInstance(Il2CppInterop.Runtime.Il2CppType.Of<global::Npc>()))?.TryCast<global::Npc>();
        if (npc == null)
        {
            LogOnce("this build will not make a customer asset, so nobody new is in the queue");
            return null;
        }
        ((UnityEngine.Object)npc).name = spec.AssetId;
        npc.id = spec.AssetId;
        npc.prefab = body;
        npc.isDoppelganger = spec.Doppelganger;
        npc.entertainment = spec.Entertainment;
        npc.difficulty = spec.Difficulty;
        npc.mustBeAliveToSpawn = new(spec.MustBeAlive);
        npc.mustHaveSpawnedBefore = new(spec.MustHaveSpawnedBefore);
        npc.onlySpawnAfterThisDay = spec.OnlySpawnAfterThisDay;
        // Very large and -1 values leave the day window and fixed-slot rules open, so only the
        // spec's own rules limit the draw.
        npc.onlySpawnBeforeThisDay = 999999;
        npc.alwaysOnlySpawnOnThisDay = -1;
        npc.alwaysOnlySpawnOnThisIndex = -1;
        npc.extraTimeBeforeSpawn = 0f;
        return npc;
    }

    private static bool Has(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Npc> pool, string assetId)
    {
        for (int i = 0; i < pool.Length; i++)
        {
            global::Npc? member = pool[i];
            if (member != null && string.Equals(member.id, assetId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The pack's bodies, loaded from the network prefab table; the ones not found are logged once.
    /// </summary>
    private IReadOnlyDictionary<string, GameObject> Prefabs()
    {
        // The lookup is built once per Apply; Resolve runs every time so bodies that were missing
        // earlier can still be found.
        _prefabs ??= new CutBodyLookup<GameObject>(
            LoadFromTable,
            body => body != null);
        List<string> unresolved = new();
        IReadOnlyDictionary<string, GameObject> found = _prefabs.Resolve(unresolved);
        foreach (string name in unresolved)
        {
            LogOnce(name + " is not in this build's prefab table, so that person stays out of the queue");
        }
        return found;
    }

    /// <summary>
    /// Looks the body up by its guid in the project's prefab table and loads it; a prefab under
    /// another name does not count.
    /// </summary>
    private static GameObject? LoadFromTable(CutBody body)
    {
        Fusion.NetworkPrefabTable? table = Fusion.NetworkProjectConfig.Global == null
            ? null
            : Fusion.NetworkProjectConfig.Global.PrefabTable;
        if (table == null)
        {
            return null;
        }
        Fusion.NetworkPrefabId id = table.GetId(new Fusion.NetworkObjectGuid(body.Guid0, body.Guid1));
        if (!id.IsValid)
        {
            return null;
        }
        Fusion.NetworkObject? loaded = table.Load(id, true);
        GameObject? prefab = loaded == null ? null : loaded.gameObject;
        // A guid that resolves to a prefab with a different name counts as not found, so a prefab
        // table that does not match cannot bring in the wrong body.
        if (prefab == null || !string.Equals(prefab.name, body.Name, StringComparison.Ordinal))
        {
            return null;
        }
        return prefab;
    }

    private static string Names(IReadOnlyList<global::Npc> added)
    {
        List<string> names = new();
        for (int i = 0; i < added.Count; i++)
        {
            names.Add(added[i].id);
        }
        names.Sort(StringComparer.Ordinal);
        return string.Join(", ", names);
    }

    private void LogOnce(string message)
    {
        if (_loggedProblems.Add(message))
        {
            Log.Warning(message);
        }
    }

    // ----------------------------------------------------------------- patches

    [HarmonyPatch(typeof(EndlessGenerationManager), nameof(EndlessGenerationManager.GenerateNight))]
    internal static class NightGeneratedPatch
    {
        private static void Prefix(global::EndlessGenerationManager __instance) => _live?.BeforeGenerate(__instance);
    }

    /// <summary>Re-arm the newspaper wiring for the new night's manager.</summary>
    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        private static void Postfix()
        {
            if (_live != null)
            {
                _live._plazaWired = false;
            }
        }
    }
}
