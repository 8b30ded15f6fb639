// Stand-in for BepInEx.Configuration (BepInEx 6): the section/key pair naming one setting, and its description.
namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("a setting needs a section and a key");
        // BepInEx throws on a section or key with leading or trailing whitespace, or with
        // characters such as = or [. This stub trims them instead and checks no characters.
        Section = section.Trim();
        Key = key.Trim();
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}
