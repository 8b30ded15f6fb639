namespace Overtime.Core;

using Fusion;

// The check that the machine running a mechanic is the host, in one place.
internal static class HostGate {
	public static bool IsHost(NetworkRunner runner) {
		return runner != null && runner.IsServer;
	}

	public static bool IsRealPlayer(PlayerRef player) {
		return player.IsRealPlayer;
	}
}
