// Stand-in for BepInEx 5: the limits a config entry's value is clamped to.
using System;
using System.Linq;

namespace BepInEx.Configuration;

/// <summary>
/// BepInEx declares ToDescriptionString public and abstract, so every subclass there must supply
/// its own text; in this stub it is internal, and the base version gives null.
/// </summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    public abstract object Clamp(object value);

    public abstract bool IsValid(object value);

    // The comment line the .cfg file shows above the entry.
    internal virtual string ToDescriptionString() => null;
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) >= 0)
            throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public virtual T MinValue { get; }

    public virtual T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
            return MinValue;
        if (MaxValue.CompareTo(value) < 0)
            return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    internal override string ToDescriptionString() =>
        $"# Acceptable value range: From {TomlConvert.ToText(MinValue)} to {TomlConvert.ToText(MaxValue)}";
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null)
            throw new ArgumentNullException(nameof(acceptableValues));
        if (acceptableValues.Length == 0)
            throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
        AcceptableValues = acceptableValues;
    }

    public virtual T[] AcceptableValues { get; }

    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

    public override bool IsValid(object value) => value is T typed && AcceptableValues.Any(x => x.Equals(typed));

    internal override string ToDescriptionString() =>
        "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlConvert.ToText(x)));
}
