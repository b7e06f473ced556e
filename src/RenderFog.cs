/*
 * Keeps a per-camera record of RenderSettings.fogColor as it stood when each camera finished
 * rendering, so the fog dome can blend in what that camera last drew.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterStorm
{
    // The fog colour each camera last rendered with, recorded after it renders.
    internal static class RenderFog
    {
        static readonly Dictionary<Camera, Color> rendered = new Dictionary<Camera, Color>();
        static readonly List<Camera> gone = new List<Camera>();
        static bool hooked;

        internal static void Hook()
        {
            // The guard lets every dome call Hook without adding the handler twice.
            if (!hooked)
            {
                Camera.onPostRender += OnPostRender;
                hooked = true;
            }
        }

        // What the camera last drew, or the setting while none has drawn yet.
        internal static Color Of(Camera camera)
        {
            Color drawn;
            // A camera that has not rendered yet, or a null camera, gets the current scene fog
            // colour.
            return camera != null && rendered.TryGetValue(camera, out drawn) ? drawn : RenderSettings.fogColor;
        }

        static void OnPostRender(Camera camera)
        {
            if (camera == null) return;
            // Cleanup only runs once more than 16 cameras are recorded and a new one arrives.
            // Destroyed cameras compare equal to null, and they are collected first because the
            // dictionary cannot be changed while its keys are being enumerated.
            if (rendered.Count > 16 && !rendered.ContainsKey(camera))
            {
                foreach (Camera candidate in rendered.Keys)
                    if (candidate == null) gone.Add(candidate);
                for (int i = 0; i < gone.Count; i++) rendered.Remove(gone[i]);
                gone.Clear();
            }
            rendered[camera] = RenderSettings.fogColor;
        }

        internal static void Shutdown()
        {
            if (hooked)
            {
                Camera.onPostRender -= OnPostRender;
                hooked = false;
            }
            rendered.Clear();
        }
    }
}
