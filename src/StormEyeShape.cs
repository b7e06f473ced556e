using UnityEngine;

namespace BetterStorm {
/// <summary>
/// A storm's formation: the hurricane with its eye, or a <see cref="GameStorm"/> without
/// one. A game storm has no eye and sheds no calm; the fade the two share is set by
/// <see cref="FadeShare"/> and <see cref="Haze"/>.
/// </summary>
///
/// <remarks>
/// Every length here is in metres.
/// </remarks>
internal sealed class StormEyeShape
{
    /// <summary>A game storm's outer edge.</summary>
    internal const float GameStormOuterEdge = 15000f;

    /// <summary>A game storm's sight margin.</summary>
    internal const float GameStormSightMargin = 4500f;

    /// <summary>The hurricane's sight reach past the storm edge.</summary>
    internal const float HurricaneSightMargin = 9000f;

    /// <summary>The storm-reach fade's run for a game storm.</summary>
    internal const float StormSightFade = 800f;

    /// <summary>The sight fade's default width.</summary>
    internal const float SightFade = 1500f;

    /// <summary>The fade's share-to-alpha curve's exponent.</summary>
    internal const float FadeCurve = 2f;

    /// <summary>The wind at the eye's centre.</summary>
    internal const float CentreWind = 3f;

    /// <summary>The wind at the wall.</summary>
    internal const float EdgeWind = 7f;

    /// <summary>How far past the edge a point once inside still counts as in the eye.</summary>
    internal const float ExitMargin = 25f;

    /// <summary>The bottom of the band of sizes the puffs start at.</summary>
    internal const float PuffMin = 1500f;

    /// <summary>The top of that band.</summary>
    internal const float PuffMax = 3500f;

    /// <summary>The wall puffs' bottom.</summary>
    internal const float WallPuffMin = 1800f;

    /// <summary>The translucent layer's flattening.</summary>
    internal const float Flatness = 0.25f;

    /// <summary>The cloud cover's base and lower limit at the tier reference.</summary>
    internal const float CloudBase = 1450f;

    internal const float BaseLower = 500f;

    /// <summary>The lowered cloud base the tiers are rebased to.</summary>
    internal const float LoweredBase = 950f;

    /// <summary>One tier's depth within a block.</summary>
    internal const float TierDepth = 150f;

    /// <summary>The under-layer block's depth.</summary>
    internal const float FrontDepth = 600f;

    /// <summary>The opaque blocks' flattening and lift.</summary>
    internal const float UpperFlatness = 0.6f;

    internal const float UpperLift = 428.75003f;

    /// <summary>The wall tiers' vertical step.</summary>
    internal const float WallTierStep = 250f;

    internal const float FrontTierStep = 350f;

    /// <summary>How far inland the under-tier sets off from the wall.</summary>
    internal const float FrontSetBack = 0f;

    /// <summary>The under-tier's radial width.</summary>
    internal const float FrontWidth = 900f;

    /// <summary>Base translucent puffs per square kilometre of annulus.</summary>
    internal const float LayerPerKm2 = 15f;

    internal const float FrontPerKm2 = 30f;

    /// <summary>The wall's puffs per square kilometre.</summary>
    internal const float WallPerKm2 = 120f;

    /// <summary>The wall's spiral turn.</summary>
    internal const float WallTurn = 0.006f;

    /// <summary>Greys for the tier blocks.</summary>
    internal static readonly float[] Tones = { 0.84f, 1f, 0.9f, 1f, 0.94f, 1f };

    /// <summary>The hurricane, with its eye.</summary>
    internal static readonly StormEyeShape Hurricane = new StormEyeShape(
        "Hurricane", 2650f, 3050f, 2200f, 1600f, 1600f);

    /// <summary>
    /// The game storm, whatever its rank: no eye, a cloud top of 1600 m and three
    /// under-tiers.
    /// </summary>
    internal static readonly StormEyeShape GameStorm = new StormEyeShape(
        "game storm", 1600f, 3);

    internal readonly string Label;

    /// <summary>False for the game storm: the clearness and the eye read zero - no calm.</summary>
    internal readonly bool HasEye;

    internal readonly float StormEdge;

    internal readonly float ClearOuter;

    internal readonly float ClearInner;

    internal readonly float WallEmitInner;

    internal readonly float WallEmitOuter;

    internal readonly float WallTop;

    internal readonly float FullWindOuter;

    /// <summary>The spread's outer edge.</summary>
    internal readonly float StrikeOuter;

    internal readonly float WallClearSwitch;

    /// <summary>The under-tier blocks; one for the hurricane, three for the game storm.</summary>
    internal readonly int FrontTiers = 1;

    private StormEyeShape(
        string label,
        float wallEmitInner,
        float wallEmitOuter,
        float wallTop,
        float fullWindBand,
        float strikeBand)
    {
        this.Label = label;
        this.HasEye = true;
        this.StormEdge = wallEmitInner;
        // The clearness ramps over 50 m, from one wall step inside the edge to 300 m inside it.
        this.ClearOuter = wallEmitInner - WallTierStep;
        this.ClearInner = wallEmitInner - 300f;
        this.WallEmitInner = wallEmitInner;
        this.WallEmitOuter = wallEmitOuter;
        this.WallTop = wallTop;
        this.FullWindOuter = this.StormEdge + fullWindBand;
        this.StrikeOuter = this.StormEdge + strikeBand;
        // One wall step past the outer emit edge, so 3300 for the hurricane.
        this.WallClearSwitch = wallEmitOuter + WallTierStep;
    }

    /// <summary>No eye, no calm - the single-formation storm's.</summary>
    private StormEyeShape(string label, float cloudTop, int frontTiers)
    {
        this.Label = label;
        this.WallTop = cloudTop;
        this.FrontTiers = frontTiers;
    }

    /// <summary>The shared fade's share at a haze's measure, squared.</summary>
    internal static float FadeShare(float haze)
    {
        // A haze of 0.5 gives a share of 0.25; a haze of 1 or more gives 0.
        return Mathf.Pow(Mathf.Clamp01(1f - haze), FadeCurve);
    }

    /// <summary>The haze at a distance, rising smoothly to 1 at the limit over at most the given width.</summary>
    internal static float Haze(float distance, float limit, float from = 0f, float width = SightFade)
    {
        // The start sits between width and 100 m before the limit. With limit 15000, the default
        // width and from 0, the fade runs from 13500. With from 14950 it runs from 14900.
        float start = Mathf.Clamp(from, limit - width, limit - 100f);
        // Reads 0 before the start and 1 at or past the limit, eased at both ends.
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, limit, distance));
    }

    /// <summary>The sight margin this shape is seen from past the reach.</summary>
    internal float SightMargin
    {
        get
        {
            return this.HasEye ? HurricaneSightMargin : GameStormSightMargin;
        }
    }

    /// <summary>
    /// The clear eye's share, 0 outside the ring and 1 within - the fade's measure.
    /// </summary>
    internal float Clearness(float d)
    {
        if (!this.HasEye)
        {
            return 0f;
        }

        return Mathf.InverseLerp(this.ClearOuter, this.ClearInner, d);
    }

    /// <summary>
    /// Whether a point at this distance is inside the eye, with a small margin
    /// once inside. No eye, no standing.
    /// </summary>
    internal bool InEye(float d, bool wasInEye)
    {
        // Entering takes the edge, leaving takes 25 m past it, so standing on the edge does not
        // flip in and out.
        return this.HasEye && d < (wasInEye ? this.StormEdge + ExitMargin : this.StormEdge);
    }

    /// <summary>The eye's wind at a distance - 3 m/s in the centre to 7 at the wall.</summary>
    internal float EyeWind(float d)
    {
        // Held at 7 past the wall; at 1325 m in the hurricane the wind is 5.
        return Mathf.Lerp(CentreWind, EdgeWind, Mathf.Clamp01(d / this.StormEdge));
    }

    /// <summary>
    /// The under-tiers' bottoms for a top: the count from the cloud base and the
    /// step, the bottoms spread evenly up from the lowered base.
    /// </summary>
    internal static float[] TierBottoms(float top, float step, int minimum = 1)
    {
        // For example, with top 2200 and step 250: reach 600 gives four tiers, and deficit 1100
        // puts the bottoms at 950, about 1317, about 1683 and 2050.
        float reach = Mathf.Max(0f, top - TierDepth - CloudBase);
        // The small subtraction keeps an exact multiple of the step from adding a tier: a reach of
        // 500 at step 250 gives 3 tiers, not 4.
        int count = Mathf.Max(minimum, 1 + Mathf.CeilToInt(reach / step - 0.001f));
        // For the game storm's top of 1600 the reach is zero and the minimum of three applies, so
        // the bottoms are 950, 1200 and 1450.
        float deficit = Mathf.Max(0f, top - TierDepth - LoweredBase);
        float[] bottoms = new float[count];
        for (int i = 0; i < count; i++)
        {
            // A single tier sits at the lowered base.
            bottoms[i] = LoweredBase + (count > 1 ? deficit * i / (count - 1) : 0f);
        }

        return bottoms;
    }

    /// <summary>The puffs' tone for a tier block, clamped to the grey set.</summary>
    internal static float Tone(int tier)
    {
        // Tiers past the set reuse the last grey, and negatives reuse the first.
        return Tones[Mathf.Clamp(tier, 0, Tones.Length - 1)];
    }

    /// <summary>A ring's puff count at a per-square-kilometre rate, floored at one.</summary>
    internal static int Puffs(float inner, float outer, float perKm2)
    {
        // The hurricane wall, 2650 to 3050 m, is about 7.16 km², so 120 per km² gives 860 puffs.
        // Even a thin or empty ring gets one.
        return Mathf.Max(1, Mathf.RoundToInt(perKm2 * Mathf.PI * (outer * outer - inner * inner) / 1e6f));
    }

    /// <summary>
    /// A ring's thickness: one less the squared ratio of its inner to its outer edge.
    /// </summary>
    internal static float RingThickness(float inner, float outer)
    {
        // A ring from 2650 to 3050 is about 0.245 thick. A zero outer edge reads as a full disc of
        // 1.
        float share = outer > 0f ? Mathf.Clamp01(inner / outer) : 0f;
        return 1f - share * share;
    }

    /// <summary>
    /// A puff's centre in a ring, spread evenly by area.
    /// </summary>
    internal static Vector2 StrikeOffset(float u, float v, float inner, float outer)
    {
        // Lerping the squared radii spreads puffs evenly by area, where lerping the radii would
        // crowd the inner edge. With u of 0.5 on a 0 to 1000 ring the radius is about 707.
        float radius = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, u));
        float theta = v * 2f * Mathf.PI;
        return new Vector2(Mathf.Cos(theta) * radius, Mathf.Sin(theta) * radius);
    }
}


}
