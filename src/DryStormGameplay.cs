using UnityEngine;

namespace BetterStorm
{
    internal static class DryStormGameplay
    {
        /// <summary>
        /// A dry thunderstorm brings no fog: the game's floating fog is hidden while the player is
        /// inside one.
        /// </summary>
        internal static bool ShouldSuppressFog()
        {
            return GameState.playing && StormInfluenceService.TryGetCurrent(out StormInfluence influence) && influence.Kind == StormKind.DryThunderstorm;
        }
    }

    internal static class SandstormVisuals
    {
        internal static readonly Color Sand = new Color(0.78f, 0.62f, 0.4f, 1f);

        private static ParticleSystem tinted;
        private static ParticleSystem.MinMaxGradient original;

        /// <summary>
        /// Runs after the game's fog update, so the tint is laid over the colour the game has just
        /// set, toward sand by how deep the player is in the sandstorm.
        /// </summary>
        internal static void ApplyFogParticleColor(FogEffectController controller)
        {
            ParticleSystem fog = controller.fogParticles;
            if (fog == null || !GameState.playing || !StormInfluenceService.TryGetCurrent(out StormInfluence influence) || !influence.IsSandstorm)
            {
                return;
            }

            ParticleSystem.MainModule main = fog.main;
            if (tinted != fog)
            {
                tinted = fog;
                original = main.startColor;
            }
            Color colour = main.startColor.color;
            Color sand = Sand;
            sand.a = colour.a;
            main.startColor = Color.Lerp(colour, sand, influence.WeatherLerp);
        }

        internal static void Shutdown()
        {
            if (tinted != null)
            {
                ParticleSystem.MainModule main = tinted.main;
                main.startColor = original;
            }
            tinted = null;
        }
    }
}
