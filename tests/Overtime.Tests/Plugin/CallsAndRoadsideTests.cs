/*
 * Runs plugin behaviour against live game objects through the shared PluginFixture. One test has a
 * cut body that the network prefab table carries join the endless spawn pool. Others check that a
 * story night rings the phone with the call its story owes, that the roadside event holds a chase
 * until it is resolved, and that full story variety moves a numbered beat. Each test changes
 * global singletons, PlayerPrefs keys or plugin settings, and its finally block restores them.
 */
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

/// <summary>
/// Being in the Plugin collection means these tests share one PluginFixture and xUnit runs them one
/// after another, not in parallel.
/// </summary>
[Collection("Plugin")]
public class CallsAndRoadsideTests(PluginFixture plugin)
{
    [Fact]
    public void A_cut_customer_whose_body_the_game_ships_joins_the_endless_pool_before_the_draw()
    {
        CutBody marjorie = CutBodies.All.Single(b => b.Name == "Marjorie Cole 2");
        // The global prefab table is swapped for an empty one so that only the body registered
        // below can be found. The held table goes back in finally.
        Fusion.NetworkPrefabTable held = Fusion.NetworkProjectConfig.Global.PrefabTable;
        Fusion.NetworkProjectConfig.Global.PrefabTable = new Fusion.NetworkPrefabTable();
        var body = new GameObject(marjorie.Name).AddComponent<Fusion.NetworkObject>();
        var generation = Stage.Make<EndlessGenerationManager>();
        // The pool starts empty, so any NPC found after GenerateNight came from the cut bodies.
        generation.allRandomSpawningNpcs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Npc>(0);
        try
        {
            // Registers the body under the same two guid parts that the cut body declares.
            Fusion.NetworkProjectConfig.Global.PrefabTable.Add(new Fusion.NetworkObjectGuid(marjorie.Guid0, marjorie.Guid1), body);

            generation.GenerateNight();

            // The NPC must use the registered object's GameObject as its prefab.
            Assert.Contains(generation.allRandomSpawningNpcs, npc => npc.id == "Marjorie Cole 2" && npc.prefab == body.gameObject);
        }
        finally
        {
            Fusion.NetworkProjectConfig.Global.PrefabTable = held;
            UnityEngine.Object.Destroy(body.gameObject);
            UnityEngine.Object.Destroy(generation.gameObject);
        }
    }

    [Fact]
    public void A_story_night_rings_the_phone_with_the_call_its_story_owes()
    {
        // The first wrong number came in on night 5, so the second is pressing by night 9.
        string first = PhoneScripts.FlagKey(SaveManager.CurrentSaveSlot, "WrongNumber");
        // Flag keys include the save slot, and both are deleted in finally so later tests see the
        // same save state.
        string second = PhoneScripts.FlagKey(SaveManager.CurrentSaveSlot, "WrongNumber2");
        PlayerPrefs.SetInt(first, 5);
        CurrentDayManager day = CurrentDayManager.Instance;
        Telephone phone = Telephone.Instance;
        (int night, int saved) = (day.curDay, SaveManager.Instance.curDay);
        // Both day counters are set together, after saving the originals for the finally block.
        SaveManager.Instance.curDay = day.curDay = 9;
        try
        {
            // The last shift ended; night 9 is set up fresh.
            StoreManager.Instance.CompleteDay();
            day.SetUpDay();
            // A fixed beat list replaces whatever SetUpDay queued, so PlayNextOccurence plays from
            // a known position.
            day.listOfOccurrences.Clear();
            foreach (string beat in new[] { "1", "2", "3", "4", "END DAY" }) day.listOfOccurrences.Add(beat);
            day.curOccurrence = 2;

            day.PlayNextOccurence();

            // The owed call shows as whosCalling, and answering must stop the ringing sound.
            Assert.Equal("WrongNumber2", phone.whosCalling);
            phone.Interact(StandInWorld.LocalPlayer);
            Assert.False(EventManager.Instance.phoneRingingSfx.activeSelf);
        }
        finally
        {
            StoreManager.Instance.CompleteDay();
            StoreManager.Instance.alreadyCompleted = false;
            day.listOfOccurrences.Clear();
            day.curOccurrence = 0;
            PlayerPrefs.DeleteKey(first);
            PlayerPrefs.DeleteKey(second);
            (day.curDay, SaveManager.Instance.curDay) = (night, saved);
        }
    }

    [Fact]
    public void The_broken_down_car_holds_its_trap_until_somebody_settles_it_or_it_decides_alone()
    {
        // Both the normal and the solo variety settings are set to Full, so the result does not
        // depend on which one applies. finally returns them to Auto.
        plugin.Set("00 Overtime", "Story Variety", "Full");
        plugin.Set("00 Overtime", "Solo Story Variety", "Full");
        CurrentDayManager day = CurrentDayManager.Instance;
        ChaseWhenNear chase = ChaseWhenNear.Instance;
        (int night, int saved) = (day.curDay, SaveManager.Instance.curDay);
        SaveManager.Instance.curDay = day.curDay = 1;
        // The completed count before the call is kept to tell later whether the call was
        // completed.
        int completed = day.occurrencesCompleted;
        try
        {
            day.SetUpDay();
            Telephone.Instance.Rpc_CarBrokenDownEvent();

            chase.Rpc_StartChase();
            // The roadside call holds the chase, so starting it does not set chasing yet.
            Assert.False(chase.chasing);

            // Steps 3000 frames so the call can resolve on its own without anyone acting.
            Stage.Frames(60 * 50);
            // A trap springs the held chase; a stranded driver or a copy completes the call instead.
            var dealt = typeof(Overtime.Features.Unpredict.RoadsideModule).GetField("_outcome", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            // The outcome is read from the module's private field by reflection, since the test
            // accepts either path and must know which one ran.
            bool trap = (RoadsideOutcome)dealt.GetValue(plugin.Module<Overtime.Features.Unpredict.RoadsideModule>())! == RoadsideOutcome.Trap;
            // Exactly one result holds: a trap starts the chase, and any other outcome adds a
            // completed occurrence.
            Assert.Equal((trap, !trap), (chase.chasing, day.occurrencesCompleted > completed));
        }
        finally
        {
            chase.Rpc_EndChase();
            FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
            plugin.Set("00 Overtime", "Story Variety", "Auto");
            plugin.Set("00 Overtime", "Solo Story Variety", "Auto");
            // The roadside module's PlayerPrefs keys share the OvertimeRoadside. prefix, and the
            // per-night one includes the save slot.
            foreach (string key in new[] { "Dry", "DryBefore", "Counted", "Nights" + SaveManager.CurrentSaveSlot }) PlayerPrefs.DeleteKey("OvertimeRoadside." + key);
            (day.curDay, SaveManager.Instance.curDay) = (night, saved);
        }
    }

    [Fact]
    public void On_full_story_variety_a_nights_numbered_moment_lands_on_another_beat()
    {
        plugin.Set("00 Overtime", "Story Variety", "Full");
        plugin.Set("00 Overtime", "Solo Story Variety", "Full");
        CurrentDayManager day = CurrentDayManager.Instance;
        // A fresh, inactive crawling dentist object is given to the day manager, and the loop
        // below waits for it to become active.
        day.crawlingDentist = new GameObject("Crawling Dentist");
        day.crawlingDentist.SetActive(false);
        (int seed, int dayWas, int saved) = (SaveManager.Instance.seed, day.curDay, SaveManager.Instance.curDay);
        // Seed 0 fixes the beat plan, so the moved beat lands on the same occurrence on every run.
        SaveManager.Instance.seed = 0;
        try
        {
            // The beats are planned once per night; a step on another night first has night 9's planned now.
            foreach (int night in new[] { 8, 9 })
            {
                SaveManager.Instance.curDay = day.curDay = night;
                day.SetUpDay();
                day.listOfOccurrences.Clear();
                // Nine numbered beats before END DAY, with playback starting from occurrence 0.
                foreach (string beat in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "END DAY" }) day.listOfOccurrences.Add(beat);
                day.curOccurrence = 0;
                day.PlayNextOccurence();
            }
            // The crawling dentist the game sends on beat 6 of night 9 comes on beat 7 for this save:
            // the step played from beat 7 leaves the night at 8.
            while (!day.crawlingDentist.activeSelf && day.curOccurrence < 9) day.PlayNextOccurence();

            // The loop also stops at 9, so a dentist that never appears fails this assertion
            // instead of running past the list.
            Assert.Equal(8, day.curOccurrence);
        }
        finally
        {
            // The object the test made is destroyed and the seed and days are restored, so the
            // shared day manager is left as it was found.
            UnityEngine.Object.Destroy(day.crawlingDentist);
            (SaveManager.Instance.seed, day.curDay, SaveManager.Instance.curDay) = (seed, dayWas, saved);
            day.listOfOccurrences.Clear();
            day.curOccurrence = 0;
            plugin.Set("00 Overtime", "Story Variety", "Auto");
            plugin.Set("00 Overtime", "Solo Story Variety", "Auto");
        }
    }
}
