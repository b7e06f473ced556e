using UnityEngine;

namespace BetterStorm
{
    // The direction towards the scene's sun, scaled by its clamped intensity;
    // zero while the sun light is missing or off.
    internal static class StormSun
    {
        internal static Vector3 ToSun()
        {
            Light sun = RenderSettings.sun;
            return sun != null && sun.isActiveAndEnabled
                ? -sun.transform.forward * Mathf.Clamp01(sun.intensity) : Vector3.zero;
        }

        // How far a horizontal direction points along the sunlight's travel,
        // never negative.
        internal static float Front(Vector3 toSun, float x, float z)
        {
            // With the sun due +x at full intensity, a direction of -x gives 1. Any direction
            // facing the sun gives 0.
            return Mathf.Max(0.0f, -(toSun.x * x + toSun.z * z));
        }
    }
}
