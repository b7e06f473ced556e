using BepInEx.Configuration;
using UnityEngine;

namespace BetterStorm;

/// <summary>
/// The in-game menu's collapsible drawer that shows the Magnetic Mist's state and moves or drives it
/// for testing.
/// </summary>
static class MagneticMistDebugControls
{
    const float DrawerWidth = 250f;
    /// <summary>
    /// The Qa sliders' left end; anything below zero hands the value back to the aurora.
    /// </summary>
    const float LiveEnd = -0.1f;

    static bool expanded;

    /// <summary>
    /// Draws the whole drawer in place of one config entry; the entry passed in is ignored.
    /// </summary>
    internal static void Draw(ConfigEntryBase unused)
    {
        if (GUILayout.Button(expanded ? "[-] Magnetic Mist Debug" : "[+] Magnetic Mist Debug", GUILayout.Width(DrawerWidth)))
            expanded = !expanded;
        if (!expanded)
            return;
        GUILayout.BeginVertical(GUILayout.Width(DrawerWidth));
        GUILayout.Label(MagneticMistFollow.DescribeState(), GUILayout.Width(DrawerWidth));
        var mist = ModStormFactory.Find(CustomStormId.MagneticMist);
        var player = WeatherStorms.instance != null ? StormAccess.Player(WeatherStorms.instance) : null;
        // Moving the mist needs both the mist and the player.
        if (mist != null && player != null)
        {
            if (GUILayout.Button("Summon", GUILayout.Width(DrawerWidth)))
                mist.DebugSummon(player);
            if (GUILayout.Button("Send Center", GUILayout.Width(DrawerWidth)))
                mist.DebugSendCenter(player);
        }
        if (GUILayout.Button("End Follow", GUILayout.Width(DrawerWidth)))
            MagneticMistFollow.DebugEndFollow();
        if (GUILayout.Button("Clear Cooldown", GUILayout.Width(DrawerWidth)))
            MagneticMistFollow.DebugClearCooldown();
        var aurora = mist != null ? mist.GetComponentInChildren<MistAurora>() : null;
        if (aurora != null && GUILayout.Button("Breakup", GUILayout.Width(DrawerWidth)))
            aurora.StartBreakup();
        MistAurora.QaActivity = QaSlider("Activity", MistAurora.QaActivity);
        MistAurora.QaRed = QaSlider("Red", MistAurora.QaRed);
        MistAurora.QaPulses = QaSlider("Pulses", MistAurora.QaPulses);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// A pinned value from 0 to 1, or -1 while it is live.
    /// </summary>
    static float QaSlider(string name, float value)
    {
        GUILayout.Label("Qa " + name + ": " + (value < 0f ? "live" : value.ToString("0.00")), GUILayout.Width(DrawerWidth));
        var dragged = GUILayout.HorizontalSlider(value < 0f ? LiveEnd : value, LiveEnd, 1f, GUILayout.Width(DrawerWidth));
        return dragged < 0f ? -1f : dragged;
    }
}
