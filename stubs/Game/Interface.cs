// Stand-in for the game's own classes (Assembly-CSharp): menus, lobby screens, dialogue and the text
// database, with only the members the plugin uses. Singletons are set by their constructor.
using Photon.Voice.Unity;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using G = Il2CppSystem.Collections.Generic;

public class MainMenu : MonoBehaviour
{
    public void Start() { }
    public void QuitGame() { }
}

public class EndMenu : MonoBehaviour
{
    public string gameScene = "Game";

    public void StartGame() => SceneManager.LoadScene(gameScene);
}

public class PauseMenu : MonoBehaviour
{
    public void BackButtonPressed() => BackPressed_Internal();
    public void BackPressed_Internal() { }
}

public class SplashScreenScene : MonoBehaviour
{
    public VideoPlayer vp;
    public string nextScene = "MainMenu";

    public void Start() => PlayVid();
    public void PlayVid() { if (vp != null) vp.Prepare(); }
    public void OnPrepared(VideoPlayer source) => LoadScene();
    public void LoadScene() => SceneManager.LoadScene(nextScene);
}

public class LobbyUIManager : MonoBehaviour
{
    public static LobbyUIManager Instance;
    public LobbyUIManager() => Instance = this;

    public float _moveToGame;
    public TextMeshProUGUI lobbyTitleText;
    public G.List<PlayerLobbyHandler> playerLobbyHandlers = new();

    public void OnPlayButtonClicked() => Invoke(nameof(FadeOut), _moveToGame);
    public void FadeOut() { }
}

public class CreateLobbySettings : MonoBehaviour
{
    public int maxPlayers = 4;
    public TMP_Dropdown lobbyDropdown, maxPlayersDropdown;

    public void OnEnable() { }
    public void ChangeMaxPlayers(int players) => maxPlayers = players + 1;
    public void StartLobby() => PendingLobbySettings.maxPlayers = maxPlayers;
}

public static class PendingLobbySettings
{
    public static int maxPlayers = 4;
}

public class SpeakingManager : MonoBehaviour
{
    public static SpeakingManager Instance;
    public SpeakingManager() => Instance = this;

    public GameObject chatLogNode;
    public Transform chatLogNodeHolder;
    public G.Queue<ChatLogNode> chatQueue = new();
    public bool inChat;

    public void AddChatLogNode(string id, string key)
    {
        if (chatLogNode == null || chatLogNodeHolder == null) return;
        GameObject made = UnityEngine.Object.Instantiate(chatLogNode, chatLogNodeHolder, false);
        ChatLogNode node = made == null ? null : made.GetComponent<ChatLogNode>();
        if (node == null) return;
        if (node.nameText != null) node.nameText.text = GetDialogueText(id, "Name", false);
        if (node.subtitleText != null) node.subtitleText.text = GetDialogueText(id, key, false);
        chatQueue.Enqueue(node);
    }
    public string GetDialogueText(string id, string key, bool logMissing) => GetDialogueText(id, key, logMissing, out _);
    public string GetDialogueText(string id, string key, bool logMissing, out string speaker)
    {
        speaker = JSONAccess.Instance == null ? null : JSONAccess.Instance.Lookup("DIALOGUE", id, "Name");
        return JSONAccess.Instance == null ? null : JSONAccess.Instance.Lookup("DIALOGUE", id, key);
    }
    public void AutoClickNext() => ClickNext();
    public void ClickNext() { }
    public void TurnOffInChat() => inChat = false;
    public void CancelAllDialogue()
    {
        chatQueue.Clear();
        inChat = false;
    }
}

public class ChatLogNode : MonoBehaviour
{
    public TextMeshProUGUI nameText, subtitleText;
}

public class LanguageText : MonoBehaviour
{
    public bool fontOnly, useTextComponentAsKey;
    public string id, key, keyForUseTextComponentAsKey;

    public void Start() => SetText();
    public void OnEnable() => SetText();
    public void SetText()
    {
        if (fontOnly || JSONAccess.Instance == null) return;
        string text = JSONAccess.Instance.GetMiscText(id, useTextComponentAsKey ? keyForUseTextComponentAsKey : key);
        TMP_Text shown = GetComponent<TMP_Text>();
        if (shown != null && text != null) shown.text = text;
    }
}

public class JSONAccess : MonoBehaviour
{
    public static JSONAccess Instance;
    public JSONAccess() => Instance = this;

    public class DialogueData : Il2CppSystem.Object
    {
        public G.List<DialogueEntry> entries = new();
    }

    public class DialogueEntry : Il2CppSystem.Object
    {
        public string name;
        public G.List<ValueEntry> values = new();
    }

    public class ValueEntry : Il2CppSystem.Object
    {
        public string key, value;
    }

    public G.Dictionary<string, DialogueData> _cacheByCategory = new();
    public G.Dictionary<string, string> _cachedLanguageByCategory = new();
    public Il2CppReferenceArray<TMP_FontAsset> languageFonts;

    public string Lookup(string category, string id, string key)
    {
        if (id == null || key == null || !_cacheByCategory.ContainsKey(category)) return null;
        DialogueData data = _cacheByCategory[category];
        for (int e = 0; data != null && e < data.entries.Count; e++)
        {
            DialogueEntry entry = data.entries[e];
            if (entry == null || entry.name != id) continue;
            for (int v = 0; v < entry.values.Count; v++)
                if (entry.values[v] != null && entry.values[v].key == key) return entry.values[v].value;
        }
        return null;
    }

    public string GetMiscText(string id, string key) => Lookup("MISC", id, key);
    public string GetIDDatabaseText(string id, string key) => Lookup("ID_DB", id, key);
    public string GetCarDatabaseInnerName(string plate)
    {
        if (plate == null || !_cacheByCategory.ContainsKey("CAR_DB")) return null;
        DialogueData data = _cacheByCategory["CAR_DB"];
        for (int e = 0; data != null && e < data.entries.Count; e++)
        {
            DialogueEntry entry = data.entries[e];
            if (entry != null && entry.name == plate && entry.values.Count > 0) return entry.values[0].value;
        }
        return null;
    }

    // The game's own text tables, in the one language the stand-in ships: per category, each entry's name
    // then its key and text pairs. Only what the plugin reads as the game's: the Misc groups a pack adds its
    // rows to, and the date and sender rows it reads from them.
    private const string ShippedLanguage = "ENGLISH";
    private static readonly Dictionary<string, string[][]> ShippedText = new()
    {
        ["MISC"] = new[]
        {
            new[] { "EOD Report Names" }, new[] { "EOD Report Descs" }, new[] { "Reviews" }, new[] { "Reviewer Names" },
            new[] { "Hints" }, new[] { "Objectives" }, new[] { "Diagetic Text" }, new[] { "Revenue Changes" },
            new[] { "Shop Info" }, new[] { "Interact Prompts" }, new[] { "UI Text 3" }, new[] { "UI Text 4" },
            new[] { "UI Text 5", "TODAY, 1993", "TODAY, 1993", "<DATE NUMBER> DEC, 1993", "<DATE NUMBER> DEC, 1993",
                "Store Manager", "Store Manager", "FROM: Store Manager", "FROM: Store Manager" },
        },
        ["DIALOGUE"] = new string[0][],
        ["ID_DB"] = new string[0][],
        ["CAR_DB"] = new string[0][],
    };

    // The game loads its text tables as it starts.
    public void Start()
    {
        foreach (string category in ShippedText.Keys) LoadCategoryFromText(category);
    }

    // A category already in the cache is kept; otherwise its shipped table is read in.
    public void LoadCategoryFromText(string category)
    {
        if (category == null || _cacheByCategory.ContainsKey(category)) return;
        var data = new DialogueData();
        if (ShippedText.TryGetValue(category, out string[][] shipped))
            foreach (string[] rows in shipped)
            {
                var entry = new DialogueEntry { name = rows[0] };
                for (int i = 1; i + 1 < rows.Length; i += 2) entry.values.Add(new ValueEntry { key = rows[i], value = rows[i + 1] });
                data.entries.Add(entry);
            }
        _cacheByCategory[category] = data;
        _cachedLanguageByCategory[category] = ShippedLanguage;
    }
}

public class SearchResultButton : MonoBehaviour
{
    public TextMeshProUGUI nameText, statusText;
}

public class ControllerButtonPrompt : MonoBehaviour { }

public class MicPickerDropdown : MonoBehaviour
{
    public TMP_Dropdown dropdown;
    public VoiceConnection voiceConnection;

    public void Awake() { if (dropdown == null) dropdown = GetComponent<TMP_Dropdown>(); }
}

public class DissonanceInputModeDropdown : MonoBehaviour
{
    public void SetRecorder(bool voiceDetection) { }
}
