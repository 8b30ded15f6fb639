/*
 * Checks story hunts, set-piece nights, door sync and the day board. Most tests first turn Story
 * Variety to Full. Each test sets night, seed or save fields on the game's singletons and runs
 * SetUpDay or the hunt. It then checks either the game's own fields or the framed messages a Guest
 * collects. Finally blocks restore the saved fields, and the tests that raised the variety set it
 * back to Auto.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Features.Unpredict;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class HuntsDoorsAndBoardTests(PluginFixture plugin)
{
    /// <summary>
    /// Sets the group and the solo Story Variety to the same level, so the choice holds however
    /// many players there are; the tests call Full("Auto") to put it back.
    /// </summary>
    private void Full(string level = "Full")
    {
        plugin.Set("00 Overtime", "Story Variety", level);
        plugin.Set("00 Overtime", "Solo Story Variety", level);
    }

    [Fact]
    public void A_story_hunt_is_sent_the_mixed_monsters_through_the_games_force_queue()
    {
        Full();
        // The per-slot SpawnedDemented key is set for the test and deleted in finally, together
        // with UnpredictHuntModule's met key for the slot.
        string demented = SaveManager.CurrentSaveSlot + "SpawnedDemented";
        PlayerPrefs.SetInt(demented, 1);
        (CurrentDayManager day, SaveManager save, HuntManager hunt) = (CurrentDayManager.Instance, SaveManager.Instance, HuntManager.Instance);
        (int night, int huntsDone, var points, var costs, var soloCosts) =
            (day.curDay, save.huntsDone, hunt.huntSpawnPoints, hunt.monsterDifficultyPoints, hunt.monsterSingleplayerDifficultyPoints);
        // Night 7 with three hunts done; the day manager and the save are both set so they agree
        // on the night.
        day.curDay = save.curDay = 7;
        save.huntsDone = 3;
        // With no spawn points, and every monster given the costs 2, 4 and 6 for both solo and
        // group, the hunt runs on values the test controls.
        hunt.huntSpawnPoints = null;
        hunt.monsterSingleplayerDifficultyPoints = hunt.monsterDifficultyPoints = new Il2CppStructArray<int>(new[] { 2, 4, 6 });
        // The force queue starts empty so the check below sees only what the hunt left in it.
        StoreManager.Instance.forceSpawnQueue.Clear();
        try
        {
            day.SetUpDay();
            int before = hunt.enemiesSpawned;

            hunt.SpawnEnemies();

            // The hunt must spawn as many monsters as HuntMix.Vanilla gives for night 7, solo when
            // the store has one player manager, and the force queue must end empty, so every
            // queued monster was taken.
            Assert.Equal(HuntMix.Vanilla(7, StoreManager.Instance.playerMans.Count == 1).Count, hunt.enemiesSpawned - before);
            Assert.Empty(StoreManager.Instance.forceSpawnQueue);
        }
        finally
        {
            PlayerPrefs.DeleteKey(demented);
            PlayerPrefs.DeleteKey(UnpredictHuntModule.MetKey(SaveManager.CurrentSaveSlot));
            (day.curDay, save.curDay, save.huntsDone, hunt.huntSpawnPoints) = (night, night, huntsDone, points);
            (hunt.monsterDifficultyPoints, hunt.monsterSingleplayerDifficultyPoints) = (costs, soloCosts);
            // Spawned monsters are destroyed and both lists replaced so the next test starts with
            // none.
            foreach (GameObject monster in hunt.allEnemyHolders) UnityEngine.Object.Destroy(monster);
            (hunt.allEnemies, hunt.allEnemyHolders) = (new(), new());
            Full("Auto");
        }
    }

    [Fact]
    public void A_set_piece_night_tells_every_guest_what_it_holds()
    {
        Full();
        (CurrentDayManager day, SaveManager save) = (CurrentDayManager.Instance, SaveManager.Instance);
        (int night, int seed) = (day.curDay, save.seed);
        // Seed 4242 fixes the story stream; Range(5, 8) covers nights 5 to 12, the first of them
        // with a set piece is used, and First throws if none has one.
        save.seed = 4242;
        ulong stream = StorySeed.ForSave(save.seed, SaveManager.CurrentSaveSlot);
        int tonight = Enumerable.Range(5, 8).First(n => SetPieceSchedule.On(stream, n) != SetPieceKind.None);
        day.curDay = save.curDay = tonight;
        // The guest joins before the day is set up so it is present to receive the notice.
        using var guest = new Guest(plugin);
        try
        {
            day.SetUpDay();
            Stage.Frames(3);

            // At least one SetPiece message must decode to tonight's night with a real line rather
            // than the no-set-piece text.
            Assert.Contains(guest.Received, m => m.Id == WireMessageId.SetPiece
                && SetPieceNotice.TryDecode(m.Payload, out var notice) && notice.Night == tonight && notice.Line != "no set piece");
        }
        finally
        {
            (day.curDay, save.curDay, save.seed) = (night, night, seed);
            Full("Auto");
        }
    }

    [Fact]
    public void A_door_the_crew_leaves_open_is_shown_open_on_every_screen()
    {
        Full();
        (CurrentDayManager day, SaveManager save) = (CurrentDayManager.Instance, SaveManager.Instance);
        int night = day.curDay;
        using var guest = new Guest(plugin);
        var doors = new GameObject("Doors");
        var back = new GameObject("outsideDoorObj");
        back.transform.SetParent(doors.transform);
        var handle = back.AddComponent<Interactable>();
        var leaf = new GameObject("Door");
        leaf.transform.SetParent(back.transform);
        var swing = leaf.AddComponent<Animator>();
        day.curDay = save.curDay = 4;
        try
        {
            FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
            day.SetUpDay();
            Stage.Frames(10);
            handle.Rpc_Interact(StandInWorld.Runner.LocalPlayer);
            swing.Play(DoorCatalogue.DoorOpen, 0, 0f);
            Thread.Sleep(1100); // the doors are looked at once a second of wall time
            Stage.Frames(10);

            // The guest must have a Doors message in which the back door's catalogue key is marked
            // open.
            Assert.Contains(guest.Received, m => m.Id == WireMessageId.Doors && DoorState.TryDecode(m.Payload, out var state)
                && state.Doors.Any(d => d.Door == DoorCatalogue.Back.Key && d.Open));
        }
        finally
        {
            UnityEngine.Object.Destroy(doors);
            (day.curDay, save.curDay) = (night, night);
            Full("Auto");
        }
    }

    [Fact]
    public void A_dry_board_puts_up_one_of_the_games_papers_instead_of_the_managers_note()
    {
        (CurrentDayManager day, SaveManager save) = (CurrentDayManager.Instance, SaveManager.Instance);
        (var drawable, var oldNote, var seen) = (day.randomOccurringDayObjs, day.noDayObjsLeft, save.dayObjsSpawnedBefore);
        // Three networked papers stand in for the game's random day objects, and the save lists
        // indices 0, 1 and 2 as already spawned, so none of them counts as unseen.
        var papers = new GameObject[3];
        save.dayObjsSpawnedBefore = new();
        for (int i = 0; i < papers.Length; i++)
        {
            papers[i] = Stage.Make<Fusion.NetworkObject>().gameObject;
            papers[i].name = "Front Page " + i;
            save.dayObjsSpawnedBefore.Add(i);
        }
        var note = new GameObject("ENJOY YOUR SHIFT");
        (day.randomOccurringDayObjs, day.noDayObjsLeft, day.alreadySetUpDay) = (new(papers), note, false);
        try
        {
            day.SetUpDay();

            // Exactly one paper is copied into the scene, found by the (Clone) suffix Unity gives
            // instantiated objects.
            Assert.Single(papers, paper => GameObject.Find(paper.name + "(Clone)") != null);
            Assert.Same(note, day.noDayObjsLeft);
        }
        finally
        {
            // Each paper's clone and its source are destroyed before the day fields are restored.
            foreach (GameObject paper in papers)
            {
                UnityEngine.Object.Destroy(GameObject.Find(paper.name + "(Clone)"));
                UnityEngine.Object.Destroy(paper);
            }
            UnityEngine.Object.Destroy(note);
            (day.randomOccurringDayObjs, day.noDayObjsLeft, save.dayObjsSpawnedBefore) = (drawable, oldNote, seen);
        }
    }
}
