// Stand-in for UnityEngine.Application (paths, version, quitting) and PlayerPrefs, kept in memory and in a file under
// persistentDataPath.
namespace UnityEngine;

public static class Application
{
    private static string _persistentDataPath;

    public static event Il2CppSystem.Action quitting;

    public static string persistentDataPath
    {
        get => _persistentDataPath ??= Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
        set => _persistentDataPath = value;
    }

    public static string consoleLogPath { get; set; } = string.Empty;
    public static string version { get; set; } = "1.0";
    public static string unityVersion { get; set; } = "2022.3.0f1";
    public static bool runInBackground { get; set; }
}

public static class PlayerPrefs
{
    private static readonly Dictionary<string, object> Values = new();
    private static bool _loaded;

    private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.tsv");

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split('\t', 3);
                if (parts.Length < 3) continue;
                string key = Unescape(parts[1]), raw = Unescape(parts[2]);
                Values[key] = parts[0] switch
                {
                    "i" => int.Parse(raw, System.Globalization.CultureInfo.InvariantCulture),
                    "f" => float.Parse(raw, System.Globalization.CultureInfo.InvariantCulture),
                    _ => raw,
                };
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            Debug.LogWarning("PlayerPrefs could not be read: " + ex.Message);
        }
    }

    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

    private static string Unescape(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', _ => c });
        }
        return sb.ToString();
    }

    public static void SetInt(string key, int value) { Load(); Values[key] = value; }
    public static void SetString(string key, string value) { Load(); Values[key] = value ?? string.Empty; }
    public static int GetInt(string key) => GetInt(key, 0);
    public static int GetInt(string key, int defaultValue) { Load(); return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
    public static float GetFloat(string key, float defaultValue) { Load(); return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
    public static string GetString(string key) => GetString(key, string.Empty);
    public static string GetString(string key, string defaultValue) { Load(); return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
    public static bool HasKey(string key) { Load(); return Values.ContainsKey(key); }
    public static void DeleteKey(string key) { Load(); Values.Remove(key); }

    public static void Save()
    {
        Load();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, Values.Select(p => (p.Value switch
            {
                int i => "i\t" + Escape(p.Key) + "\t" + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                float f => "f\t" + Escape(p.Key) + "\t" + f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                _ => "s\t" + Escape(p.Key) + "\t" + Escape((string)p.Value),
            })));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning("PlayerPrefs could not be saved: " + ex.Message);
        }
    }
}
