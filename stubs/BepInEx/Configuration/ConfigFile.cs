// Stand-in for BepInEx.Configuration.ConfigFile (BepInEx 6): binds settings, writes them to a .cfg file
// (sections, descriptions as comments, key = value) and reads the file back; values in the file win over defaults.
using System.Collections;

namespace BepInEx.Configuration;

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly object _lock = new();
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    readonly List<ConfigDefinition> _order = new();
    readonly BepInPlugin _owner;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>Whether each change (and each new binding) is written to the file at once.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>Values read from the file whose setting is not bound (yet); a later Bind takes them up.</summary>
    protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    /// <summary>Binds a setting, or returns the one already bound under that name; a value the file holds wins over the default.</summary>
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        ConfigEntry<T> entry;
        lock (_lock)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException(configDefinition + " is already bound as " + existing.SettingType);
            entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _order.Add(configDefinition);
            if (OrphanedEntries.TryGetValue(configDefinition, out string fromFile))
            {
                OrphanedEntries.Remove(configDefinition);
                entry.LoadSerializedValue(fromFile);
            }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Re-reads the file: bound settings take the file's values (raising their events), the rest are kept for later binds.</summary>
    public void Reload()
    {
        var changes = new List<(ConfigEntryBase entry, string text)>();
        lock (_lock)
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                var definition = new ConfigDefinition(section, line[..eq]);
                string text = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) changes.Add((entry, text));
                else OrphanedEntries[definition] = text;
            }
        }
        // Saving is held back while the file's own values are put in, so a reload never rewrites what it reads.
        bool save = SaveOnConfigSet;
        SaveOnConfigSet = false;
        try
        {
            foreach (var (entry, text) in changes) entry.SetSerializedValue(text);
        }
        finally
        {
            SaveOnConfigSet = save;
        }
    }

    /// <summary>Writes every bound setting (and any unbound one read from the file), section by section.</summary>
    public void Save()
    {
        lock (_lock)
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(false));
            if (_owner != null)
            {
                writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                writer.WriteLine();
            }
            var rows = _order.Select(d => (d, entry: _entries[d], text: (string)null))
                .Concat(OrphanedEntries.Select(o => (d: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var section in rows.GroupBy(r => r.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                writer.WriteLine();
                foreach (var row in section)
                {
                    row.entry?.WriteDescription(writer);
                    writer.WriteLine(row.d.Key + " = " + (row.entry?.GetSerializedValue() ?? row.text));
                    writer.WriteLine();
                }
            }
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
    {
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        if (SaveOnConfigSet) Save();
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
    {
        List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
        lock (_lock) copy = _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList();
        return copy.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
