namespace Overtime.Core;

using System.Collections.Generic;
using Overtime.Logic;
using UnityEngine;

using Object = UnityEngine.Object;

// Name for a player id, read off the lobby handler in the scene and cached once found.
internal static class Gamertags {
	private static readonly Dictionary<int, string> Known = new Dictionary<int, string>();

	// The cleaned gamertag, or null when no handler has a usable one for the id.
	public static string Of(int playerId) {
		// Only found names are cached; a miss searches the scene again on every call.
		if (Known.TryGetValue(playerId, out var known)) return known;
		var handlers = Object.FindObjectsOfType<PlayerLobbyHandler>();
		if (handlers == null) return null;
		foreach (var handler in handlers) {
			// The first handler with the id decides; a null clean result is returned but not
			// cached, so it is read again next time.
			if (handler == null || handler._CurrentPlayer.PlayerId != playerId) continue;
			var tag = ChatLine.Clean(handler._NetworkedGamertag.ToString());
			if (tag != null) Known[playerId] = tag;
			return tag;
		}
		return null;
	}

	// What the cache holds about a lobby is not that lobby's, so it goes with the session.
	public static void Clear() {
		Known.Clear();
	}
}
