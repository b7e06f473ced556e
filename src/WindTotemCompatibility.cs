/*
 * The Wind Totem mod's WindHold type is found once through reflection and used to report whether
 * its orb currently holds the wind. Resolve runs on the first read of OrbControlsWind and sets
 * resolved before anything else. A missing mod or an unrecognised layout is therefore checked only
 * once, and from then on reads as false.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BetterStorm
{
    /// <summary>Lets the Wind Totem's orb keep control of the wind inside a storm eye when that mod is present.</summary>
    internal static class WindTotemCompatibility
    {
        private static bool resolved;
        private static FieldInfo ownerField;
        private static Func<bool> holdActive;

        internal static bool OrbControlsWind
        {
            get
            {
                if (!resolved)
                {
                    Resolve();
                }
                if (holdActive == null)
                {
                    return false;
                }
                // The orb counts as holding the wind when the static owner field holds a Unity
                // object that is not destroyed, or when Active returns true.
                return ownerField.GetValue(null) as UnityEngine.Object != null || holdActive();
            }
        }

        private static void Resolve()
        {
            resolved = true;
            if (!Chainloader.PluginInfos.ContainsKey("BriviLin.WindTotem"))
            {
                return;
            }

            Type holdType = AccessTools.TypeByName("WindTotem.WindHold");
            FieldInfo owner = holdType != null ? AccessTools.Field(holdType, "owner") : null;
            MethodInfo active = holdType != null ? AccessTools.PropertyGetter(holdType, "Active") : null;
            // Active must be a static bool getter, because that is the only shape CreateDelegate
            // can bind as a Func<bool>.
            if (owner == null || active == null || !active.IsStatic || active.ReturnType != typeof(bool))
            {
                BetterStormPlugin.Instance?.LogFeatureWarning("Wind Totem layout not recognised; its orb will not override the High Pressure.");
                return;
            }

            ownerField = owner;
            holdActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), active);
            BetterStormPlugin.Instance?.LogFeatureInfo("Wind Totem orb overrides the High Pressure calm.");
        }
    }
}
