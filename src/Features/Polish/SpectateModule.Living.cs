using System.Collections.Generic;
using HarmonyLib;
using Overtime.Core;

namespace Overtime.Features.Polish
{
    internal sealed partial class SpectateModule
    {
        /// <summary>
        /// Every player the store lists, and the indexes of those a watcher can be passed to:
        /// somebody else, up and about, with a spectate camera.
        /// </summary>
        private static IReadOnlyList<int> Living(PlayerManager local, out List<PlayerManager> players)
        {
            players = new List<PlayerManager>();
            var living = new List<int>();
            var all = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
            for (var i = 0; all != null && i < all.Count; i++)
            {
                var player = all[i];
                players.Add(player);
                if (GameRefs.IsLive(player) && player.Pointer != local.Pointer && !player.dead && !player.downed
                    && player.spectatingCamera != null)
                {
                    living.Add(i);
                }
            }
            return living;
        }

        /// <summary>Going down starts a new watch, so the first press goes to the first living player again.</summary>
        [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.Rpc_Downed))]
        internal static class SpectatePatch
        {
            private static void Postfix(PlayerManager __instance)
            {
                var local = LocalPlayer();
                if (_live != null && local != null && __instance != null && __instance.Pointer == local.Pointer)
                {
                    _live._watching = -1;
                }
            }
        }
    }
}
