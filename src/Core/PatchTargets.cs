using System.Reflection;
using HarmonyLib;

namespace Overtime.Core;

/// <summary>One method a patch class patches, which is all a start-up report needs.</summary>
internal readonly struct PatchTarget
{
    public PatchTarget(string owner, string name, MethodBase? method)
    {
        Owner = owner;
        Name = name;
        Method = method;
    }

    /// <summary>What the method belongs to, named for the log rather than for Harmony.</summary>
    public string Owner { get; }

    public string Name { get; }

    /// <summary>Null when the build does not contain the method, which is what is being checked for.</summary>
    public MethodBase? Method { get; }
}

/// <summary>
/// Which methods a patch class lands on, taken from Harmony's own attributes so the list cannot drift from what is patched.
/// </summary>
internal static class PatchTargets
{
    /// <summary>
    /// The methods a class patches, whichever way it says so. A `TargetMethods` method is asked rather than the attributes.
    /// </summary>
    public static IEnumerable<PatchTarget> Of(Type patchClass)
    {
        MethodInfo? method = patchClass.GetMethod("TargetMethods",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (method != null)
        {
            // TargetMethods is trusted over the attributes, and each method it returns is its own
            // target.
            foreach (MethodBase each in (IEnumerable<MethodBase>)method.Invoke(null, null)!)
                yield return new PatchTarget(each.DeclaringType?.Name!, each.Name, each);
            yield break;
        }

        HarmonyMethod merged = HarmonyMethod.Merge(patchClass.GetFromType());
        // A class without a type and method name in its attributes yields nothing, so Load has
        // nothing of it to check.
        if (merged.declaringType == null) yield break;
        if (merged.methodName == null) yield break;

        Type[]? argumentTypes = merged.argumentTypes;
        // Without argument types the lookup is by name only, which for an overloaded method can
        // find the wrong one or none.
        MethodInfo? target = argumentTypes == null
            ? AccessTools.Method(merged.declaringType, merged.methodName)
            : AccessTools.Method(merged.declaringType, merged.methodName, argumentTypes);
        // The target may be null; Load checks for that before patching.
        yield return new PatchTarget(merged.declaringType.Name, merged.methodName, target);
    }
}
