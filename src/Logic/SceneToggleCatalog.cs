/*
 * Describes every scene-toggle RPC that a player joining mid-hour might need replayed. Each record
 * holds a one-byte wire Id, the component that owns it, its RPC name, the shape of its arguments
 * and a note of what it does to the scene. Entries 40 to 48 add a sixth value giving the reason
 * they are left out of a replay. The pairs 27/28 and 29/60 each end by naming the other's Id.
 * Callers reach the table by wire Id when reading bytes, or by RPC name when a call is seen, and
 * ArgumentBytes says how many bytes each shape adds after the Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// The scene toggles that can replay when a player joins mid-hour, written down, together with
/// those that are known but never replayed and the reason why.
/// </summary>
public static class SceneToggleCatalog
{
    /// <summary>
    /// Entries are grouped by owner, not sorted by Id, and both Find overloads scan front to back
    /// and take the first match, so a repeated Id or RPC name would leave the later entry
    /// unreachable. Ids must fit in a byte because they travel as one on the wire. The note strings
    /// only describe the effect. Entry 22 is Flag and adds one byte, and entry 26 is IndexAndSpeed
    /// and adds 4 index bytes and 4 speed bytes. A ledger holding just those two encodes as 2 count
    /// bytes + (1 + 1) + (1 + 8) = 13 bytes.
    /// </summary>
    private static readonly SceneToggle[] Toggles =
    {
        new(1, SceneToggleOwner.CurrentDayManager, "Rpc_Day7", SceneToggleArgs.None,
            "camouflagedMonster.SetActive(true)"),
        new(2, SceneToggleOwner.CurrentDayManager, "Rpc_DisableQuotaNote", SceneToggleArgs.None,
            "quotaNote.SetActive(false)"),
        new(3, SceneToggleOwner.CurrentDayManager, "Rpc_Enable10Antlers", SceneToggleArgs.None,
            "tenAntlers.SetActive(true)"),
        new(4, SceneToggleOwner.CurrentDayManager, "Rpc_EnableAmbulance", SceneToggleArgs.None,
            "ambulance.SetActive(true)"),
        new(5, SceneToggleOwner.CurrentDayManager, "Rpc_EnableAnomalyLens", SceneToggleArgs.None,
            "anomalyLens.SetActive(true)"),
        new(6, SceneToggleOwner.CurrentDayManager, "Rpc_EnableBathroomGuy", SceneToggleArgs.None,
            "bathroomGuy.SetActive(true)"),
        new(7, SceneToggleOwner.CurrentDayManager, "Rpc_EnableCrawlingDentist", SceneToggleArgs.None,
            "flickeringLightsAnim.enabled = true unless the player turned flashing off, then crawlingDentist.SetActive(true)"),
        new(8, SceneToggleOwner.CurrentDayManager, "Rpc_EnableCreepyPainting", SceneToggleArgs.None,
            "creepyPainting.SetActive(true)"),
        new(9, SceneToggleOwner.CurrentDayManager, "Rpc_EnableDentistInStorage", SceneToggleArgs.None,
            "dentistInStorage.SetActive(true)"),
        new(10, SceneToggleOwner.CurrentDayManager, "Rpc_EnableDentistOnBus", SceneToggleArgs.None,
            "dentistOnBus.SetActive(true)"),
        new(11, SceneToggleOwner.CurrentDayManager, "Rpc_EnableDentistOnRoof", SceneToggleArgs.None,
            "dentistOnRoof.SetActive(true)"),
        new(12, SceneToggleOwner.CurrentDayManager, "Rpc_EnableDoppelDrinkingPetrol", SceneToggleArgs.None,
            "doppelDrinkingPetrol.SetActive(true)"),
        new(13, SceneToggleOwner.CurrentDayManager, "Rpc_RakeGraffiti", SceneToggleArgs.None,
            "every rakeForeverObjects entry SetActive(true)"),
        new(14, SceneToggleOwner.CurrentDayManager, "Rpc_RakeIntro", SceneToggleArgs.None,
            "every rakeIntroObjects entry SetActive(true)"),
        new(15, SceneToggleOwner.CurrentDayManager, "Rpc_SpawnDentistNearDumpster", SceneToggleArgs.None,
            "night4Dentist.SetActive(true)"),
        new(16, SceneToggleOwner.CurrentDayManager, "Rpc_SpawnRake", SceneToggleArgs.Index,
            "forestRakes[index].SetActive(true)"),
        new(17, SceneToggleOwner.CurrentDayManager, "Rpc_SpawnTruck", SceneToggleArgs.None,
            "truckHolder.SetActive(true)"),
        new(18, SceneToggleOwner.CurrentDayManager, "Rpc_TurnOffDay1Objs", SceneToggleArgs.None,
            "every objsToTurnOffDay1 entry SetActive(false)"),
        new(19, SceneToggleOwner.CurrentDayManager, "Rpc_TurnOffNotDay1Objs", SceneToggleArgs.None,
            "notDay1Events.Invoke(), then every objsToTurnOffAfterDay1 entry SetActive(false)"),
        new(20, SceneToggleOwner.CurrentDayManager, "Rpc_TurnOnAfterCarObjs", SceneToggleArgs.None,
            "gasPump.ChangeInteractableStatus(true), then every objsToTurnOnAfterCars entry SetActive(true)"),
        new(21, SceneToggleOwner.CurrentDayManager, "Rpc_TurnOnBeforeCarObjs", SceneToggleArgs.None,
            "every objsToTurnOnBeforeCars entry SetActive(true)"),
        new(22, SceneToggleOwner.CurrentDayManager, "Rpc_SetEndlessModeForClients", SceneToggleArgs.Flag,
            "endlessMode on the day manager and on the save"),

        new(27, SceneToggleOwner.EventManager, "Rpc_EODBus", SceneToggleArgs.None,
            "the end of day bus SetActive(true) and the EOD Bus objective, all three of its own guards first",
            null, 28),
        new(28, SceneToggleOwner.EventManager, "Rpc_DisableEODBus", SceneToggleArgs.None,
            "the end of day bus SetActive(false)",
            null, 27),
        new(29, SceneToggleOwner.EventManager, "Rpc_FlickeringLightsEvent", SceneToggleArgs.None,
            "AllBrowsingNPCsRunAway, the generator objective, then the flickering lights event SetActive(true)",
            null, 60),
        new(60, SceneToggleOwner.FlickeringLights, "Rpc_FlickSwitch", SceneToggleArgs.None,
            "finished set, storeLights SetActive(true), FinishObjective, the event object off, powerOff false and the smoke off; the door only on the host",
            null, 29),

        new(30, SceneToggleOwner.Computer, "Rpc_TurnOnComputer", SceneToggleArgs.None,
            "computerScreen SetActive(true), then ChangeInteractableStatus(true), which asks the host to confirm the status it already holds"),

        new(31, SceneToggleOwner.CarTutorialManager, "Rpc_TutorialComplete", SceneToggleArgs.None,
            "tutorialComplete, then leaveBTNHolder and tellThemToLeaveHolder SetActive(true)"),

        new(23, SceneToggleOwner.StoreManager, "Rpc_DestroyTutorialStuff", SceneToggleArgs.None,
            "the tutorial props SetActive(false), then Destroy after two seconds"),
        new(24, SceneToggleOwner.StoreManager, "Rpc_DisableDumpsterMonster", SceneToggleArgs.None,
            "the dumpster monster's GameObject SetActive(false)"),
        new(25, SceneToggleOwner.StoreManager, "Rpc_ToggleMultiplayerObjects", SceneToggleArgs.None,
            "SetMultiplayer() on every multiplayerToggleScripts entry"),
        new(26, SceneToggleOwner.StoreManager, "Rpc_EnableForestRakeRpc", SceneToggleArgs.IndexAndSpeed,
            "forestRakes[index].SetActive(true), then its Animator speed"),

        new(40, SceneToggleOwner.CurrentDayManager, "Rpc_EnablePubert", SceneToggleArgs.Index,
            "night 4 turns a prop on, nights 6 and 9 go through FusionNetworkManager.SpawnItem",
            "nights 6 and 9 spawn a networked object, which Fusion already replicates to a joiner"),
        new(41, SceneToggleOwner.CurrentDayManager, "Rpc_NuisanceEvent", SceneToggleArgs.None,
            "SpawnNuisanceNPC, then a run of Invoke calls half a second apart",
            "it spawns customers and schedules timed work, so a second run would double the night"),
        new(42, SceneToggleOwner.CurrentDayManager, "Rpc_ScaryTruck", SceneToggleArgs.None,
            "Rpc_SpawnTruck, then the truck's own scare flag",
            "it calls another RPC, which a guest is not allowed to send. The truck itself arrives on its own id"),
        new(43, SceneToggleOwner.CurrentDayManager, "Rpc_PurchaseTrapsHint", SceneToggleArgs.None,
            "AddHint then NextHint",
            "a hint is a prompt that has already been and gone, not scene state"),
        new(44, SceneToggleOwner.StoreManager, "Rpc_StartHazardLights", SceneToggleArgs.None,
            "the forest gates, the hunt tooltip, huntHappened, and a hunt counter",
            "it calls another RPC and moves a counter, so a second run would count the hunt twice"),
        new(45, SceneToggleOwner.EventManager, "Rpc_EODFakeBus", SceneToggleArgs.None,
            "the fake bus SetActive(true) and the EOD Bus objective",
            "the chase turns the fake bus into the real one, and a replay after that would park a second bus outside"),
        new(46, SceneToggleOwner.CarTutorialManager, "Rpc_AskToHelp", SceneToggleArgs.None,
            "a ticked checkbox and one more objective done, then the completion once all three are in",
            "it is checkbox art, and it asks the host to complete the tutorial again. The completion itself replays"),
        new(47, SceneToggleOwner.CarTutorialManager, "Rpc_SearchedCarWithFlashlight", SceneToggleArgs.None,
            "a ticked checkbox and one more objective done, then the completion once all three are in",
            "it is checkbox art, and it asks the host to complete the tutorial again. The completion itself replays"),
        new(48, SceneToggleOwner.CarTutorialManager, "Rpc_SearchLicensePlate", SceneToggleArgs.None,
            "a ticked checkbox and one more objective done, then the completion once all three are in",
            "it is checkbox art, and it asks the host to complete the tutorial again. The completion itself replays"),
    };

    /// <summary>
    /// Exposes the whole table, replayable or not, in declaration order, handing out the backing
    /// array typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<SceneToggle> All => Toggles;

    /// <summary>
    /// A deferred LINQ filter, so each enumeration walks the table again. It yields only entries
    /// whose Replayable is true, the same test the ledger applies before it records or decodes an
    /// Id.
    /// </summary>
    public static IEnumerable<SceneToggle> Replayable => Toggles.Where(toggle => toggle.Replayable);

    /// <summary>Looked up by the Id carried on the wire.</summary>
    public static SceneToggle? Find(byte id)
        => Toggles.FirstOrDefault(toggle => toggle.Id == id);

    /// <summary>
    /// Looked up by RPC name. An unknown name comes back null and nothing is recorded for it.
    /// </summary>
    public static SceneToggle? Find(string method)
        => Toggles.FirstOrDefault(toggle => toggle.Method == method);

    /// <summary>Byte count of the arguments for one entry shape.</summary>
    public static int ArgumentBytes(SceneToggleArgs args) => args switch
    {
        SceneToggleArgs.Index => 4,
        SceneToggleArgs.Flag => 1,
        SceneToggleArgs.IndexAndSpeed => 8,
        _ => 0,
    };
}
