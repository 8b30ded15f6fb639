/*
 * Drives the game's review, night event and hunt code on the loaded plugin and checks what the
 * plugin's modules change in it: which perfect review rows are drawn, a reprised beat firing from
 * the event atlas, and a harmless sighting that turns into a hunt. Each test sets up a save slot,
 * prefs keys or scene objects of its own, then puts them back in finally so the shared world and
 * prefs are left as they were. PerfectReviews asks the reviews manager for many perfect reviews
 * and gathers the row each one shows.
 */
using Overtime.Features.Events;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Features.Unpredict;
using Overtime.Host;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class ReviewsAndEventsTests(PluginFixture plugin)
{
    [Fact]
    public void Perfect_reviews_are_drawn_from_every_row_the_board_holds()
    {
        // The board the game loaded at its start holds, with the pack merged in, perfect rows past the ones the
        // game's own roll reaches.
        List<int> shown = PerfectReviews(200);

        // Any one of the 200 draws landing from PerfectReach + 1 to PerfectReach + 12 is enough;
        // not every such row has to appear.
        Assert.Contains(shown, row => row > ContentIntegrity.PerfectReach && row <= ContentIntegrity.PerfectReach + 12);
    }

    [Fact]
    public void A_perfect_review_is_now_and_then_about_a_customer_this_save_had_in()
    {
        // A save of its own, so the customers it met are read from its record: Craig Harrelson came in on night 3.
        int slot = SaveManager.CurrentSaveSlot;
        // Slot 5 keeps the prefs keys prefixed with 5, apart from the slot the other tests use.
        SaveManager.CurrentSaveSlot = 5;
        // used is the flag key for row 160 on slot 5, which the test expects to read 1 once that
        // review has been shown.
        string met = "5OvertimePackCustomersMet", used = NamedReviews.FlagKey(5, 160);
        // The record is tab-separated text whose seed line is built from SaveSeed for this save.
        PlayerPrefs.SetString(met, "overtime met\t1\nseed\t" + StoryVarietyModule.SaveSeed(SaveManager.Instance) + "\nnight\t3\t206\n");
        try
        {
            List<int> shown = PerfectReviews(400);

            // Exactly one of the 400 draws may be row 160, and the flag must be set to 1 after it.
            Assert.Single(shown, row => row == 160);
            Assert.Equal(1, PlayerPrefs.GetInt(used, 0));
        }
        finally
        {
            SaveManager.CurrentSaveSlot = slot;
            PlayerPrefs.DeleteKey(met);
            PlayerPrefs.DeleteKey(used);
        }
    }

    [Fact]
    public void An_earlier_nights_beat_placed_into_the_night_plays_when_its_token_falls_due()
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        // fired starts at int.MinValue, which no slot index can equal, so an event that never
        // fires fails the final assertion.
        int was = day.curDay, fired = int.MinValue;
        var atlas = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEvent>(10);
        for (int slot = 0; slot < atlas.Length; slot++)
        {
            // The slot is copied because a for loop shares one variable across passes; without the
            // copy every listener would record the loop's final value, 10.
            int each = slot;
            atlas[slot] = new UnityEvent();
            atlas[slot].AddListener(() => fired = each);
        }
        // The day manager is pointed at the event manager and this atlas, so the event run below
        // reaches these listeners.
        day.eventMan = EventManager.Instance;
        day.eventMan.eventAtlas = atlas;
        // The phone is free tonight, for a beat that rings it.
        Telephone phone = Telephone.Instance;
        // The phone's state is kept here and restored in finally.
        var line = (phone.telephoneDone, phone.whosCalling);
        (phone.telephoneDone, phone.whosCalling) = (false, null);
        try
        {
            // The first night from the third on whose plan brings an earlier night's beat back.
            int placed = -1;
            // Nights 3 to 12 are tried in turn, stopping at the first that gives a placed index;
            // placed stays -1 if none does.
            for (int night = 3; placed < 0 && night < 13; night++)
            {
                (day.curDay, day.curOccurrence) = (night, 0);
                // Each night gets a fresh list of the same seven tokens, so SetUpDay plans from
                // the same shape every time.
                day.listOfOccurrences = new Il2CppSystem.Collections.Generic.List<string>();
                foreach (string token in new[] { "NPC", "NPC", "EVENT", "NPC", "NPC", "NPC", "END DAY" }) day.listOfOccurrences.Add(token);
                day.SetUpDay();
                // Only a night without a set piece is searched; FirstOrDefault with -1 gives the
                // first index Placed reports, or -1 if there is none.
                if (NightPlanModule.PlanFor(day)!.SetPiece == null)
                    placed = Enumerable.Range(0, day.listOfOccurrences.Count).FirstOrDefault(i => EventRollerModule.Placed(day, i), -1);
            }
            // curOccurrence is set one past the placed index before the event runs; with placed at
            // 2 it becomes 3.
            day.curOccurrence = placed + 1;

            day.ActuallyDoEvent();

            // The listener that fired must be the plan's RepriseSlot.
            Assert.Equal(NightPlanModule.PlanFor(day)!.RepriseSlot, fired);
        }
        finally
        {
            int slot = NightPlanModule.PlanFor(day)!.RepriseSlot;
            // The reprise key for the slot and its ".before" copy are deleted so this beat's
            // record does not carry into other tests.
            PlayerPrefs.DeleteKey(NightPlanModule.RepriseKey(slot));
            PlayerPrefs.DeleteKey(NightPlanModule.RepriseKey(slot) + ".before");
            (day.eventMan.eventAtlas, day.eventMan, day.curDay, day.curOccurrence) = (null, null, was, 0);
            (phone.telephoneDone, phone.whosCalling) = line;
            day.listOfOccurrences = new Il2CppSystem.Collections.Generic.List<string>();
        }
    }

    [Fact]
    public void A_harmless_sighting_in_view_after_the_first_hunt_may_turn_and_the_lights_near_it_fail_first()
    {
        // A save of its own that met its first monster on night 1 and has seen the demented and the jack in the box.
        (int slot, int hunts) = (SaveManager.CurrentSaveSlot, SaveManager.Instance.huntsDone);
        (SaveManager.CurrentSaveSlot, SaveManager.Instance.huntsDone) = (6, 1);
        // A record decoded from empty text, begun with this save's seed and one met pair, is
        // stored under MetKey(6).
        var record = HuntsMet.Decode(string.Empty);
        record.Begin(StoryVarietyModule.SaveSeed(SaveManager.Instance), new[] { (1, 0) });
        PlayerPrefs.SetString(UnpredictHuntModule.MetKey(6), record.Encode());
        PlayerPrefs.SetInt("6SpawnedDemented", 1);
        PlayerPrefs.SetInt("6SpawnedJackInTheBox", 1);
        // Turn odds go from 100, the value restored in finally, to 300 for this test.
        plugin.Set("40 Scares", "Harmless Turn Odds", "300");
        // The player looks across the store at where the beings come up, under a light.
        Transform player = StandInWorld.LocalPlayer.transform;
        Vector3 stood = player.position;
        // The player stands ten units back along z from the origin, and the light sits three units
        // up over the origin.
        player.position = new Vector3(0, 0, -10);
        var light = new GameObject("Light").AddComponent<Light>();
        light.transform.position = new Vector3(0, 3, 0);
        CurrentDayManager day = CurrentDayManager.Instance;
        var was = (day.curDay, day.ambulance, day.bathroomGuy, day.crawlingDentist, day.dentistInStorage, day.dentistOnBus, day.dentistOnRoof);
        // Six empty objects take the places of the day manager's six being fields, which the
        // enable RPCs below act on.
        GameObject[] beings = Enumerable.Range(0, 6).Select(i => new GameObject("Being " + i)).ToArray();
        (day.ambulance, day.bathroomGuy, day.crawlingDentist, day.dentistInStorage, day.dentistOnBus, day.dentistOnRoof) =
            (beings[0], beings[1], beings[2], beings[3], beings[4], beings[5]);
        try
        {
            // Nights 2 to 12 are tried, each for up to 180 frames (60 * 3); both loops stop at the
            // first frame the light is off.
            for (day.curDay = 2; day.curDay <= 12 && light.enabled; day.curDay++)
            {
                day.SetUpDay();
                // Every being is switched off first, so each night's enable calls start from the
                // same state.
                foreach (GameObject being in beings) being.SetActive(false);
                day.Rpc_EnableAmbulance(); day.Rpc_EnableBathroomGuy(); day.Rpc_EnableCrawlingDentist();
                day.Rpc_EnableDentistInStorage(); day.Rpc_EnableDentistOnBus(); day.Rpc_EnableDentistOnRoof();
                for (int frame = 0; frame < 60 * 3 && light.enabled; frame++) Stage.Frames(1);
            }

            // The light must have gone out; after 180 more frames, exactly one enemy must be in
            // the hunt manager's list.
            Assert.False(light.enabled);
            Stage.Frames(60 * 3);
            Assert.Single(HuntManager.Instance.allEnemies);
        }
        finally
        {
            // Every enemy holder is destroyed, and 300 frames run before the day's fields are put
            // back.
            foreach (GameObject monster in HuntManager.Instance.allEnemyHolders) UnityEngine.Object.Destroy(monster);
            Stage.Frames(60 * 5);
            (day.curDay, day.ambulance, day.bathroomGuy, day.crawlingDentist, day.dentistInStorage, day.dentistOnBus, day.dentistOnRoof) = was;
            foreach (GameObject being in beings.Append(light.gameObject)) UnityEngine.Object.Destroy(being);
            (player.position, SaveManager.CurrentSaveSlot, SaveManager.Instance.huntsDone) = (stood, slot, hunts);
            plugin.Set("40 Scares", "Harmless Turn Odds", "100");
            foreach (string key in new[] { UnpredictHuntModule.MetKey(6), "6SpawnedDemented", "6SpawnedJackInTheBox" }) PlayerPrefs.DeleteKey(key);
        }
    }

    /// <summary>The rows of this many perfect reviews the game draws row 5 for, as they go up.</summary>
    private static List<int> PerfectReviews(int count)
    {
        // Each of the count calls reads shownReviewIndex right after CreateReview, so the list
        // holds one row per review in order; ToList runs the lazy Select at once.
        ReviewsManager reviews = ReviewsManager.Instance;
        return Enumerable.Range(0, count).Select(_ =>
        {
            reviews.CreateReview(5, true, "Perfect");
            return reviews.shownReviewIndex;
        }).ToList();
    }
}
