/*
 * Begin points this player's view at the spectate camera of the first other character in the
 * store's player list that has one. End sets the active camera back to the player's own camera
 * holder. Both report whether they switched, and a failed Begin logs its warning only once per
 * instance.
 */
using Overtime.Logic;

namespace Overtime.Features.LateJoin.Resync;

// Switches the view to another player's spectate camera and back to this player's own.
internal sealed class SpectateCamera
{
    private readonly ModuleLog _log;
    private bool _warned;

    public SpectateCamera(ModuleLog log) => _log = log;

    public bool Begin()
    {
        ClientPlayer client = ClientPlayer.Instance;
        StoreManager store = StoreManager.Instance;
        CameraManager cameras = CameraManager.Instance;
        if (client == null || client.playerMan == null || store == null || store.playerMans == null || cameras == null)
        {
            WarnOnce("there is nobody to watch yet, so the view is left as the game set it");
            return false;
        }

        Il2CppSystem.Collections.Generic.List<PlayerManager> characters = store.playerMans;
        for (int i = 0; i < characters.Count; i++)
        {
            PlayerManager other = characters[i];
            // The player's own character is found by comparing native pointers; nulls, self and
            // characters without a spectate camera are passed over.
            if (other == null || other.Pointer == client.playerMan.Pointer || other.spectatingCamera == null)
            {
                continue;
            }

            client.playerMan.SetActiveWithParents(other.spectatingCamera, true);
            cameras.SetActiveCamera(other.spectatingCamera);
            _log.Info("watching the hunt out through another player");
            return true;
        }

        WarnOnce("nobody else has a spectate camera, so the view is left as the game set it");
        return false;
    }

    public bool End()
    {
        ClientPlayer client = ClientPlayer.Instance;
        CameraManager cameras = CameraManager.Instance;
        if (client == null || client.camHolder == null || cameras == null)
        {
            return false;
        }

        // End leaves the other character's camera alone and only makes the camera holder active
        // again.
        cameras.SetActiveCamera(client.camHolder);
        _log.Info("the hunt ended, back in your own body");
        return true;
    }

    private void WarnOnce(string message)
    {
        if (_warned)
        {
            return;
        }

        // The flag is never reset, so only the first of either warning is ever logged.
        _warned = true;
        _log.Warning(message);
    }
}
