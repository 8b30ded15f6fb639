// Stand-in for two HarmonyX calls (per-class PatchAll, GetFromType as an extension) that the plugin makes
// and Lib.Harmony 2.4.3 lacks; both hand on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyXCompat
{
    /// <summary>Applies the patches of one patch class (HarmonyX's PatchAll(Type)).</summary>
    public static List<MethodInfo> PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    /// <summary>The [HarmonyPatch] attributes of a patch class, callable as an extension.</summary>
    public static List<HarmonyMethod> GetFromType(this Type type) => HarmonyMethodExtensions.GetFromType(type);
}
