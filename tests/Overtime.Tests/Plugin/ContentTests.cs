/*
 * Checks that content the mod adds reaches the running game: text-table rows, ID cards, the
 * objective line, a swapped dialogue id and report portraits. Each test works directly on the
 * game's shared singletons. The Plugin collection keeps these tests from running at the same time.
 * Several tests put the values they replace back, either before asserting or in a finally block.
 */
using Overtime.Features.CutContent;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class ContentTests
{
    [Fact]
    public void A_blank_end_of_day_report_row_reads_as_a_placeholder()
    {
        // A row id with no entry in either table is expected to read back as a filled-in
        // placeholder, not an empty string; the name keeps the row id, so row 999 reads Customer
        // 999.
        Assert.Equal("Customer 999", JSONAccess.Instance.GetMiscText("EOD Report Names", "999"));
        Assert.Equal("Nothing on file.", JSONAccess.Instance.GetMiscText("EOD Report Descs", "999"));
    }

    [Fact]
    public void A_card_whose_photo_id_is_past_the_counters_photos_goes_up_without_one()
    {
        // A throwaway ID record whose PHOTO ID of 7 lies beyond the photo list the counter is
        // given below.
        var record = new JSONAccess.DialogueEntry { name = "Card Test" };
        record.values.Add(new JSONAccess.ValueEntry { key = "PHOTO ID", value = "7" });
        var tables = JSONAccess.Instance._cacheByCategory;
        // The record goes straight into the cached ID_DB table so SetIDValues can find it by name;
        // the finally block takes it out again so later lookups don't see it.
        tables["ID_DB"].entries.Add(record);
        TransactionManager counter = TransactionManager.Instance;
        (counter.idPhotos, counter.signatures) = (new(2), new(2));
        try
        {
            counter.SetIDValues("Card Test");
            // The card is still set up, just without a photo: idPhoto stays null and the call must
            // not throw on the out-of-range photo id.
            Assert.Null(counter.idPhoto);
        }
        finally
        {
            tables["ID_DB"].entries.Remove(record);
            (counter.idPhotos, counter.signatures) = (null, null);
        }
    }

    [Fact]
    public void The_packs_rows_join_the_tables_the_game_loads_at_its_start()
    {
        // A row from the mod's pack must read back from the same table as the game's own rows, and
        // the content health check must pass; WhyNot supplies the failure message.
        Assert.Equal("Craig Harrelson", JSONAccess.Instance.GetMiscText("EOD Report Names", "206"));
        Assert.True(ContentHealth.Current.Healthy, ContentHealth.Current.WhyNot());
    }

    [Fact]
    public void The_managers_owed_call_names_the_customer_it_picked()
    {
        // Fill must report success; Restore runs before the assert, so a failing assert does not
        // leave the customer's name in the dialogue table.
        Assert.True(NamedCallText.Fill("Grace Wong"));
        string line = JSONAccess.Instance.Lookup("DIALOGUE", "ManagerOwed", "ChatDialogue2");
        NamedCallText.Restore();
        Assert.Contains("Grace Wong", line);
    }

    [Fact]
    public void A_store_order_is_said_on_the_objective_line()
    {
        StoreManager store = StoreManager.Instance;
        var was = (store.objectiveCanvas, store.objectiveText);
        store.objectiveCanvas = new GameObject("Objective Canvas");
        store.objectiveCanvas.SetActive(false);
        store.objectiveText = new GameObject("Objective").AddComponent<TMPro.TextMeshProUGUI>();

        // The offered order notice is shown over later frames, so five frames run before the
        // objective text is read.
        ObjectiveLineModule.Offer(new LineNotice("a test order", LineSource.Order, "Stock 12 items."));
        Stage.Frames(5);
        string said = store.objectiveText.text;
        ObjectiveLineModule.EndOfNight();
        UnityEngine.Object.Destroy(store.objectiveCanvas);
        UnityEngine.Object.Destroy(store.objectiveText.gameObject);
        (store.objectiveCanvas, store.objectiveText) = was;
        Assert.Equal("Stock 12 items.", said);
    }

    [Fact]
    public void The_car_outside_remembers_the_lemonade_seller_who_was_shot()
    {
        // The car sits under the stand's pubertKilled object with dialogue id 114; enabling that
        // branch is expected to switch the car's id to NorbertReturns.
        var stand = Stage.Make<LemonadeStand>();
        stand.pubertKilled = new GameObject("Killed");
        var car = new GameObject("Car").AddComponent<DialogueInteractable>();
        car.transform.SetParent(stand.pubertKilled.transform);
        car.dialogueId = "114";

        stand.Rpc_EnablePubert(true);

        Assert.Equal("NorbertReturns", car.dialogueId);
    }

    [Fact]
    public void A_report_row_past_the_games_portraits_gets_a_slot_before_it_shows()
    {
        EndOfDayReport report = EndOfDayReport.Instance;
        // Only three portrait slots exist, so row 40 is past the end; showing it must grow the
        // array to 41, enough for indices 0 through 40.
        report.npcIcons = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite>(3);

        report.Rpc_ShowNextCharacter(40);

        Assert.Equal(41, report.npcIcons.Length);
    }
}
