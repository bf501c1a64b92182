/*
 * Converts Melon-style validators into BepInEx acceptable-value constraints. ValueRange gives an
 * inclusive range only for its own type T; for any other type it gives null and the entry stays
 * unconstrained.
 */
using System;

namespace MelonLoader.Preferences;

public abstract class ValueValidator
{
    public abstract BepInEx.Configuration.AcceptableValueBase ToAcceptable(Type type);
}

public sealed class ValueRange<T> : ValueValidator where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }
    public ValueRange(T min, T max) { MinValue = min; MaxValue = max; }
    public override BepInEx.Configuration.AcceptableValueBase ToAcceptable(Type type)
        => type == typeof(T) ? new BepInEx.Configuration.AcceptableValueRange<T>(MinValue, MaxValue) : null;
}
