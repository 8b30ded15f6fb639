/*
 * Checks the polish features on the plugin the shared fixture has loaded: chat lines and pings
 * sent by a guest, console commands run through the console module's runner, and the objective
 * line lent to a notice. The tests run in the "Plugin" collection, so they share one loaded plugin
 * and one game world with the other test classes. Each test puts back what it changed, in a
 * finally block or before its last assertion, so a later test sees the world as it was.
 */
using Overtime.Features.Console;
using Overtime.Features.Polish;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class PolishTests(PluginFixture plugin)
{
    [Fact]
    public void A_guests_chat_line_is_passed_on_by_the_host()
    {
        // The using declaration disposes the guest when the test ends, whichever way it ends.
        using var guest = new Guest(plugin);

        guest.Say(WireMessageId.Say, new SaidLine("anyone at the pumps?").Encode());

        // Two results are checked: a ChatLine message reached the guest, and the same text shows
        // in a chat log node here on the host.
        Assert.Contains(guest.Received, m => m.Id == WireMessageId.ChatLine);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ChatLogNode>(), n => n.subtitleText.text == "anyone at the pumps?");
    }

    [Fact]
    public void A_guests_ping_is_marked_here_and_passed_on()
    {
        using var guest = new Guest(plugin);

        // The marker's x position is checked against this ping's first value, 4.
        guest.Say(WireMessageId.PingRequest, new PingPoint(4, 0, 7, 0).Encode());

        Assert.Contains(guest.Received, m => m.Id == WireMessageId.Ping);
        Assert.Equal(4f, GameObject.Find("OvertimeMarker").transform.position.x);
    }

    [Fact]
    public void A_console_command_sets_its_setting()
    {
        try
        {
            // Runner is read with the null-forgiving operator, so a runner left unset would fail
            // the test with a NullReferenceException.
            plugin.Module<ConsoleModule>().Runner!("scares off");
            Assert.Equal(ScareLevel.Off, plugin.Config.Scares);
            // The command also answers in the chat log with the setting's name and its new value.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ChatLogNode>(), n => n.subtitleText.text == "Scares is Off");
        }
        finally
        {
            // Scares goes back to More whatever the command did, so the shared config holds the
            // value the other tests expect.
            plugin.Set("00 Overtime", "Scares", "More");
        }
    }

    [Fact]
    public void Unstuck_lets_go_of_the_players_own_card_and_leaves_anothers()
    {
        // A second body under the guest's ref, so there is a card held by someone other than the
        // local player.
        PlayerManager other = StandInWorld.Body(Stage.Guest);
        IDCard mine = Stage.Make<IDCard>(), theirs = Stage.Make<IDCard>();
        (mine.interacting, mine.curPlayerMan) = (true, StandInWorld.LocalPlayer);
        (theirs.interacting, theirs.curPlayerMan) = (true, other);
        try
        {
            plugin.Module<ConsoleModule>().Runner!("unstuck");

            Assert.False(mine.interacting);
            Assert.Same(other, theirs.curPlayerMan);
            Assert.True(theirs.interacting);
        }
        finally
        {
            // The extra body is taken out of the store's player list as well as destroyed, so
            // later tests see one player again.
            StoreManager.Instance.playerMans.Remove(other);
            UnityEngine.Object.Destroy(other.gameObject);
            UnityEngine.Object.Destroy(mine.gameObject);
            UnityEngine.Object.Destroy(theirs.gameObject);
        }
    }

    [Fact]
    public void A_downed_player_moves_between_the_others_cameras()
    {
        PlayerManager local = StandInWorld.LocalPlayer;
        PlayerManager other = StandInWorld.Body(Stage.Guest);
        // The other player needs a spectating camera for the downed local player to move to.
        other.spectatingCamera = new GameObject("Spectating Camera");
        // A Next action is added to the InGame map so the test can press it; it is released in
        // finally.
        var next = local.playerInput.actions.FindActionMap("InGame").AddAction("Next");
        try
        {
            // Frames run after going down and again after the press, so per-frame code gets to act
            // on each step.
            local.Rpc_Downed();
            Stage.Frames(30);
            next.Press();
            Stage.Frames(30);

            Assert.Same(other.spectatingCamera, CameraManager.Instance.activeCamera);
        }
        finally
        {
            next.Release();
            // downed is cleared by hand because the local player is shared with every other test.
            local.downed = false;
            StoreManager.Instance.playerMans.Remove(other);
            UnityEngine.Object.Destroy(other.gameObject);
        }
    }

    [Fact]
    public void A_notice_that_borrowed_the_objective_line_gives_the_games_objective_back()
    {
        StoreManager store = StoreManager.Instance;
        // The store's objective canvas and text are swapped for fresh objects, and the old pair is
        // put back before the last assertion.
        var was = (store.objectiveCanvas, store.objectiveText);
        store.objectiveCanvas = new GameObject("Objective Canvas");
        store.objectiveText = new GameObject("Objective").AddComponent<TMPro.TextMeshProUGUI>();
        store.NewObjective("Objectives", "Stock the shelves");

        // A claim under one name replaces the objective text; releasing under that same name must
        // bring back the game's own objective.
        ObjectiveLineModule.Claim("a test notice", "Objectives", "The lights are out", 60);
        Assert.Equal("The lights are out", store.objectiveText.text);
        ObjectiveLineModule.Release("a test notice");

        // The text is copied first because the objects are destroyed and the fields restored
        // before the assertion.
        string back = store.objectiveText.text;
        UnityEngine.Object.Destroy(store.objectiveCanvas);
        UnityEngine.Object.Destroy(store.objectiveText.gameObject);
        (store.objectiveCanvas, store.objectiveText) = was;
        Assert.Equal("Stock the shelves", back);
    }
}
