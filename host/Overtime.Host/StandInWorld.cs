using System.Reflection;
using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Overtime.Host;

/// <summary>
/// The game's objects the plugin's modules look for, made on the stand-ins the way the game has them
/// once a hosted shift is running: one GameObject per singleton manager, a runner started as host, and
/// the local player's body in the store.
/// </summary>
public static class StandInWorld
{
    public static NetworkRunner Runner { get; private set; } = null!;

    public static PlayerManager LocalPlayer { get; private set; } = null!;

    public static void Create()
    {
        // The store's scene is up first; loading a scene clears the objects of the one before.
        SceneManager.LoadScene("Game");
        Runner = new GameObject(nameof(NetworkRunner)).AddComponent<NetworkRunner>();
        Runner.StartAsHost();

        // Every manager the game keeps as a singleton; its constructor sets Instance. The networked
        // ones sit on a network object the host holds.
        foreach (Type type in typeof(StoreManager).Assembly.GetTypes())
        {
            FieldInfo? instance = type.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
            if (instance == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(PlatformManager))
                continue;
            var holder = new GameObject(type.Name);
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                holder.AddComponent<NetworkObject>().InputAuthority = Runner.LocalPlayer;
            holder.AddComponent(type);
        }
        StoreScene();
        // The platform the game runs on is Steam's, where the session's lobby was hosted.
        new GameObject(nameof(PlatformManager_Steam)).AddComponent<PlatformManager_Steam>().HostLobby();

        Play(Runner);

        LocalPlayer = Body(Runner.LocalPlayer);
        ClientPlayer client = new GameObject(nameof(ClientPlayer)).AddComponent<ClientPlayer>();
        client.playerMan = LocalPlayer;
        client.inventoryMan = LocalPlayer.inventoryMan;
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        LocalPlayer.fpsScript.playerCamera = camera;
        client.camHolder = camera.gameObject;
    }

    /// <summary>
    /// Makes the world a guest's in the host's session: the game plays on a runner started as a client of the
    /// host's (Runner), on a seat of its own, until it is shut down.
    /// </summary>
    public static NetworkRunner Join()
    {
        NetworkRunner guest = new GameObject(nameof(NetworkRunner)).AddComponent<NetworkRunner>();
        guest.StartAsClient(Runner);
        Play(guest);
        return guest;
    }

    // The game's network manager runs its session on the runner and hears the runner's callbacks.
    private static void Play(NetworkRunner runner)
    {
        FusionNetworkManager.Instance._runner = runner;
        runner.AddCallbacks(new Il2CppReferenceArray<INetworkRunnerCallbacks>(new INetworkRunnerCallbacks[] { FusionNetworkManager.Instance }));
    }

    /// <summary>
    /// What the store scene hangs on its managers: the dialogue history's node and list, the hint line,
    /// the hunt's monsters (as HuntMix names them) and the phone's ringing.
    /// </summary>
    private static void StoreScene()
    {
        ChatLogNode node = new GameObject("Chat Log Node").AddComponent<ChatLogNode>();
        node.nameText = Text("Name", node.transform);
        node.subtitleText = Text("Subtitle", node.transform);
        SpeakingManager.Instance.chatLogNode = node.gameObject;
        SpeakingManager.Instance.chatLogNodeHolder = new GameObject("Chat Log").transform;
        StoreManager.Instance.hintText = Text("Hint", null);
        HuntManager.Instance.monsterObjs = new(new[] { "Crawler", "Demented", "Jack In The Box" }.Select(name =>
        {
            var monster = new GameObject(name);
            monster.AddComponent<NetworkObject>();
            monster.AddComponent<Enemy>();
            return monster;
        }).ToArray());
        EventManager.Instance.phoneRingingSfx = new GameObject("Phone Ringing");
        EventManager.Instance.phoneRingingSfx.SetActive(false);
    }

    private static TMPro.TextMeshProUGUI Text(string name, Transform? parent)
    {
        var text = new GameObject(name).AddComponent<TMPro.TextMeshProUGUI>();
        text.transform.SetParent(parent);
        return text;
    }

    /// <summary>A player's body as the store lists it: networked, with inventory, controller and input.</summary>
    public static PlayerManager Body(PlayerRef player)
    {
        var body = new GameObject("Player " + player.PlayerId) { tag = "Player" };
        NetworkObject net = body.AddComponent<NetworkObject>();
        net.InputAuthority = player;
        Runner.SetPlayerObject(player, net);
        PlayerManager man = body.AddComponent<PlayerManager>();
        man.inventoryMan = body.AddComponent<InventoryManager>();
        man.fpsScript = body.AddComponent<FPSController>();
        man.playerInput = body.AddComponent<PlayerInput>();
        man.playerInput.SwitchCurrentActionMap("InGame");
        StoreManager.Instance.playerMans.Add(man);
        return man;
    }
}
