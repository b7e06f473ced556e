/*
 * Draws an animated aurora around a storm and reshapes two of the storm's cloud particle layers
 * into a low fog bank beneath it. Build creates the component, its ray textures and four
 * materials, then BuildMesh lays out one dynamic mesh and runs a first Animate. Each Update
 * follows the storm, fades the effect in or out, and picks which curtains draw as near or far. At
 * most every RefreshSeconds it calls Animate, which first steps the substorm cycle in Substorms;
 * that cycle sets brightness, folding, ray scroll and colour for each section before the vertices
 * are rebuilt. LateUpdate tints, fades and toggles the cloud layers; BuildCloud prepares those
 * layers and their fog-free materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterStorm;

/// <summary>
/// Lives on the holder object that Build parents under the storm. It creates and destroys its own
/// mesh, four aurora materials and three ray textures. The two cloud materials it receives are not
/// destroyed in OnDestroy; BuildCloud hands them to OwnedMaterial components.
/// </summary>
internal sealed class MistAurora : MonoBehaviour
{
    /// <summary>
    /// Each curtain is a grid of Columns by Rows vertices; SectionByCurtain must keep exactly this
    /// many entries, and the far-curtain bit mask holds one bit per curtain.
    /// </summary>
    private const int Curtains = 12;
    private const int Columns = 56;
    private const int Rows = 5;
    /// <summary>
    /// Skirt and veil strips get a slot every SkirtStep columns plus the last column: columns 0, 4,
    /// …, 52 give slots 0 to 13 and column 55 gives slot 14, so SkirtColumns is 15.
    /// </summary>
    private const int SkirtRows = 3;
    private const int SkirtStep = 4;
    private const int SkirtColumns = 15;
    /// <summary>
    /// Unity draws lower queues first. Far curtains (2997) therefore draw before the inner cloud
    /// (2998), and near curtains (3000) draw after it.
    /// </summary>
    private const int NearQueue = 3000;
    private const int FarQueue = 2997;
    private const int UnderDomeQueue = 2998;
    /// <summary>
    /// Given to the outer cloud renderer's sortingFudge, which shifts its sort order among
    /// transparent objects in the same queue.
    /// </summary>
    private const float OuterCloudFudge = -2000f;
    /// <summary>
    /// Quiet-time clamp on sideways fold sway in world units; Substorms raises it toward
    /// FoldLimitBreakup as storm strength grows.
    /// </summary>
    private const float FoldLimit = 80f;
    private const float FadeSeconds = 5f;
    /// <summary>
    /// coreOpen ramps from 0 to 1 as the camera moves from RingRadius out to RingRadius plus this
    /// width, i.e. from 3500 to 3900 units from the storm centre.
    /// </summary>
    private const float CoreFadeWidth = 400f;
    /// <summary>
    /// Animate runs at most 20 times a second, and only while the renderer is visible; per-point
    /// noise (curl, pulse, hue, edges) refreshes every EdgeRefreshSeconds.
    /// </summary>
    private const float RefreshSeconds = 0.05f;
    private const float EdgeRefreshSeconds = 0.25f;
    private const float DayGain = 2f;
    private const float DayLightStrength = 0.6f;
    private const float DayBlur = 6f;
    private const float DayNoonShare = 0.55f;
    /// <summary>
    /// Alpha factor a vertex keeps at RingRadius from the camera when coreOpen is 0. Animate turns
    /// it into the rate ln(0.3)/3500 ≈ −0.000344 per unit, so a vertex 1750 units away keeps
    /// exp(−0.602) ≈ 0.55 of its alpha.
    /// </summary>
    private const float CoreClear = 0.3f;
    private const int RayColumns = 512;
    private const int RayRows = 64;
    private const int RayCount = 120;
    /// <summary>
    /// Solid white rows above the RayRows ray rows. The texture is 72 rows tall, and v of 1 used by
    /// skirt and veil vertices lands in this band, while curtain rows stop at CurtainV.
    /// </summary>
    private const int PlainRows = 8;
    private const float CurtainV = 0.8819444f;
    /// <summary>
    /// World length of one horizontal repeat of the ray texture: a path position divided by this
    /// gives u, so 6000 units of path wrap the texture once.
    /// </summary>
    private const float RayTile = 6000f;
    /// <summary>
    /// Per-second u offset applied to all four materials in Update; at 0.003 it wraps once in about
    /// 333 seconds.
    /// </summary>
    private const float RayDrift = 0.003f;
    private const float RayFade = 0.8f;
    private const float NightGain = 1.8f;
    private const float DayUpperLift = 0.8f;
    internal const float CloudTone = 0.8f;
    /// <summary>
    /// Top height of the fog bank. The wall and top centre and height fractions below, and the
    /// skirt heights, are all multiplied by it. For example, the wall spans centre heights 90 to
    /// 337.5.
    /// </summary>
    internal const float BankTop = 450f;
    private const float WallCentreFrom = 0.2f;
    private const float WallCentreTo = 0.75f;
    private const float WallHeightFrom = 0.5f;
    private const float WallHeightTo = 1.3f;
    private const float WallWidthMin = 600f;
    private const float WallWidthMax = 1400f;
    private const float TopCentreFrom = 0.5f;
    private const float TopCentreTo = 0.8f;
    private const float TopHeightFrom = 0.33f;
    private const float TopHeightTo = 0.67f;
    private const float TopWidthMin = 800f;
    private const float TopWidthMax = 1600f;
    /// <summary>
    /// Orbital speed about the local Y axis and outward radial speed given to every bank puff, so
    /// the bank slowly turns and spreads.
    /// </summary>
    private const float BankTurn = 0.0006f;
    private const float BankDrift = 1.5f;
    /// <summary>
    /// Skirt alpha scale. Animate multiplies it by a lerp from SkirtDay to SkirtNight, giving 0.45
    /// by day and 0.03 at full night.
    /// </summary>
    private const float Skirt = 0.15f;
    private const float SkirtDay = 3f;
    private const float SkirtNight = 0.2f;
    /// <summary>
    /// Sections below this index are ring arcs placed on the circle; sections RingArcs and up index
    /// the Middle* arrays as S-shaped bands through the centre.
    /// </summary>
    private const int RingArcs = 4;
    private const float SectionReach = 200f;
    /// <summary>
    /// Curl radius in world units at full curl, scaled by curlWidth for the longer middle bands and
    /// by curlAt per point.
    /// </summary>
    private const float CurlReach = 110f;
    private const float CurlWave = 520f;
    private const float CurlSpeed = 0.35f;
    /// <summary>
    /// Curl noise between these two values maps to no curl and full curl; both thresholds drop by
    /// CurlMore times storm strength, so stormier sections curl over more of their length.
    /// </summary>
    private const float CurlFrom = 0.55f;
    private const float CurlFull = 0.7f;
    /// <summary>
    /// Each curtain gets its own on-time between PulseOnMin and PulseOnMax and off-time between
    /// PulseOffMin and PulseOffMax in PulseOn, derived from its phase.
    /// </summary>
    private const float PulseOnMin = 3f;
    private const float PulseOnMax = 5f;
    private const float PulseOffMin = 0.6f;
    private const float PulseOffMax = 7f;
    private const float PulseEdge = 0.3f;
    private const float PulseFrom = 0.62f;
    private const float PulseFull = 0.72f;
    private const int Sections = 7;
    /// <summary>
    /// Quiet gap in substorm-clock seconds between the end of one breakup and the next; the very
    /// first breakup waits FirstMin to QuietMax.
    /// </summary>
    private const float QuietMin = 240f;
    private const float QuietMax = 480f;
    private const float FirstMin = 30f;
    /// <summary>
    /// Baseline activity of a quiet section wanders between these two values by Perlin noise;
    /// activity above QuietHigh counts as storm.
    /// </summary>
    private const float QuietLow = 0.15f;
    private const float QuietHigh = 0.3f;
    private const float RiseSeconds = 15f;
    private const float FollowSeconds = 30f;
    private const float ActiveMin = 60f;
    private const float ActiveMax = 120f;
    private const float RecoverMin = 120f;
    private const float RecoverMax = 180f;
    /// <summary>
    /// Time constant of the red colour lag: red moves 63% of the way to current activity for each
    /// 90 seconds of substorm clock.
    /// </summary>
    private const float RedLag = 90f;
    private const float BrightQuiet = 0.6f;
    internal const float BrightBreakup = 1.5f;
    private const float FoldQuiet = 55f;
    private const float FoldSecond = 0.4f;
    private const float FoldSpeed = 0.25f;
    private const float FoldSpeed2 = 0.6f;
    private const float FoldSpeedUp = 3f;
    internal const float FoldBreakup = 150f;
    internal const float FoldLimitBreakup = 160f;
    /// <summary>
    /// World units per second a fully stormy section's rays scroll along the path. Divided by
    /// RayTile, it becomes a u shift of about 0.019 per second.
    /// </summary>
    private const float RayRace = 112f;
    private const float CurlMore = 0.12f;
    internal const float HemAlpha = 0.5f;
    /// <summary>
    /// Night share of breakup effects at full day. Being 0, a daytime breakup adds no extra
    /// brightness, hem or red, though folds and ray scroll still follow storm strength.
    /// </summary>
    private const float DayBreakup = 0f;
    internal const float GreenSpread = 1f;
    /// <summary>
    /// Number of hue shades in the greenLow and greenHigh palettes; greenAt indices must stay below
    /// it.
    /// </summary>
    private const int GreenSteps = 16;
    private const float HueScale = 1500f;
    private const float HueDrift = 0.01f;
    private const float VeilRedGain = 1.5f;
    private const int VeilRows = 3;
    private const float VeilAlpha = 0.06f;
    private const float VeilWave = 400f;
    private const float VeilSlope = 0.04f;

    /// <summary>
    /// Radius of the arc ring. It also marks the edge of the dome for draw order and the start of
    /// the coreOpen ramp.
    /// </summary>
    private const float RingRadius = 3500f;
    /// <summary>
    /// Angular length of each ring arc. Arcs start every 30 degrees, so neighbouring arcs overlap
    /// by 10.5 degrees.
    /// </summary>
    private const float ArcDegrees = 40.5f;
    /// <summary>
    /// Beyond this horizontal camera distance the aurora and cloud renderers are switched off.
    /// </summary>
    private const float ViewLimit = 13000f;

    private static readonly StormDefinition MistDefinition = StormCatalog.Find(CustomStormId.MagneticMist);
    /// <summary>
    /// Per-row data for the five curtain rows. RowHeight only sets how far a row leans outward (up
    /// to 120 units), RowAlpha fades the top row to zero, and row 0's alpha comes from the hem
    /// instead.
    /// </summary>
    private static readonly float[] RowHeight = { 0f, 0.06f, 0.3f, 0.65f, 1f };
    private static readonly float[] RowAlpha = { 0f, 1f, 0.85f, 0.8f, 0f };
    private static readonly Color[] RowColor =
    {
        new Color(0.85f, 0.35f, 0.75f),
        new Color(0.3f, 1f, 0.45f),
        new Color(0.35f, 0.95f, 0.5f),
        new Color(0.6f, 0.35f, 0.9f),
        new Color(0.8f, 0.25f, 0.8f)
    };
    /// <summary>
    /// Texture v for each curtain row before scaling by CurtainV. BuildRays also uses entries 1 to
    /// 3 as the points where ray fading and the day tint begin.
    /// </summary>
    private static readonly float[] RowV = { 0f, 0.1f, 0.4f, 0.7f, 1f };
    private static readonly Color DayUpperTint = new Color(1f, 0.55f, 1f);
    private static readonly float[] SkirtY = { 0.2f, 0.75f, 1.1f };
    /// <summary>
    /// Maps each of the 12 curtains to a section. Sections 0–3 are ring arcs shared by several
    /// curtains; curtains 3, 6 and 10 are the three middle bands, sections 4–6.
    /// </summary>
    private static readonly int[] SectionByCurtain = { 0, 0, 0, 4, 1, 1, 5, 2, 2, 2, 6, 3 };
    /// <summary>
    /// Radial offset from RingRadius for each ring-arc section, so the four arc groups sit on
    /// slightly different circles.
    /// </summary>
    private static readonly float[] SectionOffset = { 0f, 160f, -120f, 200f };
    private static readonly float[] SectionHeight = { 1f, 0.8f, 1.1f, 0.7f, 0.9f, 0.75f, 0.8f };
    /// <summary>
    /// Middle bands are indexed by section minus RingArcs. They give the centre in x,z, the heading
    /// in degrees, the length, the sideways bend amplitude and the number of sine waves along the
    /// length.
    /// </summary>
    private static readonly Vector2[] MiddleCentre = { new Vector2(0f, 0f), new Vector2(-700f, 1250f), new Vector2(750f, -1250f) };
    private static readonly float[] MiddleTurn = { 60f, 75f, 48f };
    private static readonly float[] MiddleLength = { 5000f, 4200f, 4200f };
    private static readonly float[] MiddleBend = { 420f, 400f, 420f };
    private static readonly float[] MiddleWaves = { 1.5f, 1f, 1f };
    private static readonly Color HemColour = new Color(1f, 0.3f, 0.65f);
    private static readonly Color GreenYellow = new Color(0.6f, 1f, 0.25f);
    private static readonly Color GreenBlue = new Color(0.15f, 0.9f, 0.7f);
    private static readonly Color UpperRed = new Color(0.85f, 0.2f, 0.5f);
    private static readonly Color TopRed = new Color(0.95f, 0.15f, 0.35f);
    private static readonly Color VeilRed = new Color(0.9f, 0.12f, 0.3f);
    private static readonly Color VeilColour = new Color(0.7f, 0.2f, 0.5f);
    private static readonly float[] VeilAt = { 0.5f, 0.745f, 1.13f };
    private static readonly float[] VeilShape = { 0f, 1f, 0f };
    private static readonly float[] SkirtAlpha = { 0f, 1f, 0f };
    private static readonly int EmisColorId = Shader.PropertyToID("_EmisColor");

    /// <summary>
    /// Override hooks: a value of zero or more replaces the computed activity, red level or pulse
    /// strength for every section in Substorms; −1 leaves the simulation alone.
    /// </summary>
    internal static float QaActivity = -1f;
    internal static float QaRed = -1f;
    internal static float QaPulses = -1f;

    private Mesh mesh;
    private Material night;
    private Material day;
    private Material nightFar;
    private Material dayFar;
    private Material outerCloud;
    private Material innerCloud;
    private Texture2D rays;
    private Texture2D dayRays;
    private Texture2D daySoftRays;
    private Vector3[] vertices;
    private Color32[] colors;
    /// <summary>
    /// Random offset in 0–100 per curtain from a fixed seed, used to decorrelate waves, noise and
    /// pulse timing between curtains.
    /// </summary>
    private float[] phase;
    /// <summary>
    /// Fade level from 0 to 1 toward Visible, moved by at most 1/FadeSeconds per second.
    /// </summary>
    private float shown;
    /// <summary>
    /// 1 for the full night look and 0 for day. Under the dome core it is forced toward 1 whatever
    /// the sun says.
    /// </summary>
    private float nightLook;
    private MeshRenderer meshRenderer;
    /// <summary>
    /// Index lists per curtain, built once; SplitCurtains concatenates them into the near and far
    /// submeshes.
    /// </summary>
    private List<int>[] curtainTriangles;
    /// <summary>
    /// Per-point values (Curtains × Columns entries) refreshed only on edge updates and reused by
    /// Animate in between.
    /// </summary>
    private float[] edgeLift;
    private float[] edgeFade;
    private float[] edgeDrop;
    private float[] curlAt;
    private float[] pulseAt;
    /// <summary>
    /// Palette index into greenLow and greenHigh for each point, from 0 to GreenSteps − 1.
    /// </summary>
    private byte[] greenAt;
    private Color32[] greenLow;
    private Color32[] greenHigh;
    /// <summary>
    /// Seconds of unscaled game time with each frame capped at 0.5 and paused while timeScale is 0;
    /// all substorm scheduling reads this clock.
    /// </summary>
    private float substormClock;
    private float lastSubstorm;
    private float nextBreakup;
    private float lastAnimate;
    private System.Random substormRandom;
    /// <summary>
    /// Per-section breakup timeline set by ScheduleBreakup: start time on substormClock, active
    /// length and recovery length.
    /// </summary>
    private float[] breakupAt;
    private float[] activeFor;
    private float[] recoverFor;
    /// <summary>
    /// Per-section lagging red level that trails activity; starts at QuietLow.
    /// </summary>
    private float[] red;
    private float[] stormAt;
    private float[] pulses;
    private float[] arcBright;
    private float[] foldHeight;
    private float[] foldLimitAt;
    private float[] foldPhase;
    private float[] foldPhase2;
    /// <summary>
    /// Per-section u offset in 0 to 1 added to each point's rayU, moving opposite ways on even and
    /// odd sections.
    /// </summary>
    private float[] rayShift;
    private float[] hemAlpha;
    private float[] veilGain;
    private Color32[] hemRow;
    private Color32[] upperRow;
    private Color32[] topRow;
    private Color32[] veilColour;
    /// <summary>
    /// Working copy of the mesh UVs; Animate rewrites only the x of curtain vertices and uploads it
    /// only when a shift moved.
    /// </summary>
    private Vector2[] uvs;
    private float[] rayU;
    private float[] pathX;
    private float[] pathZ;
    private float[] acrossX;
    private float[] acrossZ;
    private float[] alongX;
    private float[] alongZ;
    /// <summary>
    /// Distance along each curtain's path. Animate's wave functions read it, while noiseAt is the
    /// coordinate fed into noise and ray u.
    /// </summary>
    private float[] pathS;
    private float[] noiseAt;
    /// <summary>
    /// Curl scale per curtain: 1 for ring arcs, and for middle bands their column spacing over the
    /// ring's, never below 1.
    /// </summary>
    private float[] curlWidth;
    private float viewDistance;
    private ParticleSystem bankTop;
    private ParticleSystem bankWall;
    private Texture stormTexture;
    private Texture mistTexture;
    private bool bankTextureSet;
    private bool mistTextureSearched;
    /// <summary>
    /// Negative means no Animate has run since the start or since OnDisable, which forces one on
    /// the next drawn Update.
    /// </summary>
    private float lastRefresh = -1f;
    /// <summary>
    /// Starts at 1 so core fading is skipped until Update computes it from the camera distance.
    /// </summary>
    private float coreOpen = 1f;
    /// <summary>
    /// Scratch colours for the five rows of the column being built: rows 3 and 4 are set per
    /// section, rows 0 to 2 per column.
    /// </summary>
    private readonly Color32[] rowColours = new Color32[Rows];
    private float lastEdges = -1f;
    private readonly List<int> nearTriangles = new List<int>();
    private readonly List<int> farTriangles = new List<int>();
    /// <summary>
    /// Bit mask of curtains last placed in the far submeshes. It starts at −1 so the first
    /// SplitCurtains call, with mask 0, always builds the lists.
    /// </summary>
    private int farMask = -1;
    private readonly PuffFade cloudFade = new PuffFade();
    private ParticleSystemRenderer[] cloudRenderers = new ParticleSystemRenderer[0];
    /// <summary>
    /// Visibility factor from 1 down with horizontal camera distance, from StormEyeShape.Haze;
    /// scales glow and day alpha.
    /// </summary>
    private float sight = 1f;

    /// <summary>
    /// The aurora fades in only while this storm type is awake and the open-ocean check passes.
    /// </summary>
    internal static bool Visible => StormChance.IsAwake(MistDefinition) && MagneticMistOpenOcean.Check();

    /// <summary>
    /// Returns null, with both materials null, when the layer has no renderer or material or the
    /// LitCloudsNoFog shader is missing. Otherwise it clones the layer as a sibling and gives the
    /// original a fog-free copy of its material at UnderDomeQueue. The clone gets a further copy at
    /// NearQueue and a negative sorting fudge, and both copies are tied to their objects through
    /// OwnedMaterial. The original is shaped as the bank top and the clone as the ring wall. The
    /// clone's emission module is then switched off, leaving the rate ShapeBank wrote on it unused.
    /// </summary>
    internal static ParticleSystem BuildCloud(ModStormController storm, ParticleSystem layer, out Material outerMaterial, out Material innerMaterial)
    {
        outerMaterial = null;
        innerMaterial = null;
        ParticleSystemRenderer layerRenderer = layer != null ? layer.GetComponent<ParticleSystemRenderer>() : null;
        Shader noFog = Shader.Find("LitCloudsNoFog");
        if (layerRenderer == null || layerRenderer.sharedMaterial == null || noFog == null)
        {
            BetterStormPlugin.Instance?.LogFeatureInfo("Magnetic Mist: its storm cloud keeps the fogged shader (no fog-free one found).");
            return null;
        }

        // Cloned before the original's material is replaced, so the clone starts with the same
        // settings and renderer.
        GameObject outerObject = Object.Instantiate(layer.gameObject, layer.transform.parent);
        outerObject.name = "Better Storm Magnetic Mist outer cloud";
        ParticleSystem outer = outerObject.GetComponent<ParticleSystem>();

        Material inner = new Material(layerRenderer.sharedMaterial)
        {
            name = "Better Storm mist cloud (no fog)",
            shader = noFog,
            renderQueue = UnderDomeQueue
        };
        layerRenderer.sharedMaterial = inner;
        innerMaterial = inner;
        layer.gameObject.AddComponent<OwnedMaterial>().Material = inner;

        // Copied from the inner material, so it inherits the fog-free shader and texture and
        // differs only in name and queue.
        outerMaterial = new Material(inner)
        {
            name = "Better Storm mist outer cloud (no fog)",
            renderQueue = NearQueue
        };
        ParticleSystemRenderer outerRenderer = outerObject.GetComponent<ParticleSystemRenderer>();
        outerRenderer.sharedMaterial = outerMaterial;
        outerRenderer.sortingFudge = OuterCloudFudge;
        outerObject.AddComponent<OwnedMaterial>().Material = outerMaterial;

        ShapeBank(layer, storm.transform, false);
        ShapeBank(outer, storm.transform, true);
        ParticleSystem.EmissionModule emission = outer.emission;
        emission.enabled = false;
        return outer;
    }

    /// <summary>
    /// Writes the same modules for both bank layers. The cylinder-shaped emitter starts at height
    /// low and extends length high − low upward. The wall uses the outer radius with a ring
    /// thickness and the top fills a disc. Particle count comes from MagneticMistRules, and puffs
    /// are flat (size Z is 1) with random width and height.
    /// </summary>
    private static void ShapeBank(ParticleSystem ps, Transform storm, bool wall)
    {
        float top = BankTop;
        float low = (wall ? WallCentreFrom : TopCentreFrom) * top;
        float high = (wall ? WallCentreTo : TopCentreTo) * top;
        int particles = wall ? MagneticMistRules.BankWallPuffs : MagneticMistRules.BankTopPuffs;

        // If the parent sits at the storm's height with no scale, subtracting storm.position.y
        // puts the emitter base at world height low.
        ps.transform.localPosition = new Vector3(0f, low - storm.position.y, 0f);
        ps.transform.localRotation = Quaternion.identity;

        ParticleSystem.MainModule main = ps.main;
        main.maxParticles = particles;
        main.startSize3D = true;
        main.startSizeX = wall
            ? new ParticleSystem.MinMaxCurve(WallWidthMin, WallWidthMax)
            : new ParticleSystem.MinMaxCurve(TopWidthMin, TopWidthMax);
        main.startSizeY = new ParticleSystem.MinMaxCurve(
            (wall ? WallHeightFrom : TopHeightFrom) * top,
            (wall ? WallHeightTo : TopHeightTo) * top);
        main.startSizeZ = new ParticleSystem.MinMaxCurve(1f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
        rotation.enabled = false;
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.separateAxes = false;

        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = new ParticleSystem.MinMaxCurve(0f);
        velocity.y = new ParticleSystem.MinMaxCurve(0f);
        velocity.z = new ParticleSystem.MinMaxCurve(0f);
        velocity.orbitalX = new ParticleSystem.MinMaxCurve(0f);
        velocity.orbitalY = new ParticleSystem.MinMaxCurve(BankTurn);
        velocity.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
        velocity.radial = new ParticleSystem.MinMaxCurve(BankDrift);

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        // A cone volume with zero angle is a straight cylinder; the −90 degree X rotation turns
        // its length to point up.
        shape.shapeType = ParticleSystemShapeType.ConeVolume;
        shape.angle = 0f;
        shape.radius = wall ? MagneticMistRules.BankWallOuter : MagneticMistRules.BankTopRadius;
        shape.radiusThickness = wall ? StormEyeShape.RingThickness(MagneticMistRules.BankWallInner, MagneticMistRules.BankWallOuter) : 1f;
        shape.length = Mathf.Max(1f, high - low);
        shape.arc = 360f;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        shape.position = Vector3.zero;
        shape.scale = Vector3.one;

        ParticleSystem.EmissionModule emission = ps.emission;
        // Emitting maxParticles per longest lifetime keeps the population near the cap. For
        // example, 300 puffs with a 60 second lifetime emit 5 per second.
        emission.rateOverTime = particles / Mathf.Max(1f, main.startLifetime.constantMax);

        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            // Flips about half of the puffs horizontally so repeated textures look less alike.
            renderer.flip = new Vector3(0.5f, 0f, 0f);
        }
    }

    /// <summary>
    /// Looks for the game's fog texture only once, since mistTextureSearched is set before the
    /// search. It tries FogEffectController.instance first, then any loaded instance including
    /// inactive ones. Whichever texture wins, found fog or the storm's own, goes to both cloud
    /// materials. bankTextureSet is then raised even if the search failed, so LateUpdate stops
    /// calling this.
    /// </summary>
    private void SetBankTexture()
    {
        if (mistTexture == null && !mistTextureSearched)
        {
            mistTextureSearched = true;
            FogEffectController fog = FogEffectController.instance;
            if (fog == null)
            {
                FogEffectController[] found = Resources.FindObjectsOfTypeAll<FogEffectController>();
                fog = found.Length != 0 ? found[0] : null;
            }

            ParticleSystemRenderer fogRenderer = fog != null && fog.fogParticles != null
                ? fog.fogParticles.GetComponent<ParticleSystemRenderer>()
                : null;
            mistTexture = fogRenderer != null && fogRenderer.sharedMaterial != null
                ? fogRenderer.sharedMaterial.mainTexture
                : null;
            BetterStormPlugin.Instance?.LogFeatureInfo(mistTexture != null
                ? "Magnetic Mist: the fog bank takes the game's floating-mist texture (" + mistTexture.name + ")."
                : "Magnetic Mist: the game's floating-mist texture was not found (FogEffectController " + (fog != null ? "found" : "missing") + "); the fog bank keeps the storm puff's.");
        }

        Texture texture = mistTexture != null ? mistTexture : stormTexture;
        if (innerCloud != null)
        {
            innerCloud.mainTexture = texture;
        }

        if (outerCloud != null)
        {
            outerCloud.mainTexture = texture;
        }

        bankTextureSet = true;
    }

    /// <summary>
    /// Stops with a log line if Sprites/Default is missing; a missing additive shader only changes
    /// the night material. The four materials are assigned in submesh order: near night, near day,
    /// far night, far day. SplitCurtains fills submeshes 0 and 1 with near curtains and 2 and 3
    /// with far ones, so every curtain is drawn by both a night and a day material, balanced by the
    /// alphas set in Update.
    /// </summary>
    internal static void Build(ModStormController storm, Material outerCloud, Material innerCloud, ParticleSystem innerLayer, ParticleSystem ring)
    {
        Shader additive = Shader.Find("Particles/Priority Additive") ?? Shader.Find("Particles/Priority Additive (Soft)");
        Shader sprites = Shader.Find("Sprites/Default");
        if (sprites == null)
        {
            BetterStormPlugin.Instance?.LogFeatureInfo("Magnetic Mist: no aurora (Sprites/Default not found).");
            return;
        }

        GameObject holder = new GameObject("Better Storm Magnetic Mist aurora");
        holder.transform.SetParent(storm.transform, false);
        MistAurora aurora = holder.AddComponent<MistAurora>();
        aurora.rays = BuildRays(false);
        aurora.daySoftRays = BuildRays(true, DayBlur);
        // Built only when no additive shader exists. The night texture has alpha 255 and stores
        // rays in RGB, which suits additive blending, while Sprites/Default blends by alpha and
        // needs the alpha-coded day texture.
        aurora.dayRays = additive == null ? BuildRays(true) : null;
        aurora.night = new Material(additive ?? sprites)
        {
            renderQueue = NearQueue,
            mainTexture = additive != null ? aurora.rays : aurora.dayRays
        };
        aurora.day = new Material(sprites)
        {
            renderQueue = NearQueue,
            mainTexture = aurora.daySoftRays
        };
        // Far copies differ only by queue, so they draw before the inner cloud at UnderDomeQueue.
        aurora.nightFar = new Material(aurora.night) { renderQueue = FarQueue };
        aurora.dayFar = new Material(aurora.day) { renderQueue = FarQueue };
        aurora.outerCloud = outerCloud;
        aurora.innerCloud = innerCloud;
        aurora.cloudFade.Add(innerLayer);
        aurora.cloudFade.Add(ring);
        aurora.cloudRenderers = aurora.cloudFade.Renderers();
        aurora.bankTop = innerLayer;
        aurora.bankWall = ring;
        // Kept as the fallback for SetBankTexture when the game's fog texture cannot be found.
        aurora.stormTexture = innerCloud != null ? innerCloud.mainTexture : null;
        aurora.BuildMesh();

        holder.AddComponent<MeshFilter>().sharedMesh = aurora.mesh;
        MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { aurora.night, aurora.day, aurora.nightFar, aurora.dayFar };
        aurora.meshRenderer = renderer;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Every call uses seed 11, so the night, day and soft day textures share the same ray layout
    /// and differ only in blur and channel coding. Each of 120 rays adds a Gaussian bump of random
    /// width, gain and length to a base of 0.6 strength and 0.55 reach per column, wrapping around
    /// the edges. Strength is normalised to its peak. Above v = 0.1 each column fades by
    /// exp(−0.8·(v − 0.1)/reach). With reach 0.55 at v = 0.4, that gives exp(−0.436) ≈ 0.65.
    /// </summary>
    private static Texture2D BuildRays(bool forDay, float blur = 0f)
    {
        System.Random random = new System.Random(11);
        float[] strength = new float[RayColumns];
        float[] reach = new float[RayColumns];
        for (int column = 0; column < RayColumns; column++)
        {
            strength[column] = 0.6f;
            reach[column] = 0.55f;
        }

        for (int ray = 0; ray < RayCount; ray++)
        {
            float centre = (float)random.NextDouble() * RayColumns;
            float width = 1f + 3f * (float)random.NextDouble();
            float gain = 0.15f + 0.35f * (float)random.NextDouble();
            float length = 0.55f + 0.45f * (float)random.NextDouble();
            int spread = Mathf.CeilToInt(width * 3f);
            for (int offset = -spread; offset <= spread; offset++)
            {
                // Double modulo keeps column indices positive when centre plus offset is negative,
                // so rays near column 0 wrap to the right edge.
                int column = ((Mathf.FloorToInt(centre) + offset) % RayColumns + RayColumns) % RayColumns;
                float weight = Mathf.Exp(-0.5f * (offset / width) * (offset / width));
                strength[column] += gain * weight;
                reach[column] = Mathf.Max(reach[column], length * weight);
            }
        }

        // Blurring happens before the peak search, so the soft day texture is normalised to its
        // own blurred peak and still reaches full strength.
        if (blur > 0f)
        {
            strength = Blurred(strength, blur);
            reach = Blurred(reach, blur);
        }

        float peak = 0f;
        for (int column = 0; column < RayColumns; column++)
        {
            peak = Mathf.Max(peak, strength[column]);
        }

        int height = RayRows + PlainRows;
        Color32[] pixels = new Color32[RayColumns * height];
        for (int row = 0; row < RayRows; row++)
        {
            float v = row / (RayRows - 1f);
            // Day textures blend to DayUpperTint and up to 1.8 times brightness between v 0.4 and
            // 0.7, where curtain rows 2 and 3 sample.
            float upper = forDay ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RowV[2], RowV[3], v)) : 0f;
            Color32 tint = Color.Lerp(Color.white, DayUpperTint, upper);
            for (int column = 0; column < RayColumns; column++)
            {
                float fade = v <= RowV[1] ? 1f : Mathf.Exp(-RayFade * (v - RowV[1]) / Mathf.Max(0.1f, reach[column]));
                byte value = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(strength[column] / peak * fade * (1f + DayUpperLift * upper)));
                // Day pixels carry ray strength in alpha for alpha blending; night pixels carry it
                // as grey RGB with full alpha for additive blending.
                pixels[row * RayColumns + column] = forDay
                    ? new Color32(tint.r, tint.g, tint.b, value)
                    : new Color32(value, value, value, 255);
            }
        }

        for (int row = RayRows; row < height; row++)
        {
            for (int column = 0; column < RayColumns; column++)
            {
                pixels[row * RayColumns + column] = new Color32(255, 255, 255, 255);
            }
        }

        Texture2D texture = new Texture2D(RayColumns, height, TextureFormat.RGBA32, true);
        texture.name = forDay
            ? (blur > 0f ? "Better Storm aurora rays (day, soft)" : "Better Storm aurora rays (day)")
            : "Better Storm aurora rays";
        texture.wrapModeU = TextureWrapMode.Repeat;
        texture.wrapModeV = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        texture.SetPixels32(pixels);
        // Generates mipmaps and marks the texture no longer readable, so pixel data cannot be read
        // back or edited afterwards.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// Circular Gaussian blur with sigma width and a reach of three sigma. Dividing by the summed
    /// weights keeps a constant input unchanged.
    /// </summary>
    private static float[] Blurred(float[] values, float width)
    {
        int count = values.Length;
        int spread = Mathf.CeilToInt(width * 3f);
        float[] result = new float[count];
        for (int i = 0; i < count; i++)
        {
            float sum = 0f;
            float total = 0f;
            for (int offset = -spread; offset <= spread; offset++)
            {
                float weight = Mathf.Exp(-0.5f * (offset / width) * (offset / width));
                sum += weight * values[((i + offset) % count + count) % count];
                total += weight;
            }

            result[i] = sum / total;
        }

        return result;
    }

    /// <summary>
    /// Vertices sit in three blocks: curtain grids indexed (curtain × Columns + column) × Rows +
    /// row, then skirt strips, then veil strips. With the current constants that is 3360 + 1080 =
    /// 4440 vertices. The factor 2 covers skirt and veil only while VeilRows equals SkirtRows.
    /// Paths and palettes must exist before the first Animate, which fills vertices and colours
    /// before UVs are assigned.
    /// </summary>
    private void BuildMesh()
    {
        int points = Curtains * Columns;
        int vertexCount = points * Rows + 2 * Curtains * SkirtColumns * SkirtRows;
        vertices = new Vector3[vertexCount];
        colors = new Color32[vertexCount];
        phase = new float[Curtains];
        edgeLift = new float[points];
        edgeFade = new float[points];
        edgeDrop = new float[points];
        curlAt = new float[points];
        pulseAt = new float[points];
        greenAt = new byte[points];
        rayU = new float[points];
        uvs = new Vector2[vertexCount];
        breakupAt = new float[Sections];
        activeFor = new float[Sections];
        recoverFor = new float[Sections];
        red = new float[Sections];
        stormAt = new float[Sections];
        pulses = new float[Sections];
        arcBright = new float[Sections];
        foldHeight = new float[Sections];
        foldLimitAt = new float[Sections];
        foldPhase = new float[Sections];
        foldPhase2 = new float[Sections];
        rayShift = new float[Sections];
        hemAlpha = new float[Sections];
        veilGain = new float[Sections];
        hemRow = new Color32[Sections];
        upperRow = new Color32[Sections];
        topRow = new Color32[Sections];
        veilColour = new Color32[Sections];
        substormRandom = new System.Random();

        for (int section = 0; section < Sections; section++)
        {
            // A breakup time far in the past puts every section outside its cycle, so all start
            // quiet.
            breakupAt[section] = -1e6f;
            red[section] = QuietLow;
        }

        nextBreakup = Mathf.Lerp(FirstMin, QuietMax, (float)substormRandom.NextDouble());

        // Fixed seed, so curtain phases are the same in every build.
        System.Random phaseRandom = new System.Random(7);
        for (int curtain = 0; curtain < Curtains; curtain++)
        {
            phase[curtain] = (float)phaseRandom.NextDouble() * 100f;
        }

        curtainTriangles = new List<int>[Curtains];
        for (int curtain = 0; curtain < Curtains; curtain++)
        {
            List<int> triangles = curtainTriangles[curtain] = new List<int>();
            for (int column = 0; column < Columns - 1; column++)
            {
                for (int row = 0; row < Rows - 1; row++)
                {
                    int here = (curtain * Columns + column) * Rows + row;
                    // Adjacent columns are Rows indices apart, so each quad joins rows row and row
                    // + 1 of this column and the next; skirt and veil quads do the same between
                    // adjacent slots.
                    AddQuad(triangles, here, here + Rows);
                }
            }

            for (int slot = 0; slot < SkirtColumns - 1; slot++)
            {
                for (int row = 0; row < SkirtRows - 1; row++)
                {
                    int here = SkirtIndex(curtain, slot, row);
                    AddQuad(triangles, here, here + SkirtRows);
                }

                for (int row = 0; row < VeilRows - 1; row++)
                {
                    int here = VeilIndex(curtain, slot, row);
                    AddQuad(triangles, here, here + VeilRows);
                }
            }
        }

        mesh = new Mesh { name = "Better Storm aurora" };
        mesh.MarkDynamic();
        BuildPaths();
        BuildGreens();
        // At time 0 with lastAnimate 0 the step is 0, so no ray shift moves and Animate leaves
        // mesh.uv alone for the code below to set.
        Animate(0f, Vector3.zero);

        for (int curtain = 0; curtain < Curtains; curtain++)
        {
            for (int column = 0; column < Columns; column++)
            {
                // Ray u follows each point's noise coordinate, so rays stay fixed to a place along
                // the path; the curtain × 0.37 term keeps curtains from showing the same rays.
                float u = noiseAt[curtain * Columns + column] / RayTile + curtain * 0.37f;
                rayU[curtain * Columns + column] = u;
                for (int row = 0; row < Rows; row++)
                {
                    uvs[(curtain * Columns + column) * Rows + row] = new Vector2(u, RowV[row] * CurtainV);
                }

                int slot = SkirtSlot(column);
                for (int row = 0; slot >= 0 && row < SkirtRows; row++)
                {
                    // Skirt and veil vertices sample v of 1, inside the solid white rows, so their
                    // colour comes only from vertex colour.
                    uvs[SkirtIndex(curtain, slot, row)] = new Vector2(u, 1f);
                }

                for (int row = 0; slot >= 0 && row < VeilRows; row++)
                {
                    uvs[VeilIndex(curtain, slot, row)] = new Vector2(u, 1f);
                }
            }
        }

        mesh.uv = uvs;
        mesh.subMeshCount = 4;
        SplitCurtains(0);
        // Fixed bounding box spanning heights 0 to 6700 and 4322 units each side of the centre;
        // SplitCurtains does not recalculate bounds.
        float reach = 4322f;
        mesh.bounds = new Bounds(new Vector3(0f, 3350f, 0f), new Vector3(reach * 2f, 6700f, reach * 2f));
    }

    /// <summary>
    /// Adds two triangles covering the quad between index here, here + 1, next and next + 1, with
    /// consistent winding.
    /// </summary>
    private static void AddQuad(List<int> triangles, int here, int next)
    {
        triangles.Add(here);
        triangles.Add(next);
        triangles.Add(here + 1);
        triangles.Add(here + 1);
        triangles.Add(next);
        triangles.Add(next + 1);
    }

    /// <summary>
    /// Ring arcs follow a circle of RingRadius plus the section's offset. Across points outward and
    /// along follows the tangent, and distance is measured at RingRadius from the arc start. Middle
    /// bands follow a sine-bent line turned to their heading. Across is the unit tangent turned 90
    /// degrees, and distance adds up chord lengths between columns.
    /// </summary>
    private void BuildPaths()
    {
        int points = Curtains * Columns;
        pathX = new float[points];
        pathZ = new float[points];
        acrossX = new float[points];
        acrossZ = new float[points];
        alongX = new float[points];
        alongZ = new float[points];
        pathS = new float[points];
        noiseAt = new float[points];
        curlWidth = new float[Curtains];

        // Ring column spacing: 40.5 degrees is 0.707 radians × 3500 / 55 ≈ 45 units. A 5000-unit
        // middle band spaces columns at least 91 units apart, so its curlWidth is about 2.
        float ringStep = ArcDegrees * Mathf.Deg2Rad * RingRadius / (Columns - 1f);
        for (int curtain = 0; curtain < Curtains; curtain++)
        {
            int section = SectionByCurtain[curtain];
            curlWidth[curtain] = 1f;
            if (section < RingArcs)
            {
                // Arcs start 6.075 degrees before each curtain's 30-degree slot; UpdateDrawOrder's
                // middle angle adds 0.35 of the arc from the slot, which is this start plus half
                // the arc.
                float start = curtain * 360f / Curtains - ArcDegrees * 0.15f;
                float radius = RingRadius + SectionOffset[section];
                for (int column = 0; column < Columns; column++)
                {
                    int index = curtain * Columns + column;
                    float along = column / (Columns - 1f);
                    float angle = (start + along * ArcDegrees) * Mathf.Deg2Rad;
                    float sin = Mathf.Sin(angle);
                    float cos = Mathf.Cos(angle);
                    pathX[index] = sin * radius;
                    pathZ[index] = cos * radius;
                    acrossX[index] = sin;
                    acrossZ[index] = cos;
                    alongX[index] = cos;
                    alongZ[index] = -sin;
                    pathS[index] = along * ArcDegrees * Mathf.Deg2Rad * RingRadius;
                    // Absolute arc position at RingRadius, so noise lines up with angle around the
                    // ring.
                    noiseAt[index] = angle * RingRadius;
                }
            }
            else
            {
                int middle = section - RingArcs;
                float turn = MiddleTurn[middle] * Mathf.Deg2Rad;
                float turnSin = Mathf.Sin(turn);
                float turnCos = Mathf.Cos(turn);
                float length = MiddleLength[middle];
                float bend = MiddleBend[middle];
                float waves = MiddleWaves[middle];
                float distance = 0f;
                float lastX = 0f;
                float lastZ = 0f;
                for (int column = 0; column < Columns; column++)
                {
                    int index = curtain * Columns + column;
                    float along = column / (Columns - 1f);
                    float wave = 2f * Mathf.PI * waves * along;
                    float forward = (along - 0.5f) * length;
                    float side = bend * Mathf.Sin(wave);
                    float sideSlope = bend * 2f * Mathf.PI * waves * Mathf.Cos(wave);
                    float x = MiddleCentre[middle].x + turnSin * forward + turnCos * side;
                    float z = MiddleCentre[middle].y + turnCos * forward - turnSin * side;
                    // Derivative of the centre line with respect to along: length forward plus the
                    // sine's slope sideways, turned by the heading and then normalised.
                    float tangentX = turnSin * length + turnCos * sideSlope;
                    float tangentZ = turnCos * length - turnSin * sideSlope;
                    float tangentLength = Mathf.Sqrt(tangentX * tangentX + tangentZ * tangentZ);
                    tangentX /= tangentLength;
                    tangentZ /= tangentLength;
                    distance += column > 0 ? Mathf.Sqrt((x - lastX) * (x - lastX) + (z - lastZ) * (z - lastZ)) : 0f;
                    lastX = x;
                    lastZ = z;
                    pathX[index] = x;
                    pathZ[index] = z;
                    acrossX[index] = -tangentZ;
                    acrossZ[index] = tangentX;
                    alongX[index] = tangentX;
                    alongZ[index] = tangentZ;
                    pathS[index] = distance;
                    noiseAt[index] = distance;
                }

                curlWidth[curtain] = Mathf.Max(1f, distance / (Columns - 1f) / ringStep);
            }
        }
    }

    private static int SkirtIndex(int curtain, int slot, int row)
    {
        // Skirt block starts after every curtain grid vertex; each curtain owns SkirtColumns ×
        // SkirtRows entries.
        return Curtains * Columns * Rows + (curtain * SkirtColumns + slot) * SkirtRows + row;
    }

    private static int VeilIndex(int curtain, int slot, int row)
    {
        return Curtains * Columns * Rows + Curtains * SkirtColumns * SkirtRows + (curtain * SkirtColumns + slot) * VeilRows + row;
    }

    /// <summary>
    /// Returns −1 for columns with no skirt or veil; only multiples of SkirtStep and the last
    /// column get a slot.
    /// </summary>
    private static int SkirtSlot(int column)
    {
        if (column == Columns - 1)
        {
            return SkirtColumns - 1;
        }

        return column % SkirtStep != 0 ? -1 : column / SkirtStep;
    }

    /// <summary>
    /// Skips all work when the mask is unchanged. Otherwise it rebuilds both index lists from the
    /// per-curtain lists and writes near indices to submeshes 0 and 1 and far ones to 2 and 3.
    /// </summary>
    private void SplitCurtains(int mask)
    {
        if (mask == farMask)
        {
            return;
        }

        farMask = mask;
        nearTriangles.Clear();
        farTriangles.Clear();
        for (int curtain = 0; curtain < Curtains; curtain++)
        {
            ((mask & (1 << curtain)) != 0 ? farTriangles : nearTriangles).AddRange(curtainTriangles[curtain]);
        }

        mesh.SetTriangles(nearTriangles, 0, false);
        mesh.SetTriangles(nearTriangles, 1, false);
        mesh.SetTriangles(farTriangles, 2, false);
        mesh.SetTriangles(farTriangles, 3, false);
    }

    private void Update()
    {
        // The holder copies the storm's horizontal position at sea level with no rotation, so
        // local coordinates are world offsets from the storm centre.
        Vector3 stormPosition = transform.parent.position;
        transform.position = new Vector3(stormPosition.x, 0f, stormPosition.z);
        transform.rotation = Quaternion.identity;
        // Fades even while not drawn, so leaving view does not stop shown from falling.
        shown = Mathf.MoveTowards(shown, Visible ? 1f : 0f, Time.deltaTime / FadeSeconds);
        if (Time.timeScale > 0f)
        {
            // Frames are capped at half a second so a long hitch cannot jump the substorm timeline
            // far ahead.
            substormClock += Mathf.Min(Time.unscaledDeltaTime, 0.5f);
        }

        float nightLerp = Sun.sun != null ? Sun.sun.GetNightLerp() : 0f;
        Camera view = Camera.main;
        Vector3 viewLocal = view != null ? transform.InverseTransformPoint(view.transform.position) : Vector3.zero;
        viewDistance = new Vector2(viewLocal.x, viewLocal.z).magnitude;
        sight = 1f - StormEyeShape.Haze(viewDistance, ViewLimit, 0f, StormEyeShape.SightFade);

        bool draw = viewDistance < ViewLimit && shown > 0f;
        if (meshRenderer.enabled != draw)
        {
            meshRenderer.enabled = draw;
        }

        // Nothing below runs while hidden, so Animate, draw order and material updates pause until
        // the camera is close and shown is above 0.
        if (!draw)
        {
            return;
        }

        UpdateDrawOrder(viewLocal);
        coreOpen = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RingRadius, RingRadius + CoreFadeWidth, viewDistance));
        // Inside the dome core coreOpen is 0 and the night look is forced; outside it follows the
        // sun's night value.
        nightLook = Mathf.Lerp(1f, nightLerp, coreOpen);
        // After the first refresh the mesh only animates while some camera sees the renderer; the
        // next refresh after a pause uses a clamped step in Animate.
        if (lastRefresh < 0f || (Time.time - lastRefresh >= RefreshSeconds && meshRenderer.isVisible))
        {
            lastRefresh = Time.time;
            Animate(Time.time, viewLocal);
        }

        float dawn = Sun.sun != null ? Mathf.Lerp(DayNoonShare, 1f, Sun.sun.GetDawnLerp()) : 1f;
        // Night glow keeps a floor of 0.25 times the dawn factor by day. With nightLook 0 and the
        // dawn factor at its 0.55 minimum, glow is 0.1375 × shown × sight.
        float glow = shown * sight * Mathf.Lerp(0.25f * dawn, 1f, nightLook);
        float gain = Mathf.Lerp(1f, NightGain, nightLook);
        // Day materials multiply vertex colour by 2 and carry alpha 0.6 × dawn factor × shown ×
        // sight, falling to zero as nightLook reaches 1.
        Color dayColor = new Color(DayGain, DayGain, DayGain, DayLightStrength * dawn * shown * sight * (1f - nightLook));
        SetGlow(night, glow, gain);
        SetGlow(nightFar, glow, gain);
        day.color = dayColor;
        dayFar.color = dayColor;

        // All four materials share one offset so near and far, night and day copies keep their
        // rays aligned.
        Vector2 offset = new Vector2(Mathf.Repeat(Time.time * RayDrift, 1f), 0f);
        night.mainTextureOffset = offset;
        nightFar.mainTextureOffset = offset;
        day.mainTextureOffset = offset;
        dayFar.mainTextureOffset = offset;
    }

    private void LateUpdate()
    {
        // Waits until a wall layer exists before choosing the bank texture, then runs once.
        if (!bankTextureSet && bankWall != null)
        {
            SetBankTexture();
        }

        Color fogColor = RenderSettings.fogColor;
        float haze = StormEyeShape.Haze(viewDistance, ViewLimit, 0f, StormEyeShape.SightFade);
        // Cloud emission moves from a darker fog colour nearby to the plain fog colour as distance
        // haze grows.
        Color emission = Color.Lerp(fogColor * CloudTone, fogColor, haze);
        emission.a = 1f;
        SetEmission(innerCloud, emission);
        SetEmission(outerCloud, emission);
        cloudFade.Set(StormEyeShape.FadeShare(haze) * shown);

        // Cloud renderers are only touched when their enabled state has to change.
        bool cloudsOn = ModStormController.MistCloudOn && viewDistance < ViewLimit && shown > 0f;
        for (int i = 0; i < cloudRenderers.Length; i++)
        {
            if (cloudRenderers[i] != null && cloudRenderers[i].enabled != cloudsOn)
            {
                cloudRenderers[i].enabled = cloudsOn;
            }
        }
    }

    /// <summary>
    /// Skips materials that are null or whose shader has no _EmisColor property.
    /// </summary>
    private static void SetEmission(Material material, Color emission)
    {
        if (material != null && material.HasProperty(EmisColorId))
        {
            material.SetColor(EmisColorId, emission);
        }
    }

    /// <summary>
    /// Under the dome every curtain is near and the outer cloud takes UnderDomeQueue. Outside, a
    /// ring arc goes far when its middle direction points away from the camera, i.e. the dot
    /// product with the view offset is negative. Middle bands always go far. The outer cloud then
    /// moves to NearQueue.
    /// </summary>
    private void UpdateDrawOrder(Vector3 viewLocal)
    {
        Vector2 view = new Vector2(viewLocal.x, viewLocal.z);
        bool underDome = view.magnitude < RingRadius;
        int mask = 0;
        if (!underDome)
        {
            for (int curtain = 0; curtain < Curtains; curtain++)
            {
                float middle = (curtain * 360f / Curtains + ArcDegrees * 0.35f) * Mathf.Deg2Rad;
                if (SectionByCurtain[curtain] >= RingArcs || Mathf.Sin(middle) * view.x + Mathf.Cos(middle) * view.y < 0f)
                {
                    mask |= 1 << curtain;
                }
            }
        }

        SplitCurtains(mask);
        int queue = underDome ? UnderDomeQueue : NearQueue;
        if (outerCloud != null && outerCloud.renderQueue != queue)
        {
            outerCloud.renderQueue = queue;
        }
    }

    /// <summary>
    /// Shaders with _TintColor get gain in RGB and glow in alpha, both halved; other shaders get
    /// white with glow as alpha in the main colour.
    /// </summary>
    private static void SetGlow(Material material, float glow, float gain)
    {
        if (material.HasProperty("_TintColor"))
        {
            material.SetColor("_TintColor", new Color(0.5f * gain, 0.5f * gain, 0.5f * gain, 0.5f * glow));
            return;
        }

        material.color = new Color(1f, 1f, 1f, glow);
    }

    /// <summary>
    /// Resets so that re-enabling fades in from zero and forces a fresh Animate.
    /// </summary>
    private void OnDisable()
    {
        shown = 0f;
        lastRefresh = -1f;
    }

    /// <summary>
    /// Values of 1 or more map to 255; smaller values are rounded to the nearest byte.
    /// </summary>
    private static byte ToAlpha(float value)
    {
        return value >= 1f ? (byte)255 : (byte)(value * 255f + 0.5f);
    }

    /// <summary>
    /// Builds every vertex position and colour from the substorm state. Time running backwards, as
    /// on the first call, also forces an edge refresh. Each curtain column gets a sway clamped to
    /// the section's fold limit plus a curl circle. Alpha comes from an arch that fades both ends,
    /// noise, section brightness, pulse dips and, near the core, distance to the camera. Rows 2 to
    /// 4 are spread evenly from full to top. Skirt and veil columns then add their strips.
    /// </summary>
    private void Animate(float time, Vector3 viewLocal)
    {
        bool edges = lastEdges < 0f || time < lastEdges || time - lastEdges >= EdgeRefreshSeconds;
        if (edges)
        {
            lastEdges = time;
        }

        // Step is clamped to 0–0.5 seconds, so the first call after a pause or a backward jump
        // moves folds and rays by at most half a second.
        float step = Mathf.Clamp(time - lastAnimate, 0f, 0.5f);
        lastAnimate = time;
        bool raysMoved = Substorms(step, edges);
        float skirtStrength = ModStormController.MistCloudOn ? Skirt * Mathf.Lerp(SkirtDay, SkirtNight, nightLook) : 0f;
        float coreFalloff = Mathf.Log(Mathf.Clamp(CoreClear, 0.001f, 1f)) / RingRadius;

        for (int curtain = 0; curtain < Curtains; curtain++)
        {
            int section = SectionByCurtain[curtain];
            float curtainPhase = phase[curtain];
            float curl = curlWidth[curtain];
            float brightness = (0.55f + 0.45f * Mathf.PerlinNoise(time * 0.015f, 3.7f * section + 1.3f)) * arcBright[section];
            float height = SectionHeight[section];
            float fold = foldHeight[section];
            float secondFold = fold * FoldSecond;
            float limit = foldLimitAt[section];
            float foldAt = foldPhase[section] + curtainPhase;
            float foldAt2 = curtainPhase * 2f - foldPhase2[section];
            float shift = rayShift[section];
            float curlLow = CurlFrom - CurlMore * stormAt[section];
            float curlHigh = CurlFull - CurlMore * stormAt[section];
            // Pulses dim only during a curtain's off time: PulseOn is 1 while on, giving depth 0,
            // and 0 while off, giving the full pulse strength.
            float pulseDepth = pulses[section] > 0f ? pulses[section] * (1f - PulseOn(time, curtainPhase)) : 0f;
            rowColours[3] = upperRow[section];
            rowColours[4] = topRow[section];
            float hem = hemAlpha[section];

            for (int column = 0; column < Columns; column++)
            {
                float along = column / (Columns - 1f);
                int index = curtain * Columns + column;
                float distance = pathS[index];
                float sideX = acrossX[index];
                float sideZ = acrossZ[index];
                // Two sine waves of 420 and 150 unit wavelength, the second scaled by FoldSecond.
                // Their sum is clamped to ±limit, e.g. ±80 when quiet.
                float sway = Mathf.Clamp(
                    fold * Mathf.Sin(distance / 420f + foldAt) + secondFold * Mathf.Sin(distance / 150f + foldAt2),
                    -limit,
                    limit);
                float baseHeight = 220f + 70f * Mathf.Sin(distance / 900f + curtainPhase);
                float span = (3000f + 750f * Mathf.Sin(distance / 1300f + curtainPhase * 3f)) * height;
                // Sin of π × along is 0 at both ends and 1 mid-path. Alpha uses its 1.5 power, so
                // curtain ends fade smoothly to nothing.
                float arch = Mathf.Max(0f, Mathf.Sin(Mathf.PI * along));

                if (edges)
                {
                    float noise = noiseAt[index];
                    curlAt[index] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(curlLow, curlHigh, Mathf.PerlinNoise(noise / 1800f + curtain * 2.9f, time * 0.02f + 40f)));
                    pulseAt[index] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PulseFrom, PulseFull, Mathf.PerlinNoise(noise / 700f + curtain * 4.1f, time * 0.05f + 60f)));
                    // Perlin output is stretched 1.5 times about 0.5 and clamped, widening the hue
                    // spread before it is cut into GreenSteps bins; the Min keeps hue 1 in the
                    // last bin.
                    float hue = Mathf.Clamp01((Mathf.PerlinNoise(noise / HueScale + curtain * 1.7f, time * HueDrift + 80f) - 0.5f) * 1.5f + 0.5f);
                    greenAt[index] = (byte)Mathf.Min(GreenSteps - 1, (int)(hue * GreenSteps));
                }

                float alpha = arch * Mathf.Sqrt(arch)
                    * (0.55f + 0.45f * Mathf.PerlinNoise(distance / 260f + time * 0.3f, curtainPhase))
                    * brightness
                    * (1f - pulseDepth * pulseAt[index]);
                float curlRadius = CurlReach * curl * curlAt[index];
                float curlAngle = distance / (CurlWave * curl) * 2f * Mathf.PI - time * CurlSpeed + curtainPhase;
                float sideOffset = sway + curlRadius * Mathf.Sin(curlAngle);
                float alongOffset = curlRadius * Mathf.Cos(curlAngle);
                float x = pathX[index] + sideX * sideOffset + alongX[index] * alongOffset;
                float z = pathZ[index] + sideZ * sideOffset + alongZ[index] * alongOffset;
                float core = 1f;
                if (coreOpen < 1f)
                {
                    float dx = x - viewLocal.x;
                    float dz = z - viewLocal.z;
                    // Alpha fades with distance from the camera while it is under the core: exp of
                    // the falloff rate times distance, blended back to 1 as coreOpen rises.
                    core = Mathf.Lerp(Mathf.Exp(coreFalloff * Mathf.Sqrt(dx * dx + dz * dz)), 1f, coreOpen);
                    alpha *= core;
                }

                if (edges)
                {
                    float noise = noiseAt[index];
                    edgeLift[index] = Mathf.Lerp(300f, 1600f, Mathf.Clamp01(
                        0.6f * Mathf.PerlinNoise(noise / 500f + curtain * 7.3f, time * 0.03f)
                        + 0.4f * Mathf.PerlinNoise(noise / 90f + curtain * 3.1f, time * 0.08f + 5f)));
                    edgeFade[index] = Mathf.Lerp(100f, 500f, Mathf.Clamp01(Mathf.PerlinNoise(noise / 60f + curtain, 9f)));
                    edgeDrop[index] = 0.35f * Mathf.Clamp01(
                        0.5f * Mathf.PerlinNoise(noise / 280f + curtain * 5.7f, time * 0.04f + 20f)
                        + 0.5f * Mathf.PerlinNoise(noise / 60f + curtain * 2.3f, time * 0.1f + 30f));
                }

                float lift = edgeLift[index];
                float fade = edgeFade[index];
                // Example: base 220, span 3000 and drop 0.1 give top 2920; lift 800 and fade 300
                // give full 1320 and bottom 1020. The Min calls keep full at least 300 below top
                // and bottom at least 50 below full.
                float top = baseHeight + span * (1f - edgeDrop[index]);
                float full = Mathf.Min(baseHeight + lift + fade, top - 300f);
                float bottom = Mathf.Min(baseHeight + lift, full - 50f);
                Color32 green = greenLow[greenAt[index]];
                // Row 0 is the hem. It takes the hem colour only while hemAlpha is positive and
                // the green otherwise, and its alpha is hem × alpha, so it vanishes when quiet.
                rowColours[0] = hem > 0f ? hemRow[section] : green;
                rowColours[1] = green;
                rowColours[2] = greenHigh[greenAt[index]];
                float u = rayU[index] + shift;

                for (int row = 0; row < Rows; row++)
                {
                    int vertex = (curtain * Columns + column) * Rows + row;
                    // Rows lean outward along the across direction by up to 120 units at the top
                    // row.
                    float lean = RowHeight[row] * 120f;
                    float y;
                    if (row == 0)
                    {
                        y = bottom;
                    }
                    else if (row == 1)
                    {
                        y = full;
                    }
                    else
                    {
                        y = Mathf.Lerp(full, top, (row - 1) / 3f);
                    }

                    vertices[vertex] = new Vector3(x + sideX * lean, y, z + sideZ * lean);
                    Color32 color = rowColours[row];
                    color.a = ToAlpha((row == 0 ? hem : RowAlpha[row]) * alpha);
                    colors[vertex] = color;
                    if (raysMoved)
                    {
                        uvs[vertex].x = u;
                    }
                }

                int slot = SkirtSlot(column);
                for (int row = 0; slot >= 0 && row < SkirtRows; row++)
                {
                    int vertex = SkirtIndex(curtain, slot, row);
                    // Skirt strips stand at the curtain's swayed and curled base at heights 90,
                    // 337.5 and 495, inside the fog bank. Only the middle row has alpha.
                    vertices[vertex] = new Vector3(x, SkirtY[row] * BankTop, z);
                    Color32 color = green;
                    color.a = ToAlpha(SkirtAlpha[row] * skirtStrength * alpha);
                    colors[vertex] = color;
                }

                // Veil alpha uses the arch to the 0.75 power and ignores pulses and row alpha, so
                // the veil fades more gently toward the ends than the curtain.
                float veilStrength = slot >= 0 ? VeilAlpha * veilGain[section] * brightness * core * Mathf.Pow(arch, 0.75f) : 0f;
                float veilHeight = slot >= 0 ? (3000f + VeilWave * Mathf.Sin(noiseAt[index] / 1600f + section * 2.1f)) * height : 0f;
                for (int row = 0; slot >= 0 && row < VeilRows; row++)
                {
                    int vertex = VeilIndex(curtain, slot, row);
                    float rise = veilHeight * VeilAt[row];
                    float lean = sway + VeilSlope * rise;
                    // Veils follow the plain path plus sway, without curl, and lean further
                    // outward by 4% of their rise.
                    vertices[vertex] = new Vector3(pathX[index] + sideX * lean, baseHeight + rise, pathZ[index] + sideZ * lean);
                    Color32 color = veilColour[section];
                    color.a = ToAlpha(VeilShape[row] * veilStrength);
                    colors[vertex] = color;
                }
            }
        }

        mesh.vertices = vertices;
        mesh.colors32 = colors;
        // UVs are uploaded only when some section's ray shift moved this step.
        if (raysMoved)
        {
            mesh.uv = uvs;
        }
    }

    /// <summary>
    /// Advances the substorm cycle on substormClock and writes all per-section values Animate
    /// reads. Each section rises from quiet to 1 over RiseSeconds, stays at 1 for its active time,
    /// then eases back over its recovery time, pulsing during recovery. Returns whether any
    /// section's rays moved.
    /// </summary>
    private bool Substorms(float step, bool edges)
    {
        float clock = substormClock;
        float elapsed = Mathf.Max(0f, clock - lastSubstorm);
        lastSubstorm = clock;
        // ScheduleBreakup sets the next breakup at least QuietMin after every section has
        // finished, so this loop ends after one call unless the clock jumped far ahead.
        while (clock >= nextBreakup)
        {
            ScheduleBreakup(nextBreakup);
        }

        bool raysMoved = false;
        // nightShare is 0 by day and 1 at full night, and scales the night-only breakup effects.
        float nightShare = Mathf.Lerp(DayBreakup, 1f, nightLook);
        for (int section = 0; section < Sections; section++)
        {
            float quiet = Mathf.Lerp(QuietLow, QuietHigh, Mathf.Clamp01(Mathf.PerlinNoise(clock * HueDrift, section * 3.3f + 11f)));
            float activity = quiet;
            float pulse = 0f;
            float since = clock - breakupAt[section];
            float activeEnd = RiseSeconds + activeFor[section];
            float recoverEnd = activeEnd + recoverFor[section];
            if (since >= 0f && since < recoverEnd)
            {
                if (since < RiseSeconds)
                {
                    activity = Mathf.SmoothStep(quiet, 1f, since / RiseSeconds);
                }
                else if (since < activeEnd)
                {
                    activity = 1f;
                }
                else
                {
                    float recovered = (since - activeEnd) / recoverFor[section];
                    activity = Mathf.SmoothStep(1f, quiet, recovered);
                    // Pulse envelope rises over the first 10% of recovery and falls over the last
                    // 25%. With a 150 second recovery, 7.5 seconds in gives 0.5, and mid-recovery
                    // gives 1.
                    pulse = Mathf.Clamp01(recovered / 0.1f) * Mathf.Clamp01((1f - recovered) / 0.25f);
                }
            }

            if (QaActivity >= 0f)
            {
                activity = QaActivity;
            }

            if (QaPulses >= 0f)
            {
                pulse = QaPulses;
            }

            // Red eases toward activity with factor 1 − exp(−elapsed/90). elapsed is the substorm
            // clock time since the last call, so hidden time still moves red on the next call.
            red[section] = QaRed >= 0f
                ? QaRed
                : red[section] + (activity - red[section]) * (1f - Mathf.Exp(-elapsed / RedLag));
            // Storm strength is 0 at activity 0.3 or less and 1 at full activity; folds, curl, ray
            // scroll and hem scale with it.
            float storm = Mathf.InverseLerp(QuietHigh, 1f, activity);
            stormAt[section] = storm;
            pulses[section] = pulse;
            // By day activity is capped at QuietHigh before lerping brightness, so only night
            // breakups push arcs toward BrightBreakup.
            arcBright[section] = Mathf.Lerp(BrightQuiet, BrightBreakup, Mathf.Lerp(Mathf.Min(activity, QuietHigh), activity, nightShare));
            foldHeight[section] = Mathf.Lerp(FoldQuiet, FoldBreakup, storm);
            foldLimitAt[section] = Mathf.Lerp(FoldLimit, FoldLimitBreakup, storm);
            float speed = Mathf.Lerp(1f, FoldSpeedUp, storm);
            foldPhase[section] = Mathf.Repeat(foldPhase[section] + FoldSpeed * speed * step, 2f * Mathf.PI);
            foldPhase2[section] = Mathf.Repeat(foldPhase2[section] + FoldSpeed2 * speed * step, 2f * Mathf.PI);
            if (storm > 0f && step > 0f)
            {
                // Even sections scroll rays one way and odd ones the other. At full storm a 0.05
                // second step moves u by 112 × 0.05 / 6000 ≈ 0.00093.
                rayShift[section] = Mathf.Repeat(rayShift[section] + ((section & 1) == 0 ? 1f : -1f) * RayRace * storm * step / RayTile, 1f);
                raysMoved = true;
            }

            if (edges)
            {
                // Colours only change on edge refreshes. Red share starts only once the lagging
                // red passes QuietHigh, so a fresh breakup turns the hem pink before the upper
                // rows redden.
                float redShare = Mathf.InverseLerp(QuietHigh, 1f, red[section]) * nightShare;
                hemRow[section] = Color.Lerp(RowColor[1], HemColour, storm * nightShare);
                hemAlpha[section] = HemAlpha * storm * nightShare;
                upperRow[section] = Color.Lerp(RowColor[3], UpperRed, redShare);
                topRow[section] = Color.Lerp(RowColor[4], TopRed, redShare);
                veilColour[section] = Color.Lerp(VeilColour, VeilRed, redShare);
                veilGain[section] = Mathf.Lerp(1f, VeilRedGain, redShare);
            }
        }

        return raysMoved;
    }

    /// <summary>
    /// One random section breaks up at now and each other one 3 to 30 seconds later. Each is active
    /// 60 to 120 seconds and recovers over 120 to 180. The next breakup is set 240 to 480 seconds
    /// after the latest section ends, at most 30 + 15 + 120 + 180 = 345 seconds after now.
    /// </summary>
    private void ScheduleBreakup(float now)
    {
        int first = substormRandom.Next(Sections);
        float lastEnd = now;
        for (int section = 0; section < Sections; section++)
        {
            breakupAt[section] = now + (section == first ? 0f : Mathf.Lerp(3f, FollowSeconds, (float)substormRandom.NextDouble()));
            activeFor[section] = Mathf.Lerp(ActiveMin, ActiveMax, (float)substormRandom.NextDouble());
            recoverFor[section] = Mathf.Lerp(RecoverMin, RecoverMax, (float)substormRandom.NextDouble());
            lastEnd = Mathf.Max(lastEnd, breakupAt[section] + RiseSeconds + activeFor[section] + recoverFor[section]);
        }

        nextBreakup = lastEnd + Mathf.Lerp(QuietMin, QuietMax, (float)substormRandom.NextDouble());
    }

    /// <summary>
    /// Setting the next breakup to the current clock makes the next Substorms call schedule one
    /// immediately; it needs a drawn, refreshing frame to take effect.
    /// </summary>
    internal void StartBreakup()
    {
        nextBreakup = substormClock;
    }

    /// <summary>
    /// Curtain phase picks on- and off-lengths and a start offset. Inside the on window the value
    /// ramps to 1 within PulseEdge of either edge, so a 4 second window reads 0.5 at 0.15 seconds.
    /// The off window returns 0.
    /// </summary>
    private static float PulseOn(float time, float ph)
    {
        float on = Mathf.Lerp(PulseOnMin, PulseOnMax, Mathf.Repeat(ph * 1.7f, 1f));
        float off = Mathf.Lerp(PulseOffMin, PulseOffMax, Mathf.Repeat(ph * 3.1f, 1f));
        float at = Mathf.Repeat(time + ph * 7f, on + off);
        if (at < on)
        {
            return Mathf.Min(1f, Mathf.Min(at, on - at) / PulseEdge);
        }

        return 0f;
    }

    /// <summary>
    /// Shades run from −0.9375 for step 0 to +0.9375 for step 15. Negative steps blend the base
    /// greens toward GreenBlue and positive ones toward GreenYellow, by the shade's magnitude times
    /// GreenSpread.
    /// </summary>
    private void BuildGreens()
    {
        greenLow = new Color32[GreenSteps];
        greenHigh = new Color32[GreenSteps];
        for (int step = 0; step < GreenSteps; step++)
        {
            float shade = ((step + 0.5f) / GreenSteps * 2f - 1f) * GreenSpread;
            Color target = shade >= 0f ? GreenYellow : GreenBlue;
            greenLow[step] = Color.Lerp(RowColor[1], target, Mathf.Abs(shade));
            greenHigh[step] = Color.Lerp(RowColor[2], target, Mathf.Abs(shade));
        }
    }

    /// <summary>
    /// Frees only what this component created; the cloud materials and particle layers passed to
    /// Build are left to their own objects.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh != null)
        {
            Destroy(mesh);
        }

        if (night != null)
        {
            Destroy(night);
        }

        if (day != null)
        {
            Destroy(day);
        }

        if (nightFar != null)
        {
            Destroy(nightFar);
        }

        if (dayFar != null)
        {
            Destroy(dayFar);
        }

        if (rays != null)
        {
            Destroy(rays);
        }

        if (dayRays != null)
        {
            Destroy(dayRays);
        }

        if (daySoftRays != null)
        {
            Destroy(daySoftRays);
        }
    }
}
