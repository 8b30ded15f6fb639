using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class ContentTests
{
    [Fact]
    public void A_blank_end_of_day_report_row_reads_as_a_placeholder()
    {
        Assert.Equal("Customer 999", JSONAccess.Instance.GetMiscText("EOD Report Names", "999"));
        Assert.Equal("Nothing on file.", JSONAccess.Instance.GetMiscText("EOD Report Descs", "999"));
    }

    [Fact]
    public void A_card_whose_photo_id_is_past_the_counters_photos_goes_up_without_one()
    {
        var record = new JSONAccess.DialogueEntry { name = "Card Test" };
        record.values.Add(new JSONAccess.ValueEntry { key = "PHOTO ID", value = "7" });
        var tables = JSONAccess.Instance._cacheByCategory;
        if (!tables.ContainsKey("ID_DB")) tables["ID_DB"] = new JSONAccess.DialogueData();
        tables["ID_DB"].entries.Add(record);
        TransactionManager counter = TransactionManager.Instance;
        (counter.idPhotos, counter.signatures) = (new(2), new(2));
        try
        {
            counter.SetIDValues("Card Test");
            Assert.Null(counter.idPhoto);
        }
        finally
        {
            tables["ID_DB"].entries.Remove(record);
            (counter.idPhotos, counter.signatures) = (null, null);
        }
    }

    [Fact]
    public void The_packs_rows_join_the_games_table_when_the_game_loads_it()
    {
        // The game's own table as its loader leaves it: the entry the pack adds rows to, in English.
        var names = new JSONAccess.DialogueEntry { name = "EOD Report Names" };
        names.values.Add(new JSONAccess.ValueEntry { key = "1", value = "First customer" });
        var table = new JSONAccess.DialogueData();
        table.entries.Add(names);
        JSONAccess.Instance._cacheByCategory["MISC"] = table;
        JSONAccess.Instance._cachedLanguageByCategory["MISC"] = "ENGLISH";

        JSONAccess.Instance.LoadCategoryFromText("MISC");

        Assert.Equal("Craig Harrelson", JSONAccess.Instance.GetMiscText("EOD Report Names", "206"));
    }

    [Fact]
    public void The_car_outside_remembers_the_lemonade_seller_who_was_shot()
    {
        JSONAccess.Instance._cacheByCategory["DIALOGUE"] = new JSONAccess.DialogueData();
        JSONAccess.Instance._cachedLanguageByCategory["DIALOGUE"] = "ENGLISH";
        JSONAccess.Instance.LoadCategoryFromText("DIALOGUE");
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
        report.npcIcons = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite>(3);

        report.Rpc_ShowNextCharacter(40);

        Assert.Equal(41, report.npcIcons.Length);
    }
}
