/*
 * Drives a single shared fog dome from the storm state, showing it at the magnetic mist's fog
 * factor for the distance to the centre, or hiding it when no mist is current.
 */
using UnityEngine;

namespace BetterStorm
{
    internal static class MistFogDome
    {
        internal const string ShaderName = "Legacy Shaders/Particles/Alpha Blended";
        /// <summary>
        /// With fullTo and fadeTo both at 90, every elevation above the horizon is fully fogged.
        /// </summary>
        static readonly FogDome dome = new FogDome(
            "Better Storm Mist Fog Dome", 90.0f, 90.0f, true);

        internal static float Alpha { get { return dome.Alpha; } }

        internal static void Tick()
        {
            StormInfluence influence;
            dome.Show(StormInfluenceService.TryGetCurrent(out influence) && influence.IsMagneticMist
                ? MagneticMistRules.FogFactor(influence.CenterDistance) : 0.0f);
        }

        static void OnPreCull(Camera camera) { dome.OnPreCull(camera); }

        internal static void Shutdown()
        {
            dome.Shutdown();
        }
    }
}
