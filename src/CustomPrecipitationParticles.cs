/*
 * Helpers for the mod's own precipitation particle systems: emission and clear calls that accept
 * null, switching off the components a cloned effect brings along, and keeping particles anchored
 * to the shifting world. FollowWorldShifts and GetShiftingSpace share one lazily created Transform
 * under Refs.shiftingWorld. It is used as a custom simulation space, so live particles move with
 * that transform. With no shifting world, particles fall back to plain world space.
 * DestroyShiftingSpace drops the shared anchor, and the next FollowWorldShifts call builds a fresh
 * one.
 */
namespace BetterStorm;

internal static class CustomPrecipitationParticles
{
    private static UnityEngine.Transform? shiftingSpace;

    internal static void SetEmissionRate(
        UnityEngine.ParticleSystem? particles,
        float rate)
    {
        if (particles == null)
            return;

        // The emission module is a struct handle onto the system, so assigning through this local
        // copy changes the live particle system.
        var emission = particles.emission;
        emission.rateOverTime = rate;
    }

    internal static void Clear(UnityEngine.ParticleSystem? particles)
    {
        // Passing true also clears child particle systems.
        if (particles != null)
            particles.Clear(true);
    }

    internal static void DisableInheritedComponents(
        UnityEngine.GameObject clone)
    {
        // Passing true also finds components on inactive children, so they are disabled too and
        // stay off if those children are activated later.
        foreach (var oldController in
                 clone.GetComponentsInChildren<Rain>(true))
        {
            oldController.enabled = false;
        }

        foreach (var lightParticles in
                 clone.GetComponentsInChildren<LitParticles>(true))
        {
            lightParticles.enabled = false;
        }

        foreach (var audioSource in
                 clone.GetComponentsInChildren<UnityEngine.AudioSource>(true))
        {
            // Stopped before disabling, so a source that is already playing goes silent instead of
            // only being disabled.
            audioSource.Stop();
            audioSource.enabled = false;
        }
    }

    internal static void FollowWorldShifts(
        UnityEngine.ParticleSystem? particles)
    {
        if (particles == null)
            return;

        var space = GetShiftingSpace();
        var main = particles.main;
        // With no shifting world, fall back to world space; the mode is written only when it
        // differs.
        if (space == null)
        {
            if (main.simulationSpace !=
                UnityEngine.ParticleSystemSimulationSpace.World)
            {
                main.simulationSpace =
                    UnityEngine.ParticleSystemSimulationSpace.World;
            }

            return;
        }

        // Reassign only when the mode or the anchor changed, for example after GetShiftingSpace
        // replaced the anchor because the shifting world is a different object.
        if (main.simulationSpace !=
                UnityEngine.ParticleSystemSimulationSpace.Custom ||
            main.customSimulationSpace != space)
        {
            main.simulationSpace =
                UnityEngine.ParticleSystemSimulationSpace.Custom;
            main.customSimulationSpace = space;
        }
    }

    internal static void DestroyShiftingSpace()
    {
        if (shiftingSpace != null)
            UnityEngine.Object.Destroy(shiftingSpace.gameObject);
        shiftingSpace = null;
    }

    private static UnityEngine.Transform? GetShiftingSpace()
    {
        var worldShifts = Refs.shiftingWorld;
        if (worldShifts == null)
            return null;

        // The anchor is reused only while it still hangs under the current shifting world; a
        // destroyed anchor compares equal to null through Unity's overloaded ==, so it is rebuilt
        // as well.
        if (shiftingSpace != null &&
            shiftingSpace.parent == worldShifts)
        {
            return shiftingSpace;
        }

        DestroyShiftingSpace();
        var space = new UnityEngine.GameObject(
            "Better Storm Precipitation Space");
        // Passing false keeps the new object's zero local position, so the anchor sits at the
        // shifting world's origin.
        space.transform.SetParent(worldShifts, false);
        shiftingSpace = space.transform;
        return shiftingSpace;
    }
}
