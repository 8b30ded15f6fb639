using System.Collections.Generic;
using Fusion;
using Overtime.Core;
using Overtime.Logic;
using TMPro;

namespace Overtime.Features.Waiting
{
    /// <summary>
    /// One place after another that holds the day, read rather than remembered.
    /// </summary>
    /// <remarks>
    /// A probe reads who the gate is waiting on from the world, every second, on the
    /// host and nowhere else.
    /// </remarks>
    internal abstract class WaitProbe
    {
        protected WaitProbe(WaitGateId gate) => Gate = gate;

        public WaitGateId Gate { get; }

        /// <remarks>
        /// Fill in who this place is holding. False when there is nothing to wait for here.
        /// </remarks>
        public abstract bool ReadSeats(System.Collections.Generic.List<WaitSeat> seats, AwayTracker away);

        /// <summary>
        /// What is in front of the player on the spot.
        /// </summary>
        /// <remarks>
        /// Null for a wait on the world as a whole, where there is nothing in front of
        /// anybody.
        /// </remarks>
        public virtual string Subject => null;

        /// <summary>
        /// Move each of the given players on, and say what was done. Host only.
        /// </summary>
        public abstract string Push(IReadOnlyList<int> players);

        public abstract TMP_Text Anchor();

        public abstract bool OnMe();

        public virtual void Reset()
        {
        }

        protected static NetworkRunner Runner => GameRefs.Runner;

        protected static void ActiveIds(List<int> ids)
        {
            ids.Clear();
            // Fills the given list after clearing it, so callers can reuse one list.
            foreach (var player in GameRefs.ActivePlayers(Runner)) ids.Add(player.PlayerId);
        }

        /// <summary>The handle a player's own messages arrive with, or none if they are no longer here.</summary>
        protected static PlayerRef RefFor(int playerId)
        {
            foreach (var player in GameRefs.ActivePlayers(Runner))
                if (player.PlayerId == playerId) return player;
            // PlayerRef.None for a player who has left, so a push skips them.
            return PlayerRef.None;
        }

        protected static int IdOf(PlayerManager player)
        {
            var network = player == null ? null : player.Object;
            // -1 when there is no player or no network object, which matches no real player id.
            return network == null ? -1 : network.InputAuthority.PlayerId;
        }

        /// <summary>This machine's own body. Null until it has one.</summary>
        protected static PlayerManager Local()
        {
            var local = ClientPlayer.Instance;
            return local != null ? local.playerMan : null;
        }

        protected static bool InGameScene => GameRefs.ActiveSceneName == "Game";

        /// <summary>The store's objective line. Null without a store.</summary>
        protected static TMP_Text StoreObjectiveText()
        {
            var store = StoreManager.Instance;
            return store == null ? null : store.amountToLookAtObjectiveText;
        }
    }
}
