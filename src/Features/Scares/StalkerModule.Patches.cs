using HarmonyLib;
using Overtime.Core;

namespace Overtime.Features.Scares
{
    internal sealed partial class StalkerModule
    {
        /// <summary>
        /// On the host, the chaser this module sent out is driven by <see cref="Think"/> in place of
        /// the game's own brain; every other chaser keeps the game's.
        /// </summary>
        [HarmonyPatch(typeof(ChaseNearestPlayer), "Update")]
        internal static class BrainPatch
        {
            private static bool Prefix(ChaseNearestPlayer __instance)
            {
                if (_live == null || __instance == null || !GameRefs.IsHost || _ours == System.IntPtr.Zero
                    || __instance.Pointer != _ours)
                {
                    return true;
                }

                _live.Think(__instance);
                return false;
            }
        }

        /// <summary>What a hit took off our chaser's health counts toward driving it off.</summary>
        [HarmonyPatch(typeof(Hittable), nameof(Hittable.Rpc_CMD_Hit))]
        internal static class ShotPatch
        {
            private static void Prefix(Hittable __instance, out float __state)
            {
                __state = __instance == null ? 0f : __instance.health;
            }

            private static void Postfix(Hittable __instance, float __state)
            {
                if (_live != null && __instance != null && GameRefs.IsHost && _oursHit != System.IntPtr.Zero
                    && __instance.Pointer == _oursHit)
                {
                    _live.Shot(__state - __instance.health);
                }
            }
        }
    }
}
