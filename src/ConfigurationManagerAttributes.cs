using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterStorm;

/// <summary>
/// The attributes the BepInEx Configuration Manager reads from a config entry to choose how to draw it and what to show.
/// </summary>
sealed class ConfigurationManagerAttributes
{
    public bool? ShowRangeAsPercent;
    public Action<ConfigEntryBase> CustomDrawer;
    public bool? HideDefaultButton;
    public bool? HideSettingName;
    public string DispName;
    public int? Order;
    public bool? Browsable;
}

/// <summary>
/// An acceptable-values range of <see cref="Single"/> that snaps a clamped value to a fixed step above the minimum.
/// </summary>
sealed class SteppedAcceptableValueRange : AcceptableValueRange<float>
{
    readonly float step;

    internal SteppedAcceptableValueRange(float minimum, float maximum, float step) : base(minimum, maximum) => this.step = step;

    public override object Clamp(object value)
    {
        var number = (float)base.Clamp(value);
        // Rounds to the nearest step above the minimum: min 0, step 0.05, 0.53 gives 0.55. The
        // clamp catches a step past the maximum: step 0.4 turns 1 into 1.2, which becomes 1.
        return Mathf.Clamp(MinValue + Mathf.Floor((number - MinValue) / step + 0.5f) * step, MinValue, MaxValue);
    }

    public override bool IsValid(object value) =>
        value is float number && Mathf.Approximately(number, (float)Clamp(number));
}
