using Fusion;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class FixesAndPolishTests
{
    [Fact]
    public void The_stuck_watch_lets_go_of_a_computer_view_left_with_the_computer_shut()
    {
        PlayerManager local = StandInWorld.LocalPlayer;
        Stage.Frames(120);
        local.lookingAtComputer = true;

        // The flag is set with the computer shut, and 60 × 5 frames are run for the watch to
        // notice it and let go.
        Stage.Frames(60 * 5);

        Assert.False(local.lookingAtComputer);
    }

    [Fact]
    public void The_hose_held_on_a_stun_mine_trips_it()
    {
        PlayerManager local = StandInWorld.LocalPlayer;
        // The camera is at head height with the mine three units straight ahead at the same
        // height, and the mine is given a collider.
        Camera.main.transform.position = new Vector3(0, 1.5f, 0);
        StunMine mine = Stage.Make<StunMine>(StandInWorld.Runner.LocalPlayer, new Vector3(0, 1.5f, 3));
        mine.gameObject.AddComponent<Collider>();
        int held = local.inventoryMan.holdingIndex;
        // The player's holding index is switched for the hose and restored once the frames have
        // run.
        local.inventoryMan.holdingIndex = 54;

        Stage.Frames(60, local.inventoryMan.CleanSpillHose);

        local.inventoryMan.holdingIndex = held;
        UnityEngine.Object.Destroy(mine.gameObject);
        Assert.True(mine.caught);
    }

    [Fact]
    public void A_guests_cheat_menu_call_is_turned_away_on_the_host()
    {
        // The menu is made for Stage.Guest, so the call below counts as a guest's; the host must
        // switch InvokeRpc back off.
        CheatsMenu cheats = Stage.Make<CheatsMenu>(Stage.Guest);
        cheats.InvokeRpc = true;

        cheats.Rpc_CMD_ChangeMoney();

        Assert.False(cheats.InvokeRpc);
    }

    [Fact]
    public void A_shipped_hint_the_game_never_queued_is_queued_when_its_moment_comes()
    {
        StoreManager.Instance.hintCanv = new GameObject("Hints");
        Stage.Make<Spider>().Rpc_Annoyed();

        Assert.Contains("The Entity is irritated and will now SEARCH VENTS", StoreManager.Instance.hintQueue);
        var hands = Stage.Make<InventoryManager>(StandInWorld.Runner.LocalPlayer);
        // Picking up -5 and then 11 must queue both the vending machine hint and the rented
        // EmotiScope hint.
        hands.PickupNewObj(-5);
        hands.PickupNewObj(11);
        Assert.Contains("Use this to buy cola at the VENDING MACHINE.", StoreManager.Instance.hintQueue);
        Assert.Contains("EmotiScopeRentedHint", StoreManager.Instance.hintQueue);
    }

    [Fact]
    public void A_rope_far_from_the_player_stops_simulating_and_the_quality_settings_are_applied()
    {
        // The solver is placed 500 units out on x, far from the player, so after the frames it
        // must be disabled.
        var solver = new GameObject("Rope") { transform = { position = new Vector3(500, 0, 0) } }.AddComponent<Obi.ObiSolver>();
        Stage.Make<RopeNet>().CreateNet(solver);
        // lodBias is set to 1 before Awake runs again, so a value of 5 afterward can only come
        // from the mod's quality settings.
        QualitySettings.lodBias = 1;

        CameraManager.Instance.Awake();
        Stage.Frames(120);

        Assert.False(solver.enabled);
        Assert.Equal(5f, QualitySettings.lodBias);
    }
}
