/*
 * Plays nights through the day manager on the loaded plugin to check story features: a veteran
 * review echo, the endgame's extra scares, a story arc's email, and a stalker that spawns a
 * chaser. Each test moves the day, save day or save slot, calls OnSceneLoadDone to have the night
 * planned, then runs SetUpDay and frames. In finally it sets every changed setting, pref and
 * object back. Shaped builds an object with named empty children, used for the inbox's row and
 * view.
 */
using System.Reflection;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class StoryTests(PluginFixture plugin)
{
    /// <summary>
    /// The four veteran moments that are turned off for the echo test and back on after it.
    /// </summary>
    private static readonly string[] SpeakerMoments = { "Return Visits", "Second Tells", "Family Of The Dead", "Karen Whitfield Returns" };

    [Fact]
    public void A_veteran_review_echo_replaces_a_perfect_review_on_the_night_it_is_chosen()
    {
        // The moments that need a body from the customer pools stay off; the stand-in has none.
        foreach (string other in SpeakerMoments) plugin.Set("47 Veteran Moments", other, "false");
        plugin.Set("00 Overtime", "Veteran Moments", "Often");
        // Veteran moments are for a host who has finished the story, which marks the story played.
        int unlocked = SaveManager.EndlessModeUnlocked;
        // KeepPlayedTo returns an action that restores the played-to mark and its pref; it is
        // called in finally.
        Action playedToBack = plugin.KeepPlayedTo();
        SaveManager.EndlessModeUnlocked = 1;
        CurrentDayManager day = CurrentDayManager.Instance;
        (int dayWas, int saveWas) = (day.curDay, SaveManager.Instance.curDay);
        day.ambulance = new GameObject("Ambulance");
        day.creepyPainting = new GameObject("Painting");
        var shown = new List<int>();
        try
        {
            // Each night from 3 to 12 gets a new plan and one high review, and the row shown is
            // collected.
            for (int night = 3; night <= 12; night++)
            {
                day.curDay = SaveManager.Instance.curDay = night;
                // OnSceneLoadDone comes before SetUpDay each night, which is the order in which
                // these tests have a night planned.
                FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
                day.SetUpDay();
                ReviewsManager.Instance.CreateReview(1, true, "High");
                shown.Add(ReviewsManager.Instance.shownReviewIndex);
            }
        }
        finally
        {
            foreach (string other in SpeakerMoments) plugin.Set("47 Veteran Moments", other, "true");
            plugin.Set("00 Overtime", "Veteran Moments", "Rare");
            SaveManager.EndlessModeUnlocked = unlocked;
            playedToBack();
            (day.curDay, SaveManager.Instance.curDay) = (dayWas, saveWas);
            UnityEngine.Object.Destroy(day.ambulance);
            UnityEngine.Object.Destroy(day.creepyPainting);
        }
        // The assertion sits after the cleanup, so the settings are back whether or not it passes;
        // any night showing row 200 or 201 is enough.
        Assert.Contains(shown, row => row == 200 || row == 201);
    }

    [Fact]
    public void An_endless_night_deep_in_the_run_gets_the_endgames_extra_scares()
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        int slot = SaveManager.CurrentSaveSlot;
        // GameMode 1 for this slot together with day 40 makes an endless night deep in the run;
        // both this key and the slot's endless run key are deleted in finally.
        PlayerPrefs.SetInt("GameMode" + slot, 1);
        int dayWas = day.curDay;
        day.curDay = 40;
        try
        {
            FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
            NightPlan plan = NightPlanModule.PlanFor(day)!;

            // Run night 40 is the top tier: three extra scares on top of a set piece's and the one
            // a dead quiet night may have.
            Assert.InRange(plan.ScareBonus - Math.Max(0, plan.SetPiece?.ScareBonus ?? 0), 3, 4);
        }
        finally
        {
            PlayerPrefs.DeleteKey("GameMode" + slot);
            PlayerPrefs.DeleteKey(slot + "OvertimeEndlessRun");
            day.curDay = dayWas;
            // The night is planned again once curDay is back, so the plan matches the day the
            // other tests see.
            FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
        }
    }

    [Fact]
    public void A_story_arcs_email_lands_in_the_inbox_on_its_night()
    {
        // Nine arcs per save for this test, set back to six in finally.
        plugin.Set("46 Consequences", "Arcs Per Save", "9");
        EmailManager mail = EmailManager.Instance;
        var list = new GameObject("Inbox");
        // The row gets Subject and Sender Name children plus a Button, and the view gets Sender,
        // Subject and Text; each is the only entry in its array.
        GameObject row = Shaped(list, "Row", "Subject", "Sender Name"), view = Shaped(list, "View", "Sender", "Subject", "Text");
        row.AddComponent<Button>();
        mail.inboxEmailsByDay = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject>(new[] { row });
        mail.viewEmailsByDay = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject>(new[] { view });
        CurrentDayManager day = CurrentDayManager.Instance;
        // A slot of its own, so tonight is planned afresh.
        int slot = SaveManager.CurrentSaveSlot;
        (int dayWas, int saveWas) = (day.curDay, SaveManager.Instance.curDay);
        // Slot 7 is kept apart from the slot the other tests use.
        SaveManager.CurrentSaveSlot = 7;
        try
        {
            day.curDay = SaveManager.Instance.curDay = 5;
            FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
            day.SetUpDay();

            // Passes if any child of the inbox has a name starting with "Overtime Mail " and is
            // active itself.
            Assert.Contains(Enumerable.Range(0, list.transform.childCount),
                i => list.transform.GetChild(i).name.StartsWith("Overtime Mail ") && list.transform.GetChild(i).gameObject.activeSelf);
        }
        finally
        {
            SaveManager.CurrentSaveSlot = slot;
            (day.curDay, SaveManager.Instance.curDay) = (dayWas, saveWas);
            plugin.Set("46 Consequences", "Arcs Per Save", "6");
            // Both arrays are cleared before the inbox objects are destroyed.
            mail.inboxEmailsByDay = mail.viewEmailsByDay = null;
            UnityEngine.Object.Destroy(list);
        }
    }

    [Fact]
    public void A_stalker_stands_where_a_player_can_see_it_and_then_comes_after_them()
    {
        // Stalker odds go to 300 for this test and back to 100 in finally.
        plugin.Set("40 Scares", "Stalker Odds", "300");
        SaveManager save = SaveManager.Instance;
        CurrentDayManager day = CurrentDayManager.Instance;
        string met = SaveManager.CurrentSaveSlot + "OvertimeHuntsMet";
        // The save met the spider in its first hunt, on night 2.
        PlayerPrefs.SetString(met, "overtime hunts met\t1\nseed\t" + StoryVarietyModule.SaveSeed(save) + "\nmet\t2\t0\n");
        (int huntsDone, int dayWas, int saveWas) = (save.huntsDone, day.curDay, save.curDay);
        save.huntsDone = 1;
        // Chasers already in the scene are listed, so only new ones are counted and destroyed.
        var before = UnityEngine.Object.FindObjectsOfType<ChaseNearestPlayer>().ToList();
        // A chaser with a network object, the chase component and a GFXHolder child becomes the
        // fake bus's first chasing creature.
        var creature = new GameObject("Chaser");
        creature.AddComponent<Fusion.NetworkObject>();
        creature.AddComponent<ChaseNearestPlayer>();
        new GameObject("GFXHolder").transform.SetParent(creature.transform);
        FakeBusEvent.Instance.chasingCreature1 = creature;
        Transform player = StandInWorld.LocalPlayer.transform;
        StoreTravelPoints.Instance.behindCheckoutPoint = new GameObject("Behind The Counter").transform;
        // The point behind the counter is placed ten units ahead of the player, along its facing.
        StoreTravelPoints.Instance.behindCheckoutPoint.position = player.position + player.forward * 10f;
        day.listOfOccurrences.Clear();
        // Eight CUSTOMER tokens, with curOccurrence set to 8 each night, the same as the list's
        // count.
        for (int i = 0; i < 8; i++) day.listOfOccurrences.Add("CUSTOMER");
        int chasers = before.Count;
        try
        {
            // The stalker's chance on a night is at most 60%, so it is given the three early nights.
            for (int night = 3; night <= 5 && chasers < before.Count + 2; night++)
            {
                day.curDay = save.curDay = night;
                day.curOccurrence = 8;
                FusionNetworkManager.Instance.OnSceneLoadDone(StandInWorld.Runner);
                day.SetUpDay();
                // Each of the 600 frames counts the chasers before it ticks; the night loop stops
                // once there are two more than before.
                Stage.Frames(60 * 10, () => chasers = UnityEngine.Object.FindObjectsOfType<ChaseNearestPlayer>().Length);
            }
            // The chaser the fake bus keeps, and the one spawned from it.
            Assert.Equal(before.Count + 2, chasers);
        }
        finally
        {
            // CompleteDay and then RPC_ResetCompletedDay are called in that order to close the
            // night played here.
            StoreManager.Instance.CompleteDay();
            StoreManager.Instance.RPC_ResetCompletedDay();
            foreach (ChaseNearestPlayer chaser in UnityEngine.Object.FindObjectsOfType<ChaseNearestPlayer>().Except(before))
                UnityEngine.Object.Destroy(chaser.gameObject);
            UnityEngine.Object.Destroy(StoreTravelPoints.Instance.behindCheckoutPoint.gameObject);
            FakeBusEvent.Instance.chasingCreature1 = null;
            day.listOfOccurrences.Clear();
            day.curOccurrence = 0;
            (save.huntsDone, day.curDay, save.curDay) = (huntsDone, dayWas, saveWas);
            PlayerPrefs.DeleteKey(met);
            plugin.Set("40 Scares", "Stalker Odds", "100");
        }
    }

    /// <summary>
    /// Each child is an empty object named as given, parented under the new object, which is itself
    /// parented under parent.
    /// </summary>
    private static GameObject Shaped(GameObject parent, string name, params string[] children)
    {
        var made = new GameObject(name);
        made.transform.SetParent(parent.transform);
        foreach (string child in children) new GameObject(child).transform.SetParent(made.transform);
        return made;
    }
}
