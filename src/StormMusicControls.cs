/*
 * Draws a collapsible IMGUI drawer in the configuration menu. Once expanded, and while the plugin
 * instance exists, it shows a toggle for each storm's song labelled with its file state from
 * StormMusic, then a loop toggle and a volume slider. Each config entry is written only when the
 * drawn value differs from the stored one.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BetterStorm;

/// <summary>
/// The in-game menu's collapsible drawer that switches each storm's song on or off and sets how loud it plays.
/// </summary>
static class StormMusicControls
{
    const float DrawerWidth = 250f;

    /// <summary>
    /// Static, so the open or closed state persists between draws; it starts collapsed.
    /// </summary>
    static bool expanded;

    internal static void Draw(ConfigEntryBase unused)
    {
        if (GUILayout.Button(expanded ? "[-] Storm Music" : "[+] Storm Music", GUILayout.Width(DrawerWidth)))
            expanded = !expanded;
        var plugin = BetterStormPlugin.Instance;
        if (!expanded || plugin == null)
            return;
        GUILayout.BeginVertical(GUILayout.Width(DrawerWidth));
        foreach (var entry in StormMusic.DisplayNames)
        {
            // Every key in DisplayNames needs an entry in StormMusicOn, or this lookup throws.
            var enabled = plugin.StormMusicOn[entry.Key];
            var nowOn = GUILayout.Toggle(enabled.Value, entry.Value + " (" + StormMusic.FileState(entry.Key) + ")", GUILayout.Width(DrawerWidth));
            if (nowOn != enabled.Value)
                enabled.Value = nowOn;
        }

        GUILayout.Space(4f);
        var loop = plugin.StormMusicLoop;
        var nowLoop = GUILayout.Toggle(loop.Value, "Loop the song (off: play it once)", GUILayout.Width(DrawerWidth));
        if (nowLoop != loop.Value)
            loop.Value = nowLoop;
        var volume = plugin.StormMusicVolume;
        GUILayout.Label("Volume " + Mathf.RoundToInt(volume.Value * 100f) + " %", GUILayout.Width(DrawerWidth));
        // Snaps the slider to steps of 0.05: a drag to 0.437 gives 8.74, which rounds to 9, and 9
        // / 20 = 0.45.
        var dragged = Mathf.Round(GUILayout.HorizontalSlider(volume.Value, 0f, 1f, GUILayout.Width(DrawerWidth)) * 20f) / 20f;
        if (!Mathf.Approximately(dragged, volume.Value))
            volume.Value = dragged;
        GUILayout.EndVertical();
    }
}
