/*
 * Checks the mod's message channel over the game's Fusion runner and what the host sends to
 * guests. The tests cover the channel probe, settings, shift numbers, copy reveals, cow sightings,
 * joins during a cutscene, one-player RPCs and the voice encoder. Most tests use Guest, which says
 * hello on joining and keeps every framed message addressed to it. Their asserts therefore read
 * guest.Received by message id.
 */
using Fusion;
using Overtime.Features.LateJoin.Resync;
using Overtime.Host;
using Overtime.Logic;
using Overtime.Net;
using POpusCodec;
using POpusCodec.Enums;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class NetworkTests(PluginFixture plugin)
{
    private static NetworkRunner Runner => StandInWorld.Runner;

    [Fact]
    public void The_channel_wires_to_the_runner_at_scene_load_and_its_hello_comes_back_through_the_native_send()
    {
        // Scene load is where the channel is wired to the runner; sixty frames then give its hello
        // time to go out and return so the probe can finish.
        FusionNetworkManager.Instance.OnSceneLoadDone(Runner);

        Stage.Frames(60);

        ChannelModule channel = plugin.Module<ChannelModule>();
        // The channel must have settled on the reliable kind, and its round-trip probe must have
        // passed.
        Assert.Equal(ChannelKind.Reliable, channel.Kind);
        Assert.Equal(ProbeResult.Passed, channel.Probe);
    }

    [Fact]
    public void A_guest_that_says_hello_is_sent_the_hosts_settings()
    {
        using var guest = new Guest(plugin);

        // Exactly one Settings message is sent on hello; its block must include Scares and must
        // not include Chat Key.
        WireMessage settings = Assert.Single(guest.Received, m => m.Id == WireMessageId.Settings);
        Assert.True(SettingsBlock.TryDecode(settings.Payload, out var pairs));
        Assert.Contains(pairs, p => p.Key == "00 Overtime / Scares");
        Assert.DoesNotContain(pairs, p => p.Key == "70 Polish / Chat Key");
    }

    [Fact]
    public void A_guest_plays_by_the_hosts_settings_until_its_session_closes()
    {
        // Join gives a second runner that acts as a guest session.
        NetworkRunner guest = StandInWorld.Join();
        try
        {
            Stage.Frames(1);
            var block = new Dictionary<string, string> { ["00 Overtime / Scares"] = "Much More" };
            // The host sends a Settings frame with Scares at Much More straight to the guest's
            // player, and one frame later the config must read it.
            Runner.SendReliableDataToPlayer(guest.LocalPlayer, default, Wire.Encode(WireMessageId.Settings, SettingsBlock.Encode(block)));
            Stage.Frames(1);
            Assert.Equal("Much More", plugin.Config.GetChoice("00 Overtime", "Scares"));
        }
        finally
        {
            // The guest session is shut down and the manager is handed the host runner again;
            // scene load reruns so the channel is wired to the host for later tests.
            guest.Shutdown();
            FusionNetworkManager.Instance._runner = Runner;
            FusionNetworkManager.Instance.OnSceneLoadDone(Runner);
            Stage.Frames(1);
        }
        // Once the session has closed, Scares must no longer read Much More.
        Assert.NotEqual("Much More", plugin.Config.GetChoice("00 Overtime", "Scares"));
    }

    [Fact]
    public void A_guest_admitted_mid_shift_is_sent_the_shift_numbers_once_it_says_hello()
    {
        var (store, day) = (StoreManager.Instance, CurrentDayManager.Instance);
        var (revenue, night) = (store.actualRevenue, day.curDay);
        (store.actualRevenue, day.curDay) = (412.5f, 3);
        try
        {
            using var guest = new Guest(plugin);

            Assert.True(ShiftState.TryDecode(Assert.Single(guest.Received, m => m.Id == WireMessageId.ShiftState).Payload, out ShiftState shift));
            Assert.Equal((412.5f, 3), (shift.Revenue, shift.CurrentDay));
        }
        finally
        {
            (store.actualRevenue, day.curDay) = (revenue, night);
        }
    }

    [Fact]
    public void The_host_tells_a_guest_who_asks_whether_a_customer_is_a_copy()
    {
        plugin.Set("90 Advanced", "Show Who Is A Copy", "true");
        try
        {
            using var guest = new Guest(plugin);
            // The customer and its dialogue point at each other, and the customer is given an ID
            // name and marked as a copy.
            var customer = Stage.Make<StoreBrowseBehaviour>(Runner.LocalPlayer);
            var speaker = customer.gameObject.AddComponent<DialogueInteractable>();
            speaker.pathfindScript = customer;
            customer.dialogueInteractable = speaker;
            customer.idDatabaseName = "Jo Doe";
            customer.isDoppelganger = true;
            uint id = customer.GetComponent<NetworkObject>().Id.Raw;

            // The ask carries the customer's raw network object id and its ID name; the reply must
            // come back Answered with IsCopy set.
            guest.Say(WireMessageId.RevealAsk, new RevealAsk(id, "Jo Doe").Encode());

            WireMessage reply = Assert.Single(guest.Received, m => m.Id == WireMessageId.Reveal);
            Assert.True(RevealAnswer.TryDecode(reply.Payload, out RevealAnswer answer));
            Assert.Equal(RevealStatus.Answered, answer.Status);
            Assert.True(answer.Reveal.IsCopy);
        }
        finally
        {
            plugin.Set("90 Advanced", "Show Who Is A Copy", "false");
        }
    }

    [Fact]
    public void The_hosts_cow_is_shown_to_guests()
    {
        using var guest = new Guest(plugin);
        // The cow's seeker targets the guest's body, so the sighting must carry the guest's player
        // id.
        PlayerManager body = StandInWorld.Body(guest.Player);
        var cow = Stage.Make<Cow>();
        cow.seeker = cow.gameObject.AddComponent<Pathfinding.AIDestinationSetter>();
        cow.seeker.target = body.transform;

        Stage.Frames(1);

        // The body is taken out of playerMans before it is destroyed so the store's list holds no
        // destroyed player.
        StoreManager.Instance.playerMans.Remove(body);
        UnityEngine.Object.Destroy(body.gameObject);
        WireMessage sighting = Assert.Single(guest.Received, m => m.Id == WireMessageId.CowSighting);
        Assert.True(CowSighting.TryDecode(sighting.Payload, out _, out _, out _, out int playerId));
        Assert.Equal(guest.Player.PlayerId, playerId);
    }

    [Fact]
    public void A_join_during_a_cutscene_is_turned_away_when_the_settings_say_so()
    {
        // The join happens inside a cutscene, and the new player must not be among the runner's
        // active players afterward.
        StoreManager.Instance.EnterCutscene();
        PlayerRef guest = Runner.AddPlayer();
        StoreManager.Instance.ExitCutscene();

        Assert.DoesNotContain(guest, Runner.ActivePlayers);
    }

    [Fact]
    public void A_door_pressed_for_one_player_goes_to_that_player_only()
    {
        // Each RPC sent while the handler is attached overwrites left, so the last one is the one
        // whose target is checked.
        SimulationMessage? left = null;
        Action<SimulationMessage> keep = message => left = message;
        Runner.RpcSent += keep;
        var door = Stage.Make<Interactable>(Runner.LocalPlayer);

        // ToOne runs the door press aimed at the guest and returns how many RPCs went out; exactly
        // one must go, and only to the guest.
        int sent = LoneRpcModule.ToOne(Stage.Guest, () => door.Rpc_Interact(Runner.LocalPlayer));

        Runner.RpcSent -= keep;
        UnityEngine.Object.Destroy(door.gameObject);
        Assert.Equal(1, sent);
        Assert.Equal(Stage.Guest, left!.Value.Target);
    }

    [Fact]
    public void The_studio_mic_builds_the_encoder_for_audio()
    {
        plugin.Set("55 Voice", "Studio Mic", "true");
        try
        {
            // With Studio Mic on, a request for a VoIP encoder must come back as an Audio encoder
            // with in-band FEC set to 1.
            IntPtr encoder = Wrapper.opus_encoder_create(SamplingRate.Sampling48000, 1, OpusApplicationType.Voip);
            Assert.Equal(OpusApplicationType.Audio, Wrapper.StateOf(encoder).Application);
            Assert.Equal(1, Wrapper.StateOf(encoder).Settings[OpusCtlSetRequest.OPUS_SET_INBAND_FEC_REQUEST]);
        }
        finally
        {
            plugin.Set("55 Voice", "Studio Mic", "false");
        }
    }
}
