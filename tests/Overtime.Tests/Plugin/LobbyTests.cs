using Steamworks;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class LobbyTests(PluginFixture plugin)
{
    private static PlatformManager_Steam Steam => (PlatformManager_Steam)PlatformManager.Instance;

    [Fact]
    public void A_hosted_lobby_holds_the_max_players_setting()
    {
        (int before, CSteamID lobby) = (PlatformManager.s_MAXPLAYERS, Steam._currentLobby);
        // Max Players goes to 6 for this test and back to 3 in finally, where the old static limit
        // and lobby are also restored.
        plugin.Set("10 Late Join", "Max Players", "6");
        try
        {
            Steam.HostLobby();
            Stage.Frames(1);

            Assert.Equal(6, PlatformManager.s_MAXPLAYERS);
            // The game's static limit and the Steam lobby's member limit must both read 6.
            Assert.Equal(6, SteamMatchmaking.GetLobbyMemberLimit(Steam._currentLobby));
        }
        finally
        {
            plugin.Set("10 Late Join", "Max Players", "3");
            (PlatformManager.s_MAXPLAYERS, Steam._currentLobby) = (before, lobby);
        }
    }

    [Fact]
    public void A_join_request_for_a_lobby_that_looks_full_waits_for_a_fresh_count()
    {
        var asked = new List<LobbyDataUpdate_t>();
        // Every LobbyDataUpdate_t callback raised during the frame is kept, and the listener is
        // unregistered after one frame.
        var listen = Callback<LobbyDataUpdate_t>.Create(asked.Add);
        CSteamID lobby = SteamMatchmaking.FriendInvites(new CSteamID(76561190000000002UL), 1);

        Stage.Frames(1);
        listen.Unregister();

        // There must be exactly one data request, for the invited lobby, and the full-lobby error;
        // the error is cleared so later tests start without it.
        Assert.Equal(lobby.m_SteamID, Assert.Single(asked).m_ulSteamIDLobby);
        Assert.Equal("The lobby is full.", Steam.lastSteamError);
        Steam.lastSteamError = null;
    }
}
