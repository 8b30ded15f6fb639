/*
 * Null-tolerant reads of the game's singletons and the Fusion runner, each looked up afresh on
 * every call and falling back to null, 0 or -1 when missing. Runner feeds LocalPlayerId and
 * IsHost, and the only state kept is the cached active scene handle and name.
 */
namespace Overtime.Core;

using System.Collections.Generic;
using Fusion;
using SceneManagement = UnityEngine.SceneManagement.SceneManager;

// Every singleton the mods read, in one place.
internal static class GameRefs {
	private static int _sceneHandle;
	private static string _sceneName = string.Empty;

	public static NetworkRunner Runner {
		get {
			var manager = FusionNetworkManager.Instance;
			return manager != null ? manager._runner : null;
		}
	}

	public static PlatformManager_Steam Steam {
		get {
			var platform = PlatformManager.Instance;
			// TryCast gives null when the platform is not the Steam one.
			return platform != null ? platform.TryCast<PlatformManager_Steam>() : null;
		}
	}

	public static HuntManager Hunt => HuntManager.Instance;

	public static int CurrentNight {
		get {
			var days = CurrentDayManager.Instance;
			// A missing manager reads as night 0.
			return days != null ? days.curDay : 0;
		}
	}

	public static int SaveNight {
		get {
			var save = SaveManager.Instance;
			return save != null ? save.curDay : 0;
		}
	}

	public static int LocalPlayerId {
		get {
			var runner = Runner;
			// -1 stands in for no runner.
			return runner != null ? runner.LocalPlayer.PlayerId : -1;
		}
	}

	public static bool IsHost => Runner != null && Runner.IsServer;

	public static bool IsSolo => FusionNetworkManager.Instance != null && FusionNetworkManager.Instance.IsSoloMode();

	// The scene name is read again only when the active scene changes, since every read marshals a fresh string.
	public static string ActiveSceneName {
		get {
			var scene = SceneManagement.GetActiveScene();
			if (scene.handle != _sceneHandle) {
				_sceneHandle = scene.handle;
				// A null name is kept as empty, so callers never get null.
				_sceneName = scene.name ?? string.Empty;
			}
			return _sceneName;
		}
	}

	public static IEnumerable<PlayerRef> ActivePlayers(NetworkRunner runner) {
		if (runner == null) yield break;
		var players = runner.ActivePlayers;
		if (players == null) yield break;
		var cursor = players.GetEnumerator();
		if (cursor == null) yield break;
		// MoveNext goes through the interface wrapper on the same pointer, while Current is read
		// off the typed cursor.
		var walker = new Il2CppSystem.Collections.IEnumerator(cursor.Pointer);
		while (walker.MoveNext()) yield return cursor.Current;
	}

	public static bool IsLive(NetworkBehaviour behaviour) {
		if (behaviour == null) return false;
		var networked = behaviour.Object;
		// Live means the network object exists and is still valid.
		return networked != null && networked.IsValid;
	}
}
