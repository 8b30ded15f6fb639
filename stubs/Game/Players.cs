// Stand-in for the game's own classes (Assembly-CSharp): the player, its controller, inventory, interaction
// and lobby pieces, with only the members the plugin uses. Singletons are set by their constructor.
using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using G = Il2CppSystem.Collections.Generic;

public class PlayerManager : NetworkBehaviour
{
    public bool canPause = true, customizablesMenuOpen, dead, dontAllowLockCursor, downed, inForest, insideVent, lookingAtComputer,
        lookingAtShelf, onFire, paused, placingPoster, stuck;
    public DialogueInteractable curNpcScript;
    public G.List<GameObject> enemiesList = new();
    public GameObject forestBehindSFX, spectatingCamera;
    public FPSController fpsScript;
    public InteractManager interactMan;
    public InventoryManager inventoryMan;
    public TextMeshProUGUI nameText;
    public string playerName;
    public PlayerInput playerInput;
    public ThirdPersonManager thirdPersonMan;
    public Il2CppStructArray<float> timeDetected;
    public TeleportPlayer tpPlayer;
    public float timeOnFire;

    public KeyCode ConvertStringToKeyCode(string keyName) => Enum.TryParse(keyName, true, out KeyCode key) ? key : KeyCode.None;
    public void SetActiveWithParents(GameObject target, bool active)
    {
        for (Transform at = target == null ? null : target.transform; at != null; at = at.parent) at.gameObject.SetActive(active);
    }
    public void CloseCustomizablesMenu() => customizablesMenuOpen = false;
    public void GetUnstuck() => stuck = false;
    public void HideShelfPrompts() { }
    public void Unpause() => paused = false;
    public void TurnPauseBackOn() => canPause = true;
    public void PlayFootstep() { }
    public void OnTriggerEnter(Collider other) { }
    public void Rpc_SetPlayerName(string name) => playerName = name;
    public void Rpc_CMD_SetPlayerName() { }
    public void Rpc_CMD_ChangeTimeDetected(int index) { }
    public void Rpc_ChangeTimeDetected(int index) { }
    public void Rpc_CMD_CompleteDay() { }
    public void Rpc_CMD_LoadLatestSave() { }
    public void Rpc_ChangeHuntLight() { }
    public void Rpc_Downed() => downed = true;
}

public class ClientPlayer : MonoBehaviour
{
    public static ClientPlayer Instance;
    public ClientPlayer() => Instance = this;

    public GameObject camHolder;
    public InventoryManager inventoryMan;
    public PlayerManager playerMan;
}

public class FPSController : NetworkBehaviour
{
    public bool lockCam, lockMove, lookAtState;
    public Transform objectToLookAt;
    public Camera playerCamera;
    public Vector3 NetPosition;
    public Quaternion NetRotation;

    public void LockCursor() { }
    public void UnlockCursor() { }
}

public class ThirdPersonManager : MonoBehaviour
{
    public GameObject fireObj;
    public AudioSource hoseSfx;
}

public class TeleportPlayer : MonoBehaviour
{
    public void RequestTeleport(Vector3 position, Quaternion rotation) => transform.position = position;
}

public class InventoryManager : NetworkBehaviour
{
    public bool downed, gunJammed;
    public int holdingIndex;
    public Il2CppStructArray<int> inventoryIds;
    public string playerId;

    public void GunUnjam() => gunJammed = false;
    public void UnpauseUseItem() { }
    public void PickupNewObj(int index) => holdingIndex = index;
    public void CleanSpillHose() { }
    public KeyCode ConvertStringToKeyCode(string keyName) => Enum.TryParse(keyName, true, out KeyCode key) ? key : KeyCode.None;
}

public class InteractManager : MonoBehaviour
{
    public bool checkForInteractables = true;
    public Image completingTaskFillAmount;
    public Interactable curInteractable;
    public GameObject holdText, promptObj;
    public Camera mainCamera;
    public PlayerInput playerInput;
    public PlayerManager playerMan;
    public TextMeshProUGUI promptText;

    public KeyCode ConvertStringToKeyCode(string keyName) => Enum.TryParse(keyName, true, out KeyCode key) ? key : KeyCode.None;
}

public class PlayerLobbyHandler : NetworkBehaviour
{
    public PlayerRef _CurrentPlayer;
    public string _NetworkedGamertag;
    public bool _IsReady;

    public void Rpc_ToggleReady() => _IsReady = !_IsReady;
}

public class PlayerReady : NetworkBehaviour
{
    public void Rpc_CMD_SetReady() { }
}

public static class InputConstants
{
    public static string k_DialogueActionMap = "Dialogue";
    public static string k_InteractActionID = "Interact";
    public static string k_NextActionID = "Next";
    public static string k_PreviousActionID = "Previous";
}
