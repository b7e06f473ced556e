using UnityEngine;

namespace BetterStorm
{
    internal static class MagneticSky
    {
        /// <summary>
        /// -1 marks that no original has been recorded. Shadow strengths are never negative, so the
        /// marker cannot clash with a real value.
        /// </summary>
        static float sunOriginal = -1.0f;
        static float moonOriginal = -1.0f;
        static Light sun;
        static Light moon;

        internal static float Depth { get; private set; }
        // The stronger of the mist's depth and gentle snow's overcast; it fades
        // the sun's and the moon's shadows.
        internal static float Cover { get; private set; }

        internal static bool MoonHidden { get; set; }

        internal static void Tick()
        {
            StormInfluence influence;
            bool has = StormInfluenceService.TryGetCurrent(out influence);
            // Depth is nonzero only inside magnetic mist.
            Depth = has && influence.IsMagneticMist ? influence.WeatherLerp : 0.0f;
            // Mist depth or gentle snow's overcast, whichever is stronger.
            Cover = Mathf.Max(Depth, has && influence.IsGentleSnow
                ? GentleSnowRules.Overcast(influence.CenterDistance) : 0.0f);

            // Both lights come and go with the scene; remember each one's own
            // shadow strength to restore it.
            Track(ref sun, ref sunOriginal, Sun.sun != null ? Sun.sun.GetComponent<Light>() : null);
            Track(ref moon, ref moonOriginal, Moon.instance != null ? Moon.instance.moonlightWorld : null);

            // Scaling the recorded original rather than the current value keeps ticks from
            // compounding. For example, a Cover of 0.4 leaves 60% of the original shadow.
            if (sun != null) sun.shadowStrength = sunOriginal * (1.0f - Cover);
            if (moon != null) moon.shadowStrength = moonOriginal * (1.0f - Cover);
        }

        /// <summary>
        /// When the light changes, the old light gets its original strength back before the new
        /// light's strength is recorded.
        /// </summary>
        static void Track(ref Light tracked, ref float original, Light current)
        {
            if (current == tracked) return;
            if (tracked != null && original >= 0.0f) tracked.shadowStrength = original;
            tracked = current;
            original = current != null ? current.shadowStrength : -1.0f;
        }

        /// <summary>
        /// Leaves both lights at their own strengths and forgets them, so the next Tick records
        /// them afresh.
        /// </summary>
        internal static void Restore()
        {
            Depth = 0.0f;
            Cover = 0.0f;
            if (sun != null && sunOriginal >= 0.0f) sun.shadowStrength = sunOriginal;
            if (moon != null && moonOriginal >= 0.0f) moon.shadowStrength = moonOriginal;
            sun = null;
            moon = null;
            sunOriginal = -1.0f;
            moonOriginal = -1.0f;
        }
    }
}
