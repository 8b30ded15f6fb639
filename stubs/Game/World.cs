// Stand-in for the game's own classes (Assembly-CSharp): interactables, doors, props, set pieces and
// countdowns in the store, with only the members the plugin uses. Singletons are set by their constructor.
using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Obi;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Interactable : NetworkBehaviour
{
    public bool boardedUp, interactable = true, RequiresAllPlayersLookAt;
    public UnityEvent interactEvent = new(), localOnlyInteractEvent = new();
    public AudioSource interactSFX;
    public Animator interactAnim;

    public void ChangeInteractableStatusLocalOnly(bool status) => interactable = status;
    public virtual void Rpc_CMD_Interact(PlayerRef player) => Rpc_Interact(player);
    // A Fusion RPC: called here (not received, InvokeRpc) it goes out through the runner, and runs here as well.
    public virtual unsafe void Rpc_Interact(PlayerRef player)
    {
        if (!InvokeRpc && Runner != null)
        {
            SimulationMessage message = default;
            Runner.SendRpc(&message);
        }
        interactEvent?.Invoke();
    }
}

public class IDCard : Interactable
{
    public bool _hasCompleted, _hasSpawnedSequence, interacting, isTutorialCheckoutNote;
    public NetworkArray<PlayerRef> AmountOfHits;
    public PlayerManager curPlayerMan;
    public string dbName;
    public float extraTimeBeforeFirstOccurrence;
    public Image signature;

    public void Start() { }
    public int HitCount()
    {
        int count = 0;
        for (int i = 0; i < AmountOfHits.Length; i++) if (AmountOfHits.Get(i) != PlayerRef.None) count++;
        return count;
    }
    public void ScanID() { }
    public void ScanID(string name) => dbName = name;
    public void StopInteract() { interacting = false; curPlayerMan = null; }
    public override void Rpc_Interact(PlayerRef player) => base.Rpc_Interact(player);
}

public class PickupObject : Interactable
{
    public int objectIndex;

    public override void Rpc_Interact(PlayerRef player) => base.Rpc_Interact(player);
}

public class GeneratorSwitch : Interactable
{
    public bool powerOff;
}

public class GunCase : NetworkBehaviour
{
    public void Rpc_Interact(PlayerRef playerRef) { }
}

public class Trash : NetworkBehaviour
{
    public void OnEnable() { }
    public void Rpc_Interact(PlayerRef player) { }
}

public class Vent : NetworkBehaviour
{
    public void Rpc_Interact(PlayerRef player) { }
}

public class Telephone : NetworkBehaviour
{
    public static Telephone Instance;
    public Telephone() => Instance = this;

    public GameObject carBrokenDown;
    public int curChatIndex;
    public Outline outline;
    public bool telephoneDone;
    public string whosCalling;

    public void Interact(PlayerManager playerMan) => Rpc_CMD_Interact(playerMan);
    public void Rpc_CMD_Interact(PlayerManager playerMan) => Rpc_ActuallyInteract();
    // Answering stops the ringing.
    public void Rpc_ActuallyInteract()
    {
        if (EventManager.Instance != null && EventManager.Instance.phoneRingingSfx != null) EventManager.Instance.phoneRingingSfx.SetActive(false);
        RunDialogue();
    }
    public void RunDialogue() => curChatIndex++;
    public void Rpc_CarBrokenDownEvent() { if (carBrokenDown != null) carBrokenDown.SetActive(true); }
    public void Rpc_CMD_PlayTelephoneChatterAudio() => Rpc_ActuallyPlayTelephoneChatterAudio();
    public void Rpc_ActuallyPlayTelephoneChatterAudio() { }
}

public class Computer : NetworkBehaviour
{
    public static Computer Instance;
    public Computer() => Instance = this;

    public string curDBName;
    public GameObject descButton, personWindow;
    public Transform descScrollRect;
    public DialogueInteractable dialogueScript;
    public TextMeshProUGUI dobText;
    public bool interacting, npcAtCounter;
    public bool Interacting => interacting;

    public void ClickResult(string index) => curDBName = index;
    public void Rpc_ClickResult() { }
    public void SetIDValues() { }
    public void LeaveComputerImmediate() => interacting = false;
    public void Rpc_TurnOnComputer() { }
}

public class CarComputer : NetworkBehaviour
{
    public bool interacting;

    public void Interact(PlayerManager playerMan) => interacting = true;
    public void StopInteract() => interacting = false;
}

public class Barricade : NetworkBehaviour
{
    public GameObject barricade;
    public Interactable door;
    public EntryDoor entryDoor;
    public Hittable hittable;
    public Animator doorAnim;

    public void Rpc_CMD_Place() { if (barricade != null) barricade.SetActive(true); }
}

public class EntryDoor : NetworkBehaviour
{
    public bool canEnter;

    public void AllowEnter() => canEnter = true;
}

public class CanEnterDoor : MonoBehaviour
{
    public Enemy enemy;

    public void OnTriggerEnter(Collider other) { }
}

public class AStarDoorGraphUpdater : MonoBehaviour
{
    public bool open;

    public void SetDoorOpen(bool open) => this.open = open;
}

public class DecorObject : NetworkBehaviour
{
    public void IncreaseParticles() { }
    public void DecreaseParticles() { }
}

public class CreatingPoster : NetworkBehaviour
{
    public bool creatingCurrently;
    public PlayerManager curPlayerMan;
    public Il2CppReferenceArray<TextMeshProUGUI> finalTexts;
    public GameObject pickupObj;
    public MeshRenderer posterMesh;
    public Il2CppReferenceArray<Material> posterStyles;
    public SaveSnapshotObject saveSnapshotObj;

    public void CancelCreating() => creatingCurrently = false;
    public void Rpc_LoadPoster(string saved) { if (saveSnapshotObj != null) saveSnapshotObj.associatedString = saved; }
}

public class Shrine : NetworkBehaviour
{
    public float fillAmount;
    public GameObject filledBucket;
    public Transform filledBucketSpawnPoint;
    public Il2CppReferenceArray<GameObject> fillUpObjs;

    public void Rpc_FillUp() => fillAmount++;
}

public class ShrineEvent : NetworkBehaviour
{
    public GameObject forestObjects;
}

public class FlickeringLightsEvent : NetworkBehaviour
{
    public bool finished, switchedOn;
    public GameObject genSmokeParticles;

    public void Rpc_FlickSwitch() => switchedOn = !switchedOn;
}

public class RatCountdown : MonoBehaviour
{
    public bool gotObjective;
    public float secondsRemaining;
    public TextMeshProUGUI timeRemaining;

    public void FixedUpdate() { if (secondsRemaining >= 0f) secondsRemaining -= Time.deltaTime; }
}

public class RoachCountdown : MonoBehaviour
{
    public bool gotObjective;
    public float secondsRemaining;
    public TextMeshProUGUI timeRemaining;

    public void FixedUpdate() { if (secondsRemaining >= 0f) secondsRemaining -= Time.deltaTime; }
}

public class CountingScript : MonoBehaviour
{
    public int num;

    public void Update() => num++;
}

public class RopeNet : MonoBehaviour
{
    public ObiSolver solver;

    public void CreateNet(ObiSolver solver) => this.solver = solver;
}

public class Outline : MonoBehaviour { }

public class DragItem : MonoBehaviour
{
    public int itemIndex;
}
