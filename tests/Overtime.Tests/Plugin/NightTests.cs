/*
 * Checks night-time features by driving the game's day and store singletons. The tests cover
 * skipped tutorials, chaos saves, the prize wheel, the played-to mark, night plans, the bus
 * timeout and recorded consequences. They also cover patience bars, scares sent again and planned
 * customers. Tests set the night on the day manager or the save and run SetUpDay or the game's
 * RPCs. They then read back the plugin's config, PlayerPrefs or a module's state; most restore the
 * night and settings in finally.
 */
using Overtime.Features.Consequences;
using Overtime.Features.Content.Customers;
using Overtime.Features.Night;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class NightTests(PluginFixture plugin)
{
    [Fact]
    public void Skip_tutorials_always_finishes_the_car_tutorial_when_the_car_pulls_in()
    {
        // The group and solo settings are both set so the skip holds however many players there
        // are; finally sets both back to Returning Players.
        plugin.Set("70 Polish", "Skip Tutorials", "Always");
        plugin.Set("70 Polish", "Solo Skip Tutorials", "Always");
        int night = CurrentDayManager.Instance.curDay;
        CurrentDayManager.Instance.curDay = 4;
        Car car = Stage.Make<Car>();
        try
        {
            // A single frame after the car is made must be enough for all three car tutorial flags
            // to be set.
            Stage.Frames(1);

            CarTutorialManager tutorial = CarTutorialManager.Instance;
            Assert.True(tutorial.askedToHelp_ && tutorial.searchedCarWithFlashlight_ && tutorial.searchedLicensePlate_);
        }
        finally
        {
            CurrentDayManager.Instance.curDay = night;
            UnityEngine.Object.Destroy(car.gameObject);
            plugin.Set("70 Polish", "Skip Tutorials", "Returning Players");
            plugin.Set("70 Polish", "Solo Skip Tutorials", "Returning Players");
        }
    }

    [Fact]
    public void A_chaos_save_reads_every_setting_chaos_names_at_its_chaos_value()
    {
        // A chaos run is an endless save carrying the chaos marker.
        string slot = ChaosSlot.Key(SaveManager.CurrentSaveSlot), mode = "GameMode" + SaveManager.CurrentSaveSlot;
        // Both per-slot keys are set before SetUpDay, the step after which the config is expected
        // to read chaos values.
        PlayerPrefs.SetInt(mode, 1);
        PlayerPrefs.SetInt(slot, 1);
        try
        {
            CurrentDayManager.Instance.SetUpDay();
            // Under chaos the scare budget reads 10; after the keys are deleted and the day is set
            // up again, it must read 2.
            Assert.Equal(10, plugin.Config.GetInt("40 Scares", "Night Scare Budget"));
        }
        finally
        {
            PlayerPrefs.DeleteKey(slot);
            PlayerPrefs.DeleteKey(mode);
            CurrentDayManager.Instance.SetUpDay();
        }
        Assert.Equal(2, plugin.Config.GetInt("40 Scares", "Night Scare Budget"));
    }

    [Fact]
    public void A_spin_of_the_prize_wheel_is_remembered_for_the_save()
    {
        string key = WheelSpun.KeyFor(SaveManager.CurrentSaveSlot);
        // The key is deleted first, so a 1 after the spin can only have been written by the spin.
        PlayerPrefs.DeleteKey(key);

        Stage.Make<SpinWheelManager>().Rpc_Spin();

        Assert.Equal(1, PlayerPrefs.GetInt(key, 0));
    }

    [Fact]
    public void A_story_night_everybody_finished_raises_the_hosts_played_to_mark()
    {
        // KeepPlayedTo is called with forget set, and the action it returns puts the mark back in
        // finally.
        Action back = plugin.KeepPlayedTo(forget: true);
        int night = SaveManager.Instance.curDay;
        SaveManager.Instance.curDay = 5;
        StoreManager store = StoreManager.Instance;
        // Completions are reset and then set one short of the player count, so the completion
        // below is the last one needed.
        store.RPC_ResetCompletedDay();
        store.amountOfCompletions = store.playerMans.Count - 1;
        try
        {
            store.Rpc_CMD_AnotherPlayerCompleted();
            // Night 5 is finished and the day reset; the played-to mark in PlayerPrefs must then
            // read 5.
            store.RPC_ResetCompletedDay();

            Assert.Equal(5, PlayerPrefs.GetInt("OvertimeStory.PlayedTo", 0));
        }
        finally
        {
            back();
            SaveManager.Instance.curDay = night;
        }
    }

    [Fact]
    public void The_host_plans_the_night_when_it_is_set_up()
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        int night = day.curDay;
        day.curDay = 4;

        day.SetUpDay();

        // Night 4 carries no variant: three extra customers, as the setting's help says.
        NightPlan plan = NightPlanModule.PlanFor(day)!;
        // The night is restored before the assert, so a failing assert doesn't leave night 4 set.
        day.curDay = night;
        Assert.Equal((4, NightVariant.None, 3), (plan.Night, plan.Variant, plan.ExtraCustomers));
    }

    [Fact]
    public void The_bus_does_not_wait_forever_for_a_guest_who_never_gets_on()
    {
        // The wait is cut to 10 seconds against 60 × 15 frames run below, so the guest's timeout
        // passes with time to spare.
        plugin.Set("25 Waiting", "Bus And Report Seconds", "10");
        Fusion.PlayerRef guest = StandInWorld.Runner.AddPlayer();
        StoreManager store = StoreManager.Instance;
        store.RPC_ResetCompletedDay();
        // A guest is added that never completes, and completions are set to 1, so everyone counts
        // as completed only once the wait runs out.
        store.amountOfCompletions = 1;
        try
        {
            Stage.Frames(60 * 15);
            Assert.True(store.everyoneCompleted);
        }
        finally
        {
            StandInWorld.Runner.Disconnect(guest);
            store.RPC_ResetCompletedDay();
            plugin.Set("25 Waiting", "Bus And Report Seconds", "45");
        }
    }

    [Fact]
    public void A_customer_shot_on_a_story_night_goes_in_the_saves_book_when_the_night_ends()
    {
        int night = SaveManager.Instance.curDay;
        SaveManager.Instance.curDay = 7;
        // Scene load reruns before the customer is made and the night is played.
        FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
        var customer = Stage.Make<StoreBrowseBehaviour>(StandInWorld.Runner.LocalPlayer);
        var body = customer.gameObject.AddComponent<Hittable>();
        body.browseScript = customer;
        StoreManager store = StoreManager.Instance;
        store.RPC_ResetCompletedDay();
        // One completion short, so the single completion below ends night 7 after the death.
        store.amountOfCompletions = store.playerMans.Count - 1;

        body.Rpc_Die();
        store.Rpc_CMD_AnotherPlayerCompleted();
        store.RPC_ResetCompletedDay();
        SaveManager.Instance.curDay = night;
        UnityEngine.Object.Destroy(customer.gameObject);

        // The consequences book must list a HumanKilled entry under night 7.
        Assert.Contains(plugin.Module<ConsequencesModule>().Book()!.On(7), e => e.Kind == Consequence.HumanKilled);
    }

    [Fact]
    public void On_full_story_variety_customers_get_the_patience_bar_from_the_chosen_night()
    {
        plugin.Set("00 Overtime", "Story Variety", "Full");
        plugin.Set("00 Overtime", "Solo Story Variety", "Full");
        CurrentDayManager day = CurrentDayManager.Instance;
        (int night, int saved) = (day.curDay, SaveManager.Instance.curDay);
        // Night 8 on full variety, set on both the day and the save so they agree, then planned by
        // SetUpDay.
        day.curDay = SaveManager.Instance.curDay = 8;
        day.SetUpDay();
        var customer = Stage.Make<StoreBrowseBehaviour>(StandInWorld.Runner.LocalPlayer);
        try
        {
            // The patience canvas gets an Image child for OnEnable to use as the bar.
            customer.patienceCanvas = new GameObject("Patience Canvas");
            new GameObject("Bar").AddComponent<UnityEngine.UI.Image>().transform.SetParent(customer.patienceCanvas.transform);

            customer.OnEnable();

            // OnEnable must give the customer patience; for a thief waiting at the counter,
            // starting patience must instead take it away.
            Assert.True(customer.hasPatience);
            customer.isThief = customer.waitingAtCounter = true;
            customer.Rpc_StartPatience(100f);
            Assert.False(customer.hasPatience);
        }
        finally
        {
            (day.curDay, SaveManager.Instance.curDay) = (night, saved);
            UnityEngine.Object.Destroy(customer.gameObject);
            plugin.Set("00 Overtime", "Story Variety", "Auto");
            plugin.Set("00 Overtime", "Solo Story Variety", "Auto");
        }
    }

    [Fact]
    public void Once_the_night_has_warmed_up_a_shipped_scare_is_sent_again()
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        (int night, int beat, GameObject ambulance) = (day.curDay, day.curOccurrence, day.ambulance);
        day.curDay = 5;
        day.ambulance = new GameObject("Ambulance");
        day.ambulance.SetActive(false);
        day.SetUpDay();
        // 60 × 61 frames run after night 5 is set up, past the warm-up, before the next occurrence
        // is played.
        Stage.Frames(60 * 61);

        day.PlayNextOccurence();

        bool sent = day.ambulance.activeSelf;
        UnityEngine.Object.Destroy(day.ambulance);
        (day.curDay, day.curOccurrence, day.ambulance) = (night, beat, ambulance);
        Assert.True(sent);
    }

    [Fact]
    public void A_planned_night_queues_new_people_and_the_first_comes_in_dressed_as_who_was_planned()
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        (int night, int beat) = (day.curDay, day.curOccurrence);
        (day.curDay, day.curOccurrence, day.npcIndex) = (4, 0, 0);
        // The shipped customers whose bodies the pack's people borrow, as the generation manager lists them.
        day.customerGenManager = Stage.Make<EndlessGenerationManager>();
        // One Npc for each distinct donor dialogue id in the roster, each with a networked speaker
        // prefab carrying that id, so every planned customer has a body to borrow.
        day.customerGenManager.allRandomSpawningNpcs = new(CustomerRoster.All.Select(s => s.DonorDialogueId).Distinct().Select(id =>
        {
            var npc = ScriptableObject.CreateInstance<Npc>();
            var speaker = Stage.Make<DialogueInteractable>(StandInWorld.Runner.LocalPlayer);
            (npc.id, npc.prefab, speaker.dialogueId) = (id, speaker.gameObject, id);
            return npc;
        }).ToArray());
        (day.listOfOccurrences, day.todaysNpcs) = (new(), new());
        // The occurrence list starts as two tokens and END DAY; SetUpDay must add one NPC token
        // for each of today's npcs.
        foreach (string token in new[] { "1", "2", "END DAY" }) day.listOfOccurrences.Add(token);
        // The speakers present before setup are recorded so the one ActuallySpawnNPC makes can be
        // found by difference.
        var before = UnityEngine.Object.FindObjectsOfType<DialogueInteractable>().ToList();
        try
        {
            day.SetUpDay();
            Assert.NotEqual(0, day.todaysNpcs.Count);
            Assert.Equal(day.todaysNpcs.Count, day.listOfOccurrences.Count(t => t == "NPC"));
            // Slot 0's spec is read before the spawn, since the first customer is expected to come
            // in as slot 0.
            CustomerSpec planned = ExtraCustomerModule.SlotSpec(0)!;

            day.ActuallySpawnNPC();

            // Exactly one new speaker must appear, and it must carry the planned customer's
            // dialogue id.
            Assert.Equal(planned.DialogueId, UnityEngine.Object.FindObjectsOfType<DialogueInteractable>().Except(before).Single().dialogueId);
        }
        finally
        {
            foreach (Npc npc in day.customerGenManager.allRandomSpawningNpcs) { UnityEngine.Object.Destroy(npc.prefab); UnityEngine.Object.Destroy(npc); }
            foreach (DialogueInteractable made in UnityEngine.Object.FindObjectsOfType<DialogueInteractable>().Except(before))
                UnityEngine.Object.Destroy(made.gameObject);
            UnityEngine.Object.Destroy(day.customerGenManager.gameObject);
            (day.curDay, day.curOccurrence, day.npcIndex, day.customerGenManager) = (night, beat, 0, null);
            (day.listOfOccurrences, day.todaysNpcs) = (new(), new());
            // The night as it was is planned again, so no slot of this one is left armed.
            day.SetUpDay();
        }
    }
}
