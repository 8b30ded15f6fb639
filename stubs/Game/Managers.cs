// Stand-in for the game's own classes (Assembly-CSharp): the day, store, hunt, save, event, review and
// report managers, with only the members the plugin uses. Singletons are set by their constructor.
using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using G = Il2CppSystem.Collections.Generic;

public class CurrentDayManager : NetworkBehaviour
{
    public static CurrentDayManager Instance;
    public CurrentDayManager() => Instance = this;

    public enum GameDay { Day1, Day13Night = 13 }
    public enum GameMode { GameDayStory, GameDayEndless, GameDayEndlessNightmare }

    public bool _waitingOnNetworkSpawn, alreadySetUpDay, alreadyCausedHunt, endlessMode, processingQueue, startedDay;
    public int curDay, curOccurrence, npcIndex, pendingOccurrences, occurrencesCompleted, carsSpawnedToday;
    public Il2CppReferenceArray<GameObject> allCars, presetDayObjs, randomOccurringDayObjs;
    public G.List<Pet> allPets = new();
    public GameObject ambulance, bathroomGuy, camouflagedMonster, cow, crawlingDentist, creepyPainting, dentistInStorage, dentistOnBus,
        dentistOnRoof, doppelDrinkingPetrol, forestLimbs, night4Dentist, noDayObjsLeft, quotaNote, tenAntlers, todaysDayObjCar,
        todaysDayObjNpc;
    public TextMeshProUGUI computerDateText;
    public EndlessGenerationManager customerGenManager;
    public EventManager eventMan;
    public G.List<string> listOfOccurrences = new();
    public G.List<Npc> todaysNpcs = new();

    public void HuntCaused() => alreadyCausedHunt = true;
    public void SetUpDay() { alreadySetUpDay = true; startedDay = true; }
    // The next of tonight's customers comes in: their prefab, spawned through the network manager.
    public void ActuallySpawnNPC()
    {
        GameObject prefab = todaysNpcs[npcIndex++].prefab;
        FusionNetworkManager.Instance.SpawnItem(prefab.GetComponent<NetworkObject>(), prefab.transform.position, prefab.transform.rotation, null);
    }
    public void SpawnCar() => carsSpawnedToday++;
    public void SpawnThief() { }
    public void PlayNextOccurence() { if (pendingOccurrences > 0) pendingOccurrences--; curOccurrence++; }
    public void CompleteOccurrence() => occurrencesCompleted++;
    public void ActuallyDoEvent() { }
    public void ActuallyDoHunt() => alreadyCausedHunt = true;
    public void Rpc_UpdateCurDayAndOccurrence(int day, int occurrence, bool endless) { curDay = day; curOccurrence = occurrence; endlessMode = endless; }
    public void Rpc_SetEndlessModeForClients(bool endless) => endlessMode = endless;
    public void Rpc_Day7() { }
    public void Rpc_DisableQuotaNote() { }
    public void Rpc_Enable10Antlers() { }
    public void Rpc_EnableAmbulance() { if (ambulance != null) ambulance.SetActive(true); }
    public void Rpc_EnableAnomalyLens() { }
    public void Rpc_EnableBathroomGuy() { if (bathroomGuy != null) bathroomGuy.SetActive(true); }
    public void Rpc_EnableCrawlingDentist() { if (crawlingDentist != null) crawlingDentist.SetActive(true); }
    public void Rpc_EnableCreepyPainting() { if (creepyPainting != null) creepyPainting.SetActive(true); }
    public void Rpc_EnableDentistInStorage() { if (dentistInStorage != null) dentistInStorage.SetActive(true); }
    public void Rpc_EnableDentistOnBus() { if (dentistOnBus != null) dentistOnBus.SetActive(true); }
    public void Rpc_EnableDentistOnRoof() { if (dentistOnRoof != null) dentistOnRoof.SetActive(true); }
    public void Rpc_EnableDoppelDrinkingPetrol() { if (doppelDrinkingPetrol != null) doppelDrinkingPetrol.SetActive(true); }
    public void Rpc_EnablePubert(int day) { }
    public void Rpc_NuisanceEvent() { }
    public void Rpc_PurchaseTrapsHint() { }
    public void Rpc_RakeGraffiti() { }
    public void Rpc_RakeIntro() { }
    public void Rpc_ScaryTruck() { }
    public void Rpc_SpawnDentistNearDumpster() { }
    public void Rpc_SpawnRake(int index) { }
    public void Rpc_SpawnTruck() { }
    public void Rpc_TurnOffDay1Objs() { }
    public void Rpc_TurnOffNotDay1Objs() { }
    public void Rpc_TurnOnAfterCarObjs() { }
    public void Rpc_TurnOnBeforeCarObjs() { }
}

public class StoreManager : NetworkBehaviour
{
    public static StoreManager Instance;
    public StoreManager() => Instance = this;

    public float actualRevenue, showingRevenue, hygiene, stock, storeRating;
    public int secondsLeft, doppelsLetThru, diffusersActivated, amountOfCompletions, curBrowsingNpcIndex, flashlightsOnAmount;
    public bool allowedToSpawnBrowsingNPCs, alreadyCompleted, everyoneCompleted, endOfDayFakeOut, huntHappened, inHunt;
    public AudioSource alertSuccessAudio;
    public G.List<GameObject> allBrowsingNpcs = new(), allNuisanceNpcs = new(), currentNuisanceNPCs = new();
    public G.List<RegularBrowsingNPC> currentBrowsingNPCs = new();
    public G.List<PlayerManager> playerMans = new();
    public G.List<int> forceSpawnQueue = new();
    public G.Queue<string> hintQueue = new();
    public Il2CppReferenceArray<Transform> npcSpawnPoints;
    public TextMeshProUGUI amountToLookAtObjectiveText, explanationText, hintText, objectiveText;
    public GameObject finalSequence, hazardLights, hintCanv, objectiveCanvas, offLights;

    public void AddHint(string key) => hintQueue.Enqueue(key);
    public void NextHint() { if (hintQueue.Count > 0) hintQueue.Dequeue(); }
    public void ChangeRevenue(string text, float money) => actualRevenue += money;
    public void Rpc_ChangeRevenue(float money, string text) => actualRevenue += money;
    public void SetAlert(string id, string key) { }
    // The objective line shows the row's text (the key where the table has no row) and comes up; finishing takes it down.
    public void NewObjective(string id, string key)
    {
        if (objectiveText != null) objectiveText.text = (JSONAccess.Instance == null ? null : JSONAccess.Instance.GetMiscText(id, key)) ?? key;
        if (objectiveCanvas != null) objectiveCanvas.SetActive(true);
    }
    public void FinishObjective() { if (objectiveCanvas != null) objectiveCanvas.SetActive(false); }
    public void CheckForHunt() { }
    public void CheckWhosCompletedDay() => everyoneCompleted = playerMans.Count > 0 && amountOfCompletions >= playerMans.Count;
    public void CompleteDay() => alreadyCompleted = true;
    public void RPC_ResetCompletedDay() { alreadyCompleted = false; everyoneCompleted = false; amountOfCompletions = 0; }
    public void Rpc_CMD_AnotherPlayerCompleted() { amountOfCompletions++; CheckWhosCompletedDay(); }
    public void Rpc_CMD_StartFinalSequence() { }
    public void EndHunt() => inHunt = false;
    public void Rpc_EndHunt() => inHunt = false;
    public void EnterCutscene() { }
    public void ExitCutscene() { }
    public void Rpc_FlashlightToggled(int change) => flashlightsOnAmount += change;
    public void SpawnNuisanceNPC() { }
    public void LoadAllPlayerMansServer() { }
    public void Rpc_DestroyTutorialStuff() { }
    public void Rpc_DisableDumpsterMonster() { }
    public void Rpc_EnableForestRakeRpc(int index, float speed) { }
    public void Rpc_StartHazardLights() { }
    public void Rpc_ToggleMultiplayerObjects() { }
}

public class HuntManager : NetworkBehaviour
{
    public static HuntManager Instance;
    public HuntManager() => Instance = this;

    public G.List<Enemy> allEnemies = new();
    public G.List<GameObject> allEnemyHolders = new();
    public int enemiesSpawned;
    public bool huntInProgress, spiderAlreadyLeft;
    public Il2CppReferenceArray<Transform> huntSpawnPoints;
    public Transform leavePoint;
    public float maxHuntLength;
    public Il2CppStructArray<int> monsterDifficultyPoints, monsterSingleplayerDifficultyPoints;
    public Il2CppReferenceArray<GameObject> monsterObjs;

    // Spawns what the store's force queue holds; the game's own point spend is not stood in for.
    public void SpawnEnemies()
    {
        G.List<int> queue = StoreManager.Instance == null ? null : StoreManager.Instance.forceSpawnQueue;
        for (int i = 0; queue != null && i < queue.Count; i++) SpawnEnemy(queue[i]);
    }
    // The monster of that kind comes in through the network manager on one of the hunt's spawn points (where
    // the prefab stands when there are none), and joins the hunt's lists.
    public void SpawnEnemy(int enemyType)
    {
        GameObject prefab = monsterObjs[enemyType];
        Transform at = huntSpawnPoints == null || huntSpawnPoints.Length == 0 ? prefab.transform : huntSpawnPoints[UnityEngine.Random.Range(0, huntSpawnPoints.Length)];
        NetworkObject made = FusionNetworkManager.Instance.SpawnItem(prefab.GetComponent<NetworkObject>(), at.position, at.rotation, null);
        allEnemyHolders.Add(made.gameObject);
        allEnemies.Add(made.GetComponentInChildren<Enemy>());
        enemiesSpawned++;
    }
    public void CheckEnemiesLeft() { if (allEnemies.Count == 0) huntInProgress = false; }
}

public class SaveManager : NetworkBehaviour
{
    public static SaveManager Instance;
    public SaveManager() => Instance = this;

    public static int CurrentLanguageInt, CurrentSaveSlot, EndlessModeUnlocked;
    public static int GetGameMode(int slot) => PlayerPrefs.GetInt("GameMode" + slot, 0);

    public int curDay, huntsDone, seed;
    public G.List<int> dayObjsSpawnedBefore = new();
    public Il2CppReferenceArray<GameObject> instantiablesAtlas;
    public GameObject ceilingFans;
    public G.List<G.List<int>> inventoryAmounts = new(), inventoryIds = new(), itemStorages = new(), itemStorages2 = new(), trashAmounts = new();
    public G.List<string> npcsKilled = new(), playerIds = new(), spawnedBefore = new();

    public void Save() { }
    public void Rpc_CMD_SetValuesForClients() { }
    public void Rpc_SetValuesForClients() { }
}

public class SaveSystem
{
    public static void SavePlayerPrefs() => PlayerPrefs.Save();
    public static bool TryGetDayAndMoney(int slot, ref int day, ref float money)
    {
        if (!PlayerPrefs.HasKey("Day" + slot)) return false;
        day = PlayerPrefs.GetInt("Day" + slot);
        money = PlayerPrefs.GetFloat("Money" + slot, 0f);
        return true;
    }
    public static void ResetSave(int slot) { PlayerPrefs.DeleteKey("Day" + slot); PlayerPrefs.DeleteKey("Money" + slot); }
}

public class SaveFileManager : MonoBehaviour
{
    public int curSaveFileCreating;
    public Button endlessModeButton, storyModeButton;
    public GameObject lockedEndlessModeObj, selectModeMenu;
    public Il2CppReferenceArray<TextMeshProUGUI> modeTexts;
    public Il2CppReferenceArray<GameObject> saveFileExistsHolders;

    public void CreateNewSave() { }
    public void ConfirmCreateNewSave(bool endlessMode) => PlayerPrefs.SetInt("GameMode" + curSaveFileCreating, endlessMode ? 1 : 0);
    public void LoadAllSaveFileValues() { }
}

public class SaveSnapshotObject : MonoBehaviour
{
    public string associatedString;
}

public class EventManager : NetworkBehaviour
{
    public static EventManager Instance;
    public EventManager() => Instance = this;

    public Il2CppReferenceArray<UnityEvent> eventAtlas;
    public GameObject flickeringLightsEvent, phoneRingingSfx, rat;

    public void SpawnRat() { }
    public void SpawnRoach() { }
    public void Rpc_EODBus() { }
    public void Rpc_DisableEODBus() { }
    public void Rpc_EODFakeBus() { }
    public void Rpc_FlickeringLightsEvent() { }
    public void Rpc_SpawnChasingNathan() { }
    public void Rpc_StartShrineEvent() { }
}

public class ReviewsManager : NetworkBehaviour
{
    public static ReviewsManager Instance;
    public ReviewsManager() => Instance = this;

    public ReviewBar decorBar, hygieneBar, stockBar;
    public float decorPoints, hygienePenalty, overallRating, stockPenalty, targDecorPoints;
    public string lowestRating;
    // The row of the review last put up.
    public int shownReviewIndex;

    public float GetTargDecorPoints() => targDecorPoints;
    public void CreateReview(int reviewIndex, bool perfectReview, string reviewLevel) =>
        Rpc_SpawnReview(perfectReview, reviewIndex, 0, 0, reviewLevel);
    public void Rpc_SpawnReview(bool perfectReview, int reviewIndex, int reviewerNameIndex, int stars_, string reviewLevel)
        => shownReviewIndex = reviewIndex;
    public void CheckReviewScoreHint() { }
    public void UpdateStockPenalty() { }
    public void UpdateReviewUI() { }
}

public class ReviewBar : MonoBehaviour
{
    public float value;
}

public class EndOfDayReport : NetworkBehaviour
{
    public static EndOfDayReport Instance;
    public EndOfDayReport() => Instance = this;

    public bool alreadyCompleted;
    public int amountOfCompletions, playerCount;
    public TextMeshProUGUI amountToLookAtText;
    public GameObject noTickDownObj, quotaMissed, quotaReached;
    public Il2CppReferenceArray<Sprite> npcIcons;

    public void CheckWhosCompletedDay() { if (playerCount > 0 && amountOfCompletions >= playerCount) alreadyCompleted = true; }
    public void Rpc_CMD_AnotherPlayerCompleted() { amountOfCompletions++; CheckWhosCompletedDay(); }
    public void Rpc_UpdatePlayerCount(int count) => playerCount = count;
    public void Rpc_ShowNextCharacter(int id) { }
    public void Rpc_ShowQuota() { }
    public void Rpc_StartCustomerReport() { }
    public void Rpc_CMD_LoadEndScene() { }
    public void Rpc_EnableNextDayBTN() { }
    public void OnDestroy() { }
}

public class EODReportValues : MonoBehaviour
{
    public static EODReportValues Instance;
    public EODReportValues() => Instance = this;

    public int curDay;
    public bool endlessMode;
}

public class EmailManager : NetworkBehaviour
{
    public static EmailManager Instance;
    public EmailManager() => Instance = this;

    public Il2CppReferenceArray<GameObject> inboxEmailsByDay, viewEmailsByDay;
    public GameObject newEmailNotif;

    public void ClickEmail() { if (newEmailNotif != null) newEmailNotif.SetActive(false); }
    public void Rpc_CheckMail() { if (newEmailNotif != null) newEmailNotif.SetActive(true); }
}

public class TransactionManager : NetworkBehaviour
{
    public static TransactionManager Instance;
    public TransactionManager() => Instance = this;

    public int amountOfItemsScanned, amountOfItemsToScan, revenue;
    public bool transactionInProgress;
    public Interactable bell;
    public IDCard card;
    public GameObject cardObj, cardObj_, idCard, notIds, scanBTN;
    public StoreBrowseBehaviour curNpcScript;
    public Il2CppReferenceArray<Sprite> idPhotos, signatures;
    // The photo on the card last put up; none for a photo id of -1.
    public Sprite idPhoto;
    public Collider initialInteractionCollider;
    public G.List<int> itemsToScan = new();
    public CashRegister registerScript;
    public TextMeshProUGUI registerText;

    public void Rpc_StartTransaction(string idDatabaseName, Il2CppStructArray<int> items, StoreBrowseBehaviour npc)
    {
        transactionInProgress = true;
        curNpcScript = npc;
        itemsToScan.Clear();
        if (items != null) foreach (int item in items) itemsToScan.Add(item);
        amountOfItemsToScan = itemsToScan.Count;
        amountOfItemsScanned = 0;
    }
    public void Rpc_CompleteTransaction() { transactionInProgress = false; curNpcScript = null; }
    // Puts the named customer's card up with the photo its record's photo id points at.
    public void SetIDValues(string name)
    {
        int photo = int.Parse(JSONAccess.Instance.GetIDDatabaseText(name, "PHOTO ID"), System.Globalization.CultureInfo.InvariantCulture);
        idPhoto = photo < 0 ? null : idPhotos[photo];
    }
}

public class CashRegister : MonoBehaviour
{
    public bool canCompleteTransaction;
}

public class PurchaseManager : NetworkBehaviour
{
    public static PurchaseManager Instance;
    public PurchaseManager() => Instance = this;

    public bool activated;
    public TextMeshProUGUI infoText;

    public void HoverInfo(string item) { }
    public void Rpc_CMD_PurchaseObj(float cost) { }
}

public class PurchaseNode : MonoBehaviour
{
    public float cost;
}

public class NuisanceCustomerManager : NetworkBehaviour
{
    public static NuisanceCustomerManager Instance;
    public NuisanceCustomerManager() => Instance = this;

    public Il2CppStringArray nuisanceAnimations;
    public G.List<int> nuisancesAlreadyBeingDone = new();
}

public class EndlessGenerationManager : NetworkBehaviour
{
    public Il2CppReferenceArray<Npc> allRandomSpawningNpcs, endlessGenSpawningNpcs;
    public int curDifficulty;

    public G.List<Npc> GenerateNight()
    {
        var night = new G.List<Npc>();
        if (endlessGenSpawningNpcs != null) foreach (Npc npc in endlessGenSpawningNpcs) night.Add(npc);
        return night;
    }
}

public class Npc : ScriptableObject
{
    public string id;
    public GameObject prefab;
    public bool isDoppelganger;
    public int difficulty, entertainment, onlySpawnAfterThisDay, onlySpawnBeforeThisDay, alwaysOnlySpawnOnThisDay, alwaysOnlySpawnOnThisIndex;
    public float extraTimeBeforeSpawn;
    public Il2CppStringArray mustBeAliveToSpawn, mustHaveSpawnedBefore;
}

public class DayObjectManager : MonoBehaviour
{
    public bool spawnsCar, spawnsNpc;
    public GameObject carToSpawn, npcToSpawn;
    public int minIndexToSpawn, maxIndexToSpawn;
}

public class TutorialManager : NetworkBehaviour
{
    public static TutorialManager Instance;
    public TutorialManager() => Instance = this;

    public bool alreadyDone, finishedObjectives;
    public int objectiveIndex;
    public Il2CppReferenceArray<GameObject> tutorialObjects;
}

public class DialogueTutorialManager : NetworkBehaviour
{
    public static DialogueTutorialManager Instance;
    public DialogueTutorialManager() => Instance = this;

    public bool alreadyDone, scannedID_, questionedOccupation_, questionedAppearance_;
    public int amountOfObjectivesDone;
    public TextMeshProUGUI amountCompleted;

    public void CompletedTransaction() => amountOfObjectivesDone++;
    public void Rpc_CMD_ScannedID() { scannedID_ = true; amountOfObjectivesDone++; }
    public void Rpc_CMD_QuestionedOccupation() { questionedOccupation_ = true; amountOfObjectivesDone++; }
    public void Rpc_CMD_QuestionedAppearance() { questionedAppearance_ = true; amountOfObjectivesDone++; }
}

public class CarTutorialManager : NetworkBehaviour
{
    public static CarTutorialManager Instance;
    public CarTutorialManager() => Instance = this;

    public bool askedToHelp_, searchedCarWithFlashlight_, searchedLicensePlate_, tutorialComplete;

    public void Rpc_CMD_AskToHelp() => askedToHelp_ = true;
    public void Rpc_CMD_SearchedCarWithFlashlight() => searchedCarWithFlashlight_ = true;
    public void Rpc_CMD_SearchLicensePlate() => searchedLicensePlate_ = true;
    public void Rpc_AskToHelp() => askedToHelp_ = true;
    public void Rpc_SearchedCarWithFlashlight() => searchedCarWithFlashlight_ = true;
    public void Rpc_SearchLicensePlate() => searchedLicensePlate_ = true;
    public void Rpc_TutorialComplete() => tutorialComplete = true;
}

public class CameraManager : MonoBehaviour
{
    public static CameraManager Instance;
    public CameraManager() => Instance = this;

    public GameObject activeCamera;

    public void Awake() { }
    public void SetActiveCamera(GameObject camera)
    {
        DisableActiveCamera();
        activeCamera = camera;
        if (camera != null) camera.SetActive(true);
    }
    public void DisableActiveCamera() { if (activeCamera != null) activeCamera.SetActive(false); }
}

public class ShelfManager : NetworkBehaviour
{
    public int amountOfItems;
    public Transform primaryPos, secondaryPos;
    public Il2CppReferenceArray<GameObject> productObjs;
    public G.Queue<GameObject> productsQueue = new();
    public Il2CppReferenceArray<ShelfItemManager> shelfItemManagers;

    public void InitObjectQueue() { }
    public void CompleteItem() => amountOfItems++;
    public void RemoveRandomItems(int amount) => amountOfItems = Math.Max(0, amountOfItems - amount);
}

public class ShelfItemManager : NetworkBehaviour
{
    public int amountOfProducts, itemIndex;
    public ShelfManager shelfMan;

    public void ServerRemoveItem() { if (amountOfProducts > 0) amountOfProducts--; }
    public void Rpc_ReloadItems() { }
}

public class Shelves : MonoBehaviour
{
    public static Shelves Instance;
    public Shelves() => Instance = this;

    public Il2CppReferenceArray<RestockShelf> restockShelves;
}

public class RestockShelf : NetworkBehaviour
{
    public PlayerManager curPlayerMan;
    public bool finishingCutscene, interacting;
    public int productsOnShelf, maxProductsOnShelf;
    public ShelfManager shelfMan;

    public void StopInteract() { interacting = false; curPlayerMan = null; }
}

public class StoreTravelPoints : MonoBehaviour
{
    public static StoreTravelPoints Instance;
    public StoreTravelPoints() => Instance = this;

    public Transform behindCheckoutPoint;
    public Il2CppReferenceArray<Transform> forestRakeExitPoints, targPoints;
}

public class CheatsMenu : NetworkBehaviour
{
    public GameObject cheatsMenu;

    public void Rpc_SpawnCow() { }
    public void Rpc_CMD_AddMonsterToSpawnQueue() { }
    public void Rpc_CMD_ChangeMoney() { }
    public void Rpc_CMD_ChangeSpeed() { }
    public void Rpc_CMD_SkipToCertainDay() { }
    public void Rpc_CMD_SkipToNextDay() { }
    public void Rpc_CMD_SpawnCow() { }
    public void Rpc_CMD_SpawnCustomer() { }
    public void Rpc_CMD_StartHunt() { }
}

public class SpinWheelManager : NetworkBehaviour
{
    public bool spinning;

    public void Rpc_Spin() { }
    public void Rpc_SpawnToken() { }
}

public class UIDService : Il2CppSystem.Object
{
    public static UIDService Instance;
}
