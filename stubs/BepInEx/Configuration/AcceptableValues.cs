// Stand-in for BepInEx.Configuration (BepInEx 6): the limits a setting's value is held to.
namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    /// <summary>The nearest value the setting accepts.</summary>
    public abstract object Clamp(object value);
    /// <summary>The comment line the settings file carries for this limit.</summary>
    public abstract string ToDescriptionString();
}

/// <summary>A closed list of values; anything else is refused in favour of the first one.</summary>
public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0)
            throw new ArgumentException("a list of acceptable values needs at least one value");
        AcceptableValues = acceptableValues;
    }

    public virtual T[] AcceptableValues { get; }

    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
    public override string ToDescriptionString() =>
        "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ConvertToString(v, typeof(T))));
}

/// <summary>An inclusive range; a value outside is moved to the nearer end.</summary>
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("the range's maximum is below its minimum");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (value is not T v) return MinValue;
        if (MaxValue.CompareTo(v) < 0) return MaxValue;
        if (MinValue.CompareTo(v) > 0) return MinValue;
        return v;
    }

    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}
