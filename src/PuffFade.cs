using System.Collections.Generic;
using UnityEngine;

namespace BetterStorm {


/// <summary>
/// The puffs' own colour-over-lifetime curves, kept at rest and faded together by a share.
/// <see cref="Set"/> rewrites the curves only when the dimming moves a step; a puff without
/// a curve of its own gets a white one while faded.
/// </summary>
internal sealed class PuffFade
{
    /// <summary>
    /// Shares snap to multiples of 1/32, so a full fade has at most 33 levels; 0.51 becomes 16/32 =
    /// 0.5. Being powers of two, these steps compare exactly.
    /// </summary>
    private const float FadeStep = 1f / 32f;

    private readonly List<ParticleSystem> systems = new List<ParticleSystem>();
    /// <summary>
    /// These two lists run parallel to the systems list, one entry per system, and Add keeps all
    /// three the same length.
    /// </summary>
    private readonly List<bool> wasEnabled = new List<bool>();
    private readonly List<ParticleSystem.MinMaxGradient> colours = new List<ParticleSystem.MinMaxGradient>();
    /// <summary>
    /// Starts at rest, so a first Set(1) leaves the recorded curves untouched.
    /// </summary>
    private float applied = 1f;

    /// <summary>Records a system's colour-over-lifetime at rest, to be faded back toward at will.</summary>
    internal void Add(ParticleSystem ps)
    {
        if (ps == null)
        {
            return;
        }

        ParticleSystem.ColorOverLifetimeModule module = ps.colorOverLifetime;
        this.systems.Add(ps);
        this.wasEnabled.Add(module.enabled);
        this.colours.Add(module.color);
    }

    /// <summary>The renderers of every recorded system.</summary>
    internal ParticleSystemRenderer[] Renderers()
    {
        ParticleSystemRenderer[] result = new ParticleSystemRenderer[this.systems.Count];
        for (int i = 0; i < this.systems.Count; i++)
        {
            result[i] = this.systems[i].GetComponent<ParticleSystemRenderer>();
        }

        return result;
    }

    /// <summary>
    /// Dims the puffs by the given share of opaque. Stepped rather than
    /// continuous, so a ride along a curve costs the module's setter a handful of
    /// times rather than every move.
    /// </summary>
    internal void Set(float share)
    {
        // Anything at or above 1 becomes exactly 1, and negatives become 0. 0.98 rounds to 31/32,
        // while 0.99 rounds up to 1 and so restores the curves.
        share = share >= 1f ? 1f : Mathf.Max(0f, Mathf.Round(share / FadeStep) * FadeStep);

        // An unchanged step writes nothing.
        if (share == this.applied)
        {
            return;
        }

        this.applied = share;
        for (int i = 0; i < this.systems.Count; i++)
        {
            ParticleSystem ps = this.systems[i];
            // A destroyed system is skipped rather than removed, which keeps the indices aligned
            // with the recorded lists.
            if (ps == null)
            {
                continue;
            }

            ParticleSystem.ColorOverLifetimeModule module = ps.colorOverLifetime;
            module.color = share >= 1f
                ? this.colours[i]
                : Faded(
                    this.wasEnabled[i] ? this.colours[i] : new ParticleSystem.MinMaxGradient(Color.white),
                    share);
            // Below full share the module is forced on so the faded alpha shows. At full share it
            // returns to its recorded state.
            module.enabled = share < 1f || this.wasEnabled[i];
        }
    }

    /// <summary>The colour-over-lifetime curve, its alpha faded by the share.</summary>
    private static ParticleSystem.MinMaxGradient Faded(ParticleSystem.MinMaxGradient gradient, float share)
    {
        switch (gradient.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Faded(gradient.color, share));

            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(
                    Faded(gradient.colorMin, share),
                    Faded(gradient.colorMax, share));

            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(
                    Faded(gradient.gradientMin, share),
                    Faded(gradient.gradientMax, share));

            default:
                // Gradient and random-colour modes both read the single gradient. The mode is
                // copied back so a random-colour curve stays one.
                return new ParticleSystem.MinMaxGradient(Faded(gradient.gradient, share)) { mode = gradient.mode };
        }
    }

    /// <summary>The same colour with its alpha faded.</summary>
    private static Color Faded(Color colour, float share)
    {
        colour.a *= share;
        return colour;
    }

    /// <summary>A gradient rebuilt with its alpha keys faded; the colours are unchanged.</summary>
    private static Gradient Faded(Gradient gradient, float share)
    {
        // A missing gradient stays missing.
        if (gradient == null)
        {
            return null;
        }

        GradientAlphaKey[] alphas = gradient.alphaKeys;
        for (int i = 0; i < alphas.Length; i++)
        {
            alphas[i].alpha *= share;
        }

        // The blend mode is carried over, so only the alpha changes.
        Gradient result = new Gradient { mode = gradient.mode };
        result.SetKeys(gradient.colorKeys, alphas);
        return result;
    }
}


}
