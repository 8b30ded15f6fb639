// Stand-in for the game's own classes (Assembly-CSharp): customers, dialogue, NPCs, monsters, pets and cars,
// with only the members the plugin uses. Singletons are set by their constructor.
using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Pathfinding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreBrowseBehaviour : NetworkBehaviour
{
    public bool addToReport, countsAsCustomer = true, forceTalkAtVeryStart, hasPatience, hasStolenItems, hasTransactionCompleteEvent,
        inCar, isDoppelganger, isThief, leaving, overrideDefaultTransactionItems, waitingAtCounter, wanderAroundAimlessly;
    public float curPatience, maxPatience;
    public DialogueInteractable dialogueInteractable;
    public string idDatabaseName, killedIDString;
    public Image patienceBar;
    public GameObject patienceCanvas;

    public bool HasStateAuthority => Object != null && Object.HasStateAuthority;

    public void OnEnable() { }
    public void Rpc_StartPatience(float patience) { hasPatience = true; maxPatience = patience; curPatience = patience; }
    public void Rpc_CancelPatience() => hasPatience = false;
    public void TurnOffInteractable() { }
}

public class RegularBrowsingNPC : NetworkBehaviour
{
    public Hittable hittable;
    public AIPath pathfinder;
    public AIDestinationSetter seeker;
    public Il2CppReferenceArray<GameObject> trashPieces;

    public void DelayedStart() { }
}

public class NuisanceCustomer : NetworkBehaviour
{
    public bool beingANuisance;
    public GameObject curNuisanceObject;

    public void SelectNuisanceType() { }
    public void Rpc_EndNuisance() { beingANuisance = false; curNuisanceObject = null; }
    public void WalkOutOfStore() { }
}

public class DialogueInteractable : NetworkBehaviour
{
    public bool cantQuestionFromComputer, faceNearestPlayer, interacting, nonCustomerDialogueInteractable, replaceInitialDialogueWithForced,
        setNameToRandomSteamUser;
    public string dialogueId, playerName;
    public Transform head;
    public Animator mouthAnim;
    public StoreBrowseBehaviour pathfindScript;

    public void Start() { }
    public void AskQuestion(string question) { }
    public void ExitDialogue() => interacting = false;
    public void CantPause() { PlayerManager local = ClientPlayer.Instance == null ? null : ClientPlayer.Instance.playerMan; if (local != null) local.canPause = false; }
    public void Rpc_SetName(string name) => playerName = name;
    public void Rpc_CMD_StartLerpLookAtTarget(Vector3 target) { }
}

public class Hittable : NetworkBehaviour
{
    public bool alreadySaidShotDialogue, dontPunishForKilling;
    public StoreBrowseBehaviour browseScript;
    public DialogueInteractable dialogueScript;
    public GameObject fireObj;
    public float health = 100f, maxHealth = 100f, timeOnFire;

    public void ChangeHealth(float value) => health = Math.Min(value, maxHealth);
    public void HealFullHealth() => health = maxHealth;
    public void Rpc_CMD_Hit() { }
    public void Rpc_Hit() { }
    public void Rpc_CMD_Die() { }
    public void Rpc_Die() => health = 0f;
}

public class ChaseNearestPlayer : NetworkBehaviour
{
    public bool attacking, chasing, jamGun;
    public float attackRange, runSpeed;
    public Transform nearestPlayer;
    public AIPath pathfinder;
    public AIDestinationSetter seeker;

    public void Start() { }
    public void Update() { }
    public void Rpc_Attack(NetworkObject target) => attacking = true;
    public void Rpc_EndChase() => chasing = false;
    public void Rpc_UpdateNearestPlayer(NetworkObject target) => nearestPlayer = target == null ? null : target.transform;
}

public class ChaseWhenNear : NetworkBehaviour
{
    public static ChaseWhenNear Instance;
    public ChaseWhenNear() => Instance = this;

    public bool chasing;
    public Animator carDisappearAnim;
    public GameObject chaseStartTrigger;
    public Transform spawnChasingNathanPos;

    public void Rpc_StartChase() => chasing = true;
    public void Rpc_EndChase() => chasing = false;
}

public class Enemy : NetworkBehaviour
{
    public void ChaseNonPlayerTarget(Vector3 target) { }
}

public class Cow : NetworkBehaviour
{
    public Animator anim;
    public MaterialFader matFader;
    public AIPath pathfinder;
    public AIDestinationSetter seeker;
    public float speed;

    public void Start() { }
}

public class MaterialFader : MonoBehaviour
{
    public void PlayFadeOut(float seconds) { }
}

public class Pet : NetworkBehaviour
{
    public string petName;
    public TextMeshProUGUI petNameText;

    public void Rpc_SetPetName(string name)
    {
        petName = name;
        if (petNameText != null) petNameText.text = name;
    }
}

public class Spider : NetworkBehaviour
{
    public bool annoyed;

    public void Rpc_Annoyed() => annoyed = true;
}

public class DumpsterMonster : NetworkBehaviour
{
    public static DumpsterMonster Instance;
    public DumpsterMonster() => Instance = this;

    public Il2CppReferenceArray<Transform> positions;

    public void SetPosition(int pos) { }
}

public class FakeBusEvent : NetworkBehaviour
{
    public static FakeBusEvent Instance;
    public FakeBusEvent() => Instance = this;

    public bool alreadyStartedChase;
    public GameObject chasingCreature1;
}

public class Car : NetworkBehaviour
{
    public bool alreadyFaded;
    public AudioSource carEngineRunning;
    public string carLicencePlate, localizedCarLicencePlate;
    public TextMeshProUGUI licensePlate;
    public DialogueInteractable npc;
    public PetrolTank petrolTank;

    public void Start() { }
    public void Rpc_CarDone() { }
}

public class PetrolTank : MonoBehaviour
{
    public GameObject petrolFullSfx;
}

public class LemonadeStand : NetworkBehaviour
{
    public GameObject pubertKilled;

    public void Rpc_EnablePubert(bool killed) { if (pubertKilled != null) pubertKilled.SetActive(killed); }
}

public class StunMine : NetworkBehaviour
{
    public bool caught;
    public GameObject stunWave;

    public void Trap() => caught = true;
}

public class Explosion : MonoBehaviour { }

public class ChangePitchPerLoop : MonoBehaviour { }

public class FlashlightVisible : MonoBehaviour { }
