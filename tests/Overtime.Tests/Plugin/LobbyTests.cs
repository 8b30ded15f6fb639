using Steamworks;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class LobbyTests(PluginFixture plugin)
{
    [Fact]
    public void A_hosted_lobby_holds_the_max_players_setting()
    {
        int before = PlatformManager.s_MAXPLAYERS;
        plugin.Set("10 Late Join", "Max Players", "6");
        try
        {
            ((PlatformManager_Steam)PlatformManager.Instance).HostLobby();
            Assert.Equal(6, PlatformManager.s_MAXPLAYERS);
        }
        finally
        {
            plugin.Set("10 Late Join", "Max Players", "3");
            PlatformManager.s_MAXPLAYERS = before;
        }
    }

    [Fact]
    public void A_join_request_for_a_lobby_that_looks_full_waits_for_a_fresh_count()
    {
        CSteamID lobby = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 1);
        var asked = new List<LobbyDataUpdate_t>();
        var listen = Callback<LobbyDataUpdate_t>.Create(update => asked.Add(update));
        var steam = (PlatformManager_Steam)PlatformManager.Instance;

        steam.OnGameLobbyJoinRequested(new GameLobbyJoinRequested_t { m_steamIDLobby = lobby });
        SteamAPI.RunCallbacks();
        listen.Unregister();

        LobbyDataUpdate_t refreshed = Assert.Single(asked);
        Assert.Equal(lobby.m_SteamID, refreshed.m_ulSteamIDLobby);
        steam.OnLobbyDataUpdated(refreshed);
    }
}
