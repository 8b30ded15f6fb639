// Stand-in for BepInEx.Configuration (BepInEx 6): one bound setting of a settings file.
namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        if (!TomlTypeConverter.CanConvert(settingType)) throw new ArgumentException("settings of type " + settingType + " are not supported");
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("the acceptable values are of type " + Description.AcceptableValues.ValueType + ", the setting of " + settingType);
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    /// <summary>Sets the value from its file text; text that does not parse leaves the value as it was.</summary>
    public void SetSerializedValue(string value)
    {
        if (TryParse(value, out object parsed)) BoxedValue = parsed;
    }

    /// <summary>Takes the file's value at bind time, before anyone listens: no events, no save.</summary>
    internal void LoadSerializedValue(string value)
    {
        if (TryParse(value, out object parsed)) SetQuietly(parsed);
    }

    internal abstract void SetQuietly(object value);

    bool TryParse(string value, out object parsed)
    {
        try
        {
            parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            Console.WriteLine("[Warning:   BepInEx] config value of " + Definition + " could not be read (" + e.Message + "), keeping " + GetSerializedValue());
            parsed = null;
            return false;
        }
    }

    protected T ClampValue<T>(T value) =>
        Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    /// <summary>The entry's block in the settings file: description and type as comments, then key = value.</summary>
    internal void WriteDescription(TextWriter writer)
    {
        foreach (string line in Description.Description.Split('\n'))
            if (line.Trim().Length > 0) writer.WriteLine("## " + line.TrimEnd('\r'));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
            writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        _value = ClampValue(defaultValue);
    }

    /// <summary>Raised after the value changes.</summary>
    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }

    internal override void SetQuietly(object value) => _value = ClampValue((T)value);

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}
