namespace BetterStorm;

/// <summary>
/// Shuts down every effect the plugin created at runtime, for a session that's ending.
/// </summary>
static class RuntimeEffectLifecycle
{
    /// <summary>
    /// Called when a session ends; StormMusic.Shutdown disposes any pending song reads and destroys
    /// the shared source and every decoded clip.
    /// </summary>
    internal static void ShutdownTransientEffects()
    {
        ThunderPoolRegistry.Shutdown();
        StormRainVisuals.Shutdown();
        RainEffects.RestoreRainSettings();
        SandstormVisuals.Shutdown();
        GentleSnowVisuals.Shutdown();
        CustomPrecipitationParticles.DestroyShiftingSpace();
        IndoorPrecipitationExclusion.ResetCaches();
        SandstormDirt.Reset();
        MagneticSky.Restore();
        MistFogDome.Shutdown();
        StormHorizonFog.Shutdown();
        MagneticMistRain.Reset();
        StormMusic.Shutdown();
    }
}
