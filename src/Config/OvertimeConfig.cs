using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Overtime.Logic;

namespace Overtime.Config;

/// <summary>
/// What the "Config Version" entry said against this build, and what was done about it.
/// </summary>
public sealed record ConfigMigration(MigrationOutcome Outcome, string FromVersion, string ToVersion, int StepsRun);

/// <summary>
/// The mod's settings: every <see cref="ConfigSchema"/> row bound into the BepInEx config file,
/// read with the host's values laid over the host-only rows and chaos mode's adjustments applied.
/// </summary>
public sealed class OvertimeConfig
{
    private readonly Dictionary<string, (ConfigEntrySpec Spec, ConfigEntryBase Entry)> _rows =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Action>> _watchers = new(StringComparer.Ordinal);
    private ConfigFile? _file;
    private bool _chaos;

    /// <summary>The host's values for the host-only rows while a guest is in the host's session.</summary>
    public HostSettingsOverlay HostOverrides { get; } = new();

    public OvertimeConfig()
    {
        // The host's block arriving or going changes what the host-only rows read.
        HostOverrides.Changed += () =>
        {
            foreach (ConfigEntrySpec spec in ConfigSchema.Entries.Where(spec => spec.HostOnly))
            {
                Notify(spec.ToString());
            }
        };
    }

    public ConfigMigration Migration { get; private set; } =
        new(MigrationOutcome.Fresh, string.Empty, Plugin.Version, 0);

    public OvertimeLogLevel LogLevel =>
        Enum.TryParse(GetChoice(ConfigSchema.SectionAdvanced, ConfigSchema.KeyLogLevel), out OvertimeLogLevel level)
            ? level : OvertimeLogLevel.Warning;

    public LateJoinMode LateJoinMode => Parse(ConfigSchema.KeyLateJoinMode, LateJoinMode.Off);

    public ScareLevel Scares => Parse(ConfigSchema.KeyScares, ScareLevel.Vanilla);

    public HumourLevel Humour => Parse(ConfigSchema.KeyHumour, HumourLevel.Vanilla);

    public bool DiagnosticsFile => GetBool(ConfigSchema.SectionAdvanced, ConfigSchema.KeyDiagnosticsFile);

    public bool AllPatchesDisabled => GetBool(ConfigSchema.SectionAdvanced, ConfigSchema.KeyDisableAllPatches);

    public bool SelfCheckOnLoad => GetBool(ConfigSchema.SectionAdvanced, ConfigSchema.KeySelfCheckOnLoad);

    public void Bind(ConfigFile file)
    {
        // Whether the file was there decides Fresh, so it is read before binding writes anything.
        bool existed = File.Exists(file.ConfigFilePath);
        _file = file;
        foreach (ConfigEntrySpec spec in ConfigSchema.Entries)
        {
            _rows[spec.ToString()] = (spec, BindOne(file, spec));
        }
        file.SettingChanged += OnSettingChanged;
        Migrate(existed);
    }

    public void Release()
    {
        if (_file != null)
        {
            _file.SettingChanged -= OnSettingChanged;
        }
        _file = null;
        _watchers.Clear();
    }

    public bool GetBool(string section, string key) =>
        bool.TryParse(Effective(section, key), out bool value) ? value : (bool)Row(section, key).Spec.DefaultValue;

    public int GetInt(string section, string key) =>
        int.TryParse(Effective(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value : (int)Row(section, key).Spec.DefaultValue;

    public float GetFloat(string section, string key) =>
        float.TryParse(Effective(section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            ? value : (float)Row(section, key).Spec.DefaultValue;

    public string GetChoice(string section, string key)
    {
        ConfigEntrySpec spec = Row(section, key).Spec;
        string value = Effective(section, key);
        // A value that is not one of the options (a hand-edited file, an old host) reads as the default.
        return spec.Choices.Contains(value) ? value : spec.DefaultAsChoice()!;
    }

    public string GetText(string section, string key) => Effective(section, key);

    public void Watch(string section, string key, Action onChange)
    {
        string name = Row(section, key).Spec.ToString();
        if (!_watchers.TryGetValue(name, out List<Action>? list))
        {
            _watchers[name] = list = new List<Action>();
        }
        list.Add(onChange);
    }

    public void Unwatch(string section, string key, Action onChange)
    {
        if (_watchers.TryGetValue(section + " / " + key, out List<Action>? list))
        {
            list.Remove(onChange);
        }
    }

    public void SetChoice(string section, string key, string value) => Row(section, key).Entry.BoxedValue = value;

    /// <summary>
    /// Sets an entry from typed text; false leaves it as it was, and <paramref name="handled"/> is
    /// then what it still holds (null for a row that does not exist).
    /// </summary>
    public bool TrySet(string? section, string? key, string? value, out string? handled)
    {
        handled = null;
        if (section == null || key == null || !_rows.TryGetValue(section + " / " + key, out var row))
        {
            return false;
        }

        object? parsed = Parse(row.Spec, value);
        if (parsed != null)
        {
            row.Entry.BoxedValue = parsed;
        }
        handled = Text(row.Entry.BoxedValue);
        return parsed != null;
    }

    /// <summary>Chaos mode on or off; every row the chaos table adjusts tells its watchers.</summary>
    public void SetChaos(bool on)
    {
        if (_chaos == on)
        {
            return;
        }
        _chaos = on;
        foreach (ConfigEntrySpec spec in ConfigSchema.Entries.Where(spec => ChaosSettings.Names(spec.Section, spec.Key)))
        {
            Notify(spec.ToString());
        }
    }

    public bool IsHostOnly(ConfigEntryBase entry) =>
        ConfigSchema.Find(entry.Definition.Section, entry.Definition.Key)?.HostOnly == true;

    /// <summary>
    /// This machine's values of the host-only rows, as "Section / Key" pairs, chaos adjustments
    /// applied and never another host's overlay.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> HostAuthoritativeValues() =>
        _rows.Values.Where(row => row.Spec.HostOnly)
            .Select(row => new KeyValuePair<string, string>(row.Spec.ToString(),
                Adjusted(row.Spec, Text(row.Entry.BoxedValue))))
            .ToList();

    public uint Hash() => ConfigHash.Of(HostAuthoritativeValues());

    private static ConfigEntryBase BindOne(ConfigFile file, ConfigEntrySpec spec)
    {
        switch (spec.Kind)
        {
            case ConfigValueKind.Bool:
                return file.Bind(spec.Section, spec.Key, (bool)spec.DefaultValue, new ConfigDescription(spec.FullDescription));
            case ConfigValueKind.Int:
                return file.Bind(spec.Section, spec.Key, (int)spec.DefaultValue, new ConfigDescription(spec.FullDescription,
                    new AcceptableValueRange<int>((int)spec.Min!.Value, (int)spec.Max!.Value)));
            case ConfigValueKind.Float:
                return file.Bind(spec.Section, spec.Key, (float)spec.DefaultValue, new ConfigDescription(spec.FullDescription,
                    new AcceptableValueRange<float>((float)spec.Min!.Value, (float)spec.Max!.Value)));
            case ConfigValueKind.Choice:
                return file.Bind(spec.Section, spec.Key, (string)spec.DefaultValue, new ConfigDescription(spec.FullDescription,
                    new ChoiceList(spec.DefaultAsChoice()!, spec.Choices.ToArray())));
            default:
                return file.Bind(spec.Section, spec.Key, Convert.ToString(spec.DefaultValue, CultureInfo.InvariantCulture)!,
                    new ConfigDescription(spec.FullDescription));
        }
    }

    /// <summary>A row's options; a value off the list reads as the row's default, not the first option.</summary>
    private sealed class ChoiceList(string fallback, string[] choices) : AcceptableValueList<string>(choices)
    {
        public override object Clamp(object value) => IsValid(value) ? value : fallback;
    }

    /// <summary>
    /// Compares the file's version with this build's. No step has been needed yet, so an older file
    /// only has its version raised; a newer or unreadable one is left as it is.
    /// </summary>
    private void Migrate(bool existed)
    {
        ConfigEntryBase entry = Row(ConfigSchema.SectionAdvanced, ConfigSchema.KeyConfigVersion).Entry;
        string from = Text(entry.BoxedValue);
        MigrationOutcome outcome;
        if (!existed)
        {
            outcome = MigrationOutcome.Fresh;
        }
        else if (!Version.TryParse(from, out Version? written))
        {
            outcome = MigrationOutcome.Malformed;
        }
        else
        {
            int order = written.CompareTo(Version.Parse(Plugin.Version));
            outcome = order == 0 ? MigrationOutcome.UpToDate
                : order > 0 ? MigrationOutcome.NewerThanBuild
                : MigrationOutcome.Migrated;
        }

        if (outcome is MigrationOutcome.Fresh or MigrationOutcome.Migrated)
        {
            entry.BoxedValue = Plugin.Version;
        }
        Migration = new ConfigMigration(outcome, from, Plugin.Version, 0);
    }

    private (ConfigEntrySpec Spec, ConfigEntryBase Entry) Row(string section, string key) =>
        _rows.TryGetValue(section + " / " + key, out var row)
            ? row
            : throw new KeyNotFoundException("no setting " + section + " / " + key + " is bound");

    /// <summary>The local text, the host's in its place while the host decides the row, then chaos mode's reading.</summary>
    private string Effective(string section, string key)
    {
        var row = Row(section, key);
        string name = row.Spec.ToString();
        string raw = Text(row.Entry.BoxedValue);
        if (row.Spec.HostOnly && HostOverrides.IsDecidedByHost(name))
        {
            raw = HostOverrides.ValueOr(name, raw);
        }
        return Adjusted(row.Spec, raw);
    }

    private string Adjusted(ConfigEntrySpec spec, string raw) =>
        _chaos ? ChaosSettings.Adjust(spec.Section, spec.Key, raw) : raw;

    private T Parse<T>(string key, T fallback) where T : struct, Enum =>
        Enum.TryParse(GetChoice(ConfigSchema.SectionTop, key).Replace(" ", string.Empty), out T value) ? value : fallback;

    private static object? Parse(ConfigEntrySpec spec, string? value)
    {
        if (value == null)
        {
            return null;
        }
        switch (spec.Kind)
        {
            case ConfigValueKind.Bool:
                return bool.TryParse(value, out bool flag) ? flag : null;
            case ConfigValueKind.Int:
                return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                       && number >= spec.Min && number <= spec.Max ? number : null;
            case ConfigValueKind.Float:
                return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float real)
                       && real >= spec.Min && real <= spec.Max ? real : null;
            case ConfigValueKind.Choice:
                return spec.Choices.FirstOrDefault(choice => string.Equals(choice, value, StringComparison.OrdinalIgnoreCase));
            default:
                return value;
        }
    }

    private static string Text(object value) => value is bool flag
        ? (flag ? "true" : "false")
        : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    private void OnSettingChanged(object? sender, SettingChangedEventArgs args)
    {
        ConfigDefinition definition = args.ChangedSetting.Definition;
        Notify(definition.Section + " / " + definition.Key);
    }

    private void Notify(string name)
    {
        if (_watchers.TryGetValue(name, out List<Action>? list))
        {
            foreach (Action onChange in list.ToArray())
            {
                onChange();
            }
        }
    }
}
