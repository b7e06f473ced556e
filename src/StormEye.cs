/*
 * Reshapes one storm's bottom cloud particle layer into a flat ring around the storm centre, and
 * adds cloned particle systems for eye-wall tiers and storm-front tiers of twelve sectors each.
 * Build saves the layer's original settings. RemoveFromGameStorm writes them back and then
 * destroys the component, whose OnDestroy frees the clones and the fog-free materials. Each frame,
 * LateUpdate mirrors the layer's emission onto every clone, resizes the ring from the storm radius
 * and weather range, and calls UpdateLook. UpdateLook picks fogged or fog-free materials, colours,
 * sort offsets, the sun and night tint, and the cover dome. A static dictionary maps each storm to
 * its eye so that ShapeOf and ClearnessOf can answer for other code.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterStorm
{
    internal sealed class StormEye : MonoBehaviour
    {
        /// <summary>
        /// One cloned particle system: a wall tier or a single sector of a front tier.
        /// </summary>
        private sealed class Tier
        {
            internal ParticleSystem Particles;
            internal ParticleSystemRenderer Renderer;
            /// <summary>
            /// How far inside ringOuter this front's outer edge sits; it stays 0 for walls.
            /// </summary>
            internal float SetBack;
            /// <summary>
            /// Tier number; it picks the start tone, the brightness entry in Shaded and the sort
            /// step in UpdateFrontOrder.
            /// </summary>
            internal int Index;
            /// <summary>
            /// 0 to FrontSectors-1 for fronts and always 0 for walls; only sector 0 sets the colour
            /// of, and later destroys, a material shared by its tier.
            /// </summary>
            internal int Sector;
            /// <summary>
            /// Untinted start colour; UpdateSunTint multiplies it by the current tint rather than
            /// compounding earlier tints.
            /// </summary>
            internal Color Colour;
            /// <summary>
            /// Fog-free material. All sectors of one front tier hold the same instance, and each
            /// wall tier has its own. Null when no fog-free template exists.
            /// </summary>
            internal Material Clear;
        }

        /// <summary>
        /// Snapshot of everything Build changes on the storm's own layer, so RemoveFromGameStorm
        /// can restore it field by field.
        /// </summary>
        private sealed class SavedLayer
        {
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal int MaxParticles;
            internal ParticleSystem.MinMaxCurve Rate;
            internal ParticleSystem.MinMaxCurve StartSize;
            internal ParticleSystem.MinMaxCurve StartRotation;
            internal ParticleSystem.MinMaxGradient StartColor;
            internal bool SizeEnabled;
            internal bool SizeSeparate;
            internal bool RotationEnabled;
            internal ParticleSystem.MinMaxCurve SizeX;
            internal ParticleSystem.MinMaxCurve SizeY;
            internal ParticleSystem.MinMaxCurve SizeZ;
            internal Vector3 Flip;
            internal ParticleSystemShapeType ShapeType;
            internal float Angle;
            internal float Radius;
            internal float RadiusThickness;
            internal float Length;
            internal float Arc;
            internal Vector3 ShapeRotation;
            internal Vector3 ShapePosition;
            internal Vector3 ShapeScale;
            internal Material Material;
            internal int Layer;
            internal float Fudge;
            /// <summary>
            /// Filled only by BuildForGameStorm; 0 or less means RemoveFromGameStorm leaves the
            /// storm's particle distance alone.
            /// </summary>
            internal float CloudDistance;
        }

        private WanderingStorm storm;
        private ModStormController controller;
        /// <summary>
        /// The storm's own bottom particle system, reshaped in place rather than copied; every tier
        /// is cloned from it.
        /// </summary>
        private ParticleSystem layer;
        private ParticleSystemRenderer layerRenderer;
        /// <summary>
        /// The layer's original material. It stays the fogged choice for the layer and every tier,
        /// and it is never destroyed here.
        /// </summary>
        private Material own;
        /// <summary>
        /// Fog-free copies made in Build; both are null when the shader or the emission colour
        /// property is missing, and then everything keeps the fogged material.
        /// </summary>
        private Material cloudClear;
        private Material wallClear;
        /// <summary>
        /// Created on the first UpdateLook that reaches the cover step, and only for shapes with an
        /// eye.
        /// </summary>
        private FogDome cover;
        private SavedLayer saved;
        /// <summary>
        /// Emission state of the previous frame; the rise from off to on triggers the prewarm in
        /// LateUpdate.
        /// </summary>
        private bool emitting;
        private const float WhiteTone = 0.8f;
        private const float NightShade = 2f;
        private const float NightPuff = 0.5f;
        private const int CloudLayer = 20;
        private const float StormTone = 0.85f;
        private const float WallStormTone = 0.49f;
        private const float EyeOpenSeconds = 1.5f;
        private bool moonKept;
        private const float SwapOn = 0.002f;
        private const float OutsideWhiteFrom = 0.5f;
        /// <summary>
        /// Whether the deck currently uses fog-free materials; it is kept between frames so
        /// UpdateLook can switch it with hysteresis.
        /// </summary>
        private bool deckClear;
        private Color deckFog;
        private const float WallFudge = 2000f;
        private const float LayerFudge = 1500f;
        private const float FrontFudgeStep = 500f;
        internal const int FrontSectors = 12;
        private const float FarFudge = 20000f;
        private const bool SplitFront = true;
        private const float DeckBase = 643.75f;
        private const float CoverMargin = 1f;
        private const float CoverFade = 6f;
        private const float CoverHighFrom = 45f;
        private const float CoverHighTo = 80f;
        private const float CoverSideFull = 3f;
        private const float CoverSideFeather = 9f;
        private const float CoverDawnRamp = 2000f;
        private const float SunNeutral = 1f;
        private const float TintStep = 0.01f;
        private const float TintRecolour = 0.05f;
        private float haze;
        private PuffFade fade;
        private readonly List<Tier> walls = new List<Tier>();
        private readonly List<Tier> fronts = new List<Tier>();
        /// <summary>
        /// These four arrays are handed to the cover dome once when it is created and then
        /// rewritten in place by UpdateCover, so they must never be reallocated.
        /// </summary>
        private readonly float[] coverTop = new float[FogDome.Columns];
        private readonly float[] coverAlpha = new float[FogDome.Columns];
        private readonly float[] coverFrom = new float[FogDome.Columns];
        private readonly float[] coverTo = new float[FogDome.Columns];
        /// <summary>
        /// -1 makes the first UpdateRing call always apply, because a real outer radius can never
        /// be within 1 unit of it.
        /// </summary>
        private float ringOuter = -1f;
        /// <summary>
        /// -1 marks "not shown yet", so UpdateClearness snaps to its first target instead of easing
        /// from zero.
        /// </summary>
        private float shownClearness = -1f;
        private Color appliedTint = Color.white;
        /// <summary>
        /// NaN never equals anything, so the first UpdateOrder always writes both sort offsets.
        /// </summary>
        private float wallFudge = float.NaN;
        private float layerFudge = float.NaN;
        private readonly float[] frontShades = new float[FrontBright.Length];
        /// <summary>
        /// Starts true to match renderers that are enabled when cloned, so ShowCloud only acts on a
        /// real change.
        /// </summary>
        private bool cloudDrawn = true;
        private const float FrontMean = 1.1f;
        private const float FarToneShare = 0.7f;
        private const float FarToneFrom = 1.3f;
        private const float FarToneTo = 2f;

        /// <summary>
        /// Shared by all eyes and grown to the largest maxParticles it has been asked for; it is
        /// only ever used within a single Recolour call.
        /// </summary>
        private static ParticleSystem.Particle[] recolourBuffer;

        private static readonly Color PuffColour = new Color(0.906f, 0.906f, 0.906f, 0.55f);
        private static readonly int EmisColorId = Shader.PropertyToID("_EmisColor");

        /// <summary>
        /// Holds one entry per storm; OnDestroy removes the entry only when it still points to that
        /// same eye.
        /// </summary>
        private static readonly Dictionary<WanderingStorm, StormEye> eyes =
            new Dictionary<WanderingStorm, StormEye>();

        internal static float[] TierBright = { 1f, 1.17f, 0.945f, 1.305f, 1.035f, 1.35f };
        internal static float[] TierNeutral = { 0f, 0.5f, 0.2f, 0.7f, 0.4f, 0.9f };
        internal static float LayerBright = 1f;
        private static readonly float[] FrontBright = { 0.85f, 1.1f, 1.35f };

        /// <summary>
        /// Ring radius plus the shape's margin; UpdateRing also writes it into the storm's particle
        /// distance.
        /// </summary>
        internal float SightLimit { get { return ringOuter + Shape.SightMargin; } }
        internal StormEyeShape Shape { get; private set; }

        // The ring's current eye for a storm, if anything built one
        internal static StormEyeShape ShapeOf(WanderingStorm storm)
        {
            StormEye eye;
            return storm != null && eyes.TryGetValue(storm, out eye) && eye != null && eye.Shape.HasEye
                ? eye.Shape
                : null;
        }

        // How far the ring has opened onto this storm's eye (0 still closed, 1 fully open, also
        // before the first opening and with nothing built)
        internal static float ClearnessOf(WanderingStorm storm)
        {
            StormEye eye;
            return storm != null && eyes.TryGetValue(storm, out eye) && eye != null && eye.Shape.HasEye
                ? Mathf.Max(0f, eye.shownClearness)
                : 0f;
        }

        // Builds the layer's own eye beneath one storm, from the shape that storm was built with.
        // Returns nothing where there is no layer to read from
        internal static StormEye Build(WanderingStorm storm, StormEyeShape shape)
        {
            // Null storm, no layer, no renderer or no material all lead to the early return below,
            // as does a storm that already carries an eye.
            ParticleSystem layer = storm == null ? null : StormAccess.BottomParticles(storm);
            ParticleSystemRenderer layerRenderer = layer == null ? null : layer.GetComponent<ParticleSystemRenderer>();
            if (layerRenderer == null || layerRenderer.sharedMaterial == null ||
                storm.GetComponent<StormEye>() != null)
            {
                BetterStormPlugin.Instance?.LogFeatureInfo("Storm eye: none for " +
                    (storm != null ? storm.name : "a missing storm") +
                    " (no cloud layer, or it has one already).");
                return null;
            }

            StormEye eye = storm.gameObject.AddComponent<StormEye>();
            eye.Shape = shape;
            eye.storm = storm;
            eye.controller = storm.GetComponent<ModStormController>();
            eye.layer = layer;
            eye.layerRenderer = layerRenderer;
            eye.own = layerRenderer.sharedMaterial;
            eye.saved = Save(layer, layerRenderer);

            // Fog-free copies are only made when the shader exists and the layer's material has
            // the emission colour that UpdateLook drives; the wall copy is cloned from the cloud
            // copy.
            Shader fogless = Shader.Find("LitCloudsNoFog");
            if (fogless != null && eye.own.HasProperty(EmisColorId))
            {
                eye.cloudClear = new Material(eye.own) { name = "Better Storm storm cloud (no fog)" };
                eye.cloudClear.shader = fogless;
                eye.cloudClear.renderQueue = eye.own.renderQueue;
                eye.wallClear = new Material(eye.cloudClear) { name = "Better Storm eye wall (no fog)" };
            }
            else
            {
                BetterStormPlugin.Instance?.LogFeatureInfo("Storm eye (" + storm.name +
                    "): the fog-free cloud shader was not found; its clouds keep the fogged one.");
            }

            Vector3 centre = storm.transform.position;
            // The layer is placed, resized and flattened before any tier is cloned, so every clone
            // inherits the flattened size curves and the no-rotation settings.
            Place(layer, centre, StormEyeShape.LoweredBase);
            ParticleSystem.MainModule main = layer.main;
            main.startSize = new ParticleSystem.MinMaxCurve(StormEyeShape.PuffMin, StormEyeShape.PuffMax);
            Flatten(layer);

            // Walls exist only when the shape has an eye. The per-km² density is divided by the
            // number of wall tiers, so stacking more tiers does not raise the total puff count.
            float[] wallBottoms = shape.HasEye ? StormEyeShape.TierBottoms(shape.WallTop, StormEyeShape.WallTierStep, 1) : new float[0];
            for (int i = 0; i < wallBottoms.Length; i++)
            {
                Tier wall = eye.AddTier(eye.walls,
                    "Better Storm " + shape.Label + " eye wall" + (i > 0 ? " " + (i + 1) : ""),
                    centre, wallBottoms[i], i);
                ParticleSystem.MainModule wallMain = wall.Particles.main;
                wallMain.startSize = new ParticleSystem.MinMaxCurve(StormEyeShape.WallPuffMin, StormEyeShape.PuffMax);
                Volume(wall.Particles, shape.WallEmitInner, shape.WallEmitOuter, StormEyeShape.TierDepth,
                    StormEyeShape.Puffs(shape.WallEmitInner, shape.WallEmitOuter, StormEyeShape.WallPerKm2 / wallBottoms.Length));
                // The orbital Y speed turns the wall's puffs around the storm's vertical axis in
                // local space.
                ParticleSystem.VelocityOverLifetimeModule velocity = wall.Particles.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.orbitalX = 0f;
                velocity.orbitalY = StormEyeShape.WallTurn;
                velocity.orbitalZ = 0f;
            }

            float[] frontBottoms = StormEyeShape.TierBottoms(shape.WallTop, StormEyeShape.FrontTierStep, shape.FrontTiers);
            for (int tier = 0; tier < frontBottoms.Length; tier++)
            {
                Material shared = null;
                // Each tier is split into FrontSectors clones. UpdateRing gives each one a 30°
                // arc, and the rotation below offsets sector n by n×30°, so twelve sectors close
                // the circle.
                for (int sector = 0; sector < FrontSectors; sector++)
                {
                    Tier front = eye.AddTier(eye.fronts,
                        "Better Storm " + shape.Label + " storm front " + (tier + 1) + " sector " + (sector + 1),
                        centre, frontBottoms[tier] + (tier > 0 ? StormEyeShape.UpperLift : 0f), tier, shared);
                    // The first sector creates the tier's fog-free material and every later sector
                    // reuses it, which is why only sector 0 colours or destroys it.
                    shared = front.Clear;
                    front.Sector = sector;
                    front.SetBack = StormEyeShape.FrontSetBack;
                    // Overrides the identity rotation Place just set.
                    front.Particles.transform.rotation = Quaternion.Euler(0f, sector * 360f / FrontSectors, 0f);
                    if (tier > 0)
                    {
                        ParticleSystem.SizeOverLifetimeModule size = front.Particles.sizeOverLifetime;
                        // Upper tiers keep the inherited horizontal size but scale their height by
                        // UpperFlatness; the lower tier keeps the layer's flattening.
                        size.y = Scaled(size.x, StormEyeShape.UpperFlatness);
                    }
                }
            }

            // The fade covers the layer and every clone, so haze in UpdateLook thins all of them
            // together.
            eye.fade = new PuffFade();
            eye.fade.Add(layer);
            for (int i = 0; i < eye.walls.Count; i++)
            {
                eye.fade.Add(eye.walls[i].Particles);
            }
            for (int i = 0; i < eye.fronts.Count; i++)
            {
                eye.fade.Add(eye.fronts[i].Particles);
            }

            // Gives the layer and fronts their ring volumes now; until then the fronts still carry
            // the shape copied from the layer.
            eye.UpdateRing(WeatherStorms.instance);
            eyes[storm] = eye;
            return eye;
        }

        internal static void BuildForGameStorm(WanderingStorm storm)
        {
            // Read before Build, because Build's UpdateRing overwrites the particle distance with
            // SightLimit.
            float cloudDistance = StormAccess.ParticleDistance(storm);
            StormEye eye = Build(storm, StormEyeShape.GameStorm);
            if (eye == null)
            {
                return;
            }
            eye.saved.CloudDistance = cloudDistance;
        }

        internal static void RemoveFromGameStorm(WanderingStorm storm)
        {
            StormEye eye = storm != null ? storm.GetComponent<StormEye>() : null;
            if (eye == null)
            {
                return;
            }

            // Restores the layer before destroying the component; OnDestroy then removes the
            // clones and fog-free materials.
            SavedLayer saved = eye.saved;
            if (eye.layer != null)
            {
                eye.layer.gameObject.layer = saved.Layer;
                eye.layer.transform.localPosition = saved.LocalPosition;
                eye.layer.transform.localRotation = saved.LocalRotation;
                ParticleSystem.MainModule main = eye.layer.main;
                main.maxParticles = saved.MaxParticles;
                main.startSize = saved.StartSize;
                main.startRotation = saved.StartRotation;
                main.startColor = saved.StartColor;
                ParticleSystem.EmissionModule emission = eye.layer.emission;
                emission.rateOverTime = saved.Rate;
                ParticleSystem.SizeOverLifetimeModule size = eye.layer.sizeOverLifetime;
                // Separate axes are switched on while all three curves are written, and the saved
                // flag is put back afterwards.
                size.separateAxes = true;
                size.x = saved.SizeX;
                size.y = saved.SizeY;
                size.z = saved.SizeZ;
                size.separateAxes = saved.SizeSeparate;
                size.enabled = saved.SizeEnabled;
                ParticleSystem.RotationOverLifetimeModule rotation = eye.layer.rotationOverLifetime;
                rotation.enabled = saved.RotationEnabled;
                ParticleSystem.ShapeModule shape = eye.layer.shape;
                shape.shapeType = saved.ShapeType;
                shape.angle = saved.Angle;
                shape.radius = saved.Radius;
                shape.radiusThickness = saved.RadiusThickness;
                shape.length = saved.Length;
                shape.arc = saved.Arc;
                shape.rotation = saved.ShapeRotation;
                shape.position = saved.ShapePosition;
                shape.scale = saved.ShapeScale;
            }

            // Undoes any haze thinning left on the layer.
            eye.fade?.Set(1f);
            if (eye.layerRenderer != null)
            {
                eye.layerRenderer.enabled = true;
                eye.layerRenderer.sharedMaterial = saved.Material;
                eye.layerRenderer.flip = saved.Flip;
                eye.layerRenderer.sortingFudge = saved.Fudge;
            }

            if (saved.CloudDistance > 0f)
            {
                StormAccess.ParticleDistance(storm) = saved.CloudDistance;
            }

            // DestroyImmediate runs OnDestroy at once, so the dictionary entry and clones are gone
            // when this call returns.
            DestroyImmediate(eye);
        }

        /// <summary>
        /// Clears eye objects out of a copied hierarchy: every object tagged with StormEyePart is
        /// destroyed whole, then every StormEye component on the copy.
        /// </summary>
        internal static void StripFromClone(GameObject clone)
        {
            foreach (StormEyePart part in clone.GetComponentsInChildren<StormEyePart>(true))
            {
                DestroyImmediate(part.gameObject);
            }
            foreach (StormEye eye in clone.GetComponentsInChildren<StormEye>(true))
            {
                DestroyImmediate(eye);
            }
        }

        private static SavedLayer Save(ParticleSystem layer, ParticleSystemRenderer renderer)
        {
            ParticleSystem.ShapeModule shape = layer.shape;
            ParticleSystem.SizeOverLifetimeModule size = layer.sizeOverLifetime;
            return new SavedLayer
            {
                LocalPosition = layer.transform.localPosition,
                LocalRotation = layer.transform.localRotation,
                MaxParticles = layer.main.maxParticles,
                Rate = layer.emission.rateOverTime,
                StartSize = layer.main.startSize,
                StartRotation = layer.main.startRotation,
                StartColor = layer.main.startColor,
                SizeEnabled = size.enabled,
                SizeSeparate = size.separateAxes,
                SizeX = size.x,
                SizeY = size.y,
                SizeZ = size.z,
                RotationEnabled = layer.rotationOverLifetime.enabled,
                Flip = renderer.flip,
                Fudge = renderer.sortingFudge,
                ShapeType = shape.shapeType,
                Angle = shape.angle,
                Radius = shape.radius,
                RadiusThickness = shape.radiusThickness,
                Length = shape.length,
                Arc = shape.arc,
                ShapeRotation = shape.rotation,
                ShapePosition = shape.position,
                ShapeScale = shape.scale,
                Material = renderer.sharedMaterial,
                Layer = layer.gameObject.layer
            };
        }

        /// <summary>
        /// Clones the layer, including its current flattened size, under the same parent. The clone
        /// is tagged for StripFromClone and emptied of copied particles, then placed at the given
        /// base height.
        /// </summary>
        private Tier AddTier(List<Tier> list, string name, Vector3 centre, float bottom, int index, Material shared = null)
        {
            GameObject copy = Instantiate(layer.gameObject, layer.transform.parent);
            copy.name = name;
            copy.AddComponent<StormEyePart>();
            ParticleSystem particles = copy.GetComponent<ParticleSystem>();
            particles.Clear(true);
            Place(particles, centre, bottom);

            ParticleSystem.MainModule main = particles.main;
            // Local space keeps the puffs fixed to the clone, so the sector rotations and orbital
            // wall motion act on them.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            float tone = StormEyeShape.Tone(index);
            // Only RGB is scaled by the tier tone; alpha stays at PuffColour's 0.55.
            Color colour = new Color(PuffColour.r * tone, PuffColour.g * tone, PuffColour.b * tone, PuffColour.a);
            main.startColor = colour;
            ParticleSystem.EmissionModule emission = particles.emission;
            // Emission starts off. LateUpdate turns it on only while the layer itself emits.
            emission.enabled = false;

            // Compares list identity: the walls list gets copies of the wall template, and the
            // fronts list gets copies of the cloud template.
            Material template = list == walls ? wallClear : cloudClear;
            Tier tier = new Tier
            {
                Particles = particles,
                Renderer = copy.GetComponent<ParticleSystemRenderer>(),
                Index = index,
                Colour = colour
            };
            tier.Clear = shared ?? (template != null ? new Material(template) { name = name + " (no fog)" } : null);
            list.Add(tier);
            return tier;
        }

        /// <summary>
        /// Puts the emitter's base at the storm's horizontal centre and at the given height, with
        /// no rotation.
        /// </summary>
        private static void Place(ParticleSystem ps, Vector3 centre, float bottom)
        {
            ps.transform.position = new Vector3(centre.x, bottom, centre.z);
            ps.transform.rotation = Quaternion.identity;
        }

        private static void Flatten(ParticleSystem ps)
        {
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            // Keeps an existing horizontal size curve. When the module was off, a constant 1 is
            // used instead.
            ParticleSystem.MinMaxCurve across = size.enabled ? size.x : new ParticleSystem.MinMaxCurve(1f);
            size.enabled = true;
            size.separateAxes = true;
            size.x = across;
            size.y = Scaled(across, StormEyeShape.Flatness);
            size.z = across;
            ParticleSystem.MainModule main = ps.main;
            // Start rotation of about ±0.05 radians, with rotation over lifetime turned off, keeps
            // the puffs nearly level.
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
            rotation.enabled = false;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.flip = new Vector3(0.5f, 0f, 0f);
            }
        }

        /// <summary>
        /// Multiplies a curve by a factor in whatever mode it uses. For example, two constants (2,
        /// 4) with factor 0.5 give (1, 2); curve modes scale only the multiplier and keep the curve
        /// shape; any other mode scales the single constant.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float factor)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(curve.constantMin * factor, curve.constantMax * factor);
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * factor, curve.curve);
                case ParticleSystemCurveMode.TwoCurves:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * factor, curve.curveMin, curve.curveMax);
                default:
                    return new ParticleSystem.MinMaxCurve(curve.constant * factor);
            }
        }

        /// <summary>
        /// A cone volume with 0° angle is a cylinder. Its radius is the outer ring edge, its
        /// thickness share leaves the inner part empty, and the -90° X rotation turns its axis from
        /// local forward to up.
        /// </summary>
        private static void Volume(ParticleSystem ps, float inner, float outer, float height, int puffs, float arc = 360f)
        {
            ParticleSystem.MainModule main = ps.main;
            main.maxParticles = puffs;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.ConeVolume;
            shape.angle = 0f;
            shape.radius = outer;
            shape.radiusThickness = StormEyeShape.RingThickness(inner, outer);
            shape.length = height;
            shape.arc = arc;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.position = Vector3.zero;
            shape.scale = Vector3.one;
            ParticleSystem.EmissionModule emission = ps.emission;
            // Spreads puffs over one lifetime so a full lifetime fills exactly maxParticles. For
            // example, 600 puffs with a 30 s lifetime give 20 per second; lifetimes under 1 s are
            // treated as 1 s.
            emission.rateOverTime = puffs / Mathf.Max(1f, main.startLifetime.constantMax);
        }

        private void LateUpdate()
        {
            if (layer == null)
            {
                return;
            }

            WeatherStorms weatherStorms = WeatherStorms.instance;
            // The storm's own layer decides: the walls and fronts emit exactly while it does.
            bool on = layer.emission.enabled;
            SetEmission(walls, on);
            SetEmission(fronts, on);
            UpdateRing(weatherStorms);

            // On the frame emission turns on, every system is simulated for one lifetime so the
            // ring appears full instead of growing in.
            if (on && !emitting)
            {
                float seconds = Mathf.Max(1f, layer.main.startLifetime.constantMax);
                Prewarm(layer, seconds);
                for (int i = 0; i < walls.Count; i++)
                {
                    Prewarm(walls[i].Particles, seconds);
                }
                for (int i = 0; i < fronts.Count; i++)
                {
                    Prewarm(fronts[i].Particles, seconds);
                }
            }
            emitting = on;

            Camera view = Camera.main;
            if (view != null)
            {
                // Retried each frame until MoonOff succeeds, then never again.
                if (!moonKept)
                {
                    moonKept = MoonOff(view);
                }
                UpdateLook(weatherStorms, view);
            }
        }

        /// <summary>
        /// For the storm the game treats as current, the range comes from the weather influence
        /// service with this storm's controller. Otherwise it is the current region's storm range,
        /// or 0 with no region.
        /// </summary>
        private float Range(WeatherStorms weatherStorms)
        {
            if (weatherStorms != null && StormAccess.CurrentStorm(weatherStorms) == storm)
            {
                return StormInfluenceService.GetWeatherRange(weatherStorms, controller);
            }
            Region region = GameplayRegionResolver.GetCurrentRegion();
            return region != null ? region.stormRange : 0f;
        }

        private static float CloudyBorder(WeatherStorms weatherStorms)
        {
            // Falls back to a fixed share when no weather instance exists.
            return weatherStorms != null ? StormAccess.CloudyBorder(weatherStorms) : 0.66f;
        }

        private void UpdateRing(WeatherStorms weatherStorms)
        {
            // The ring starts where the outer wall emission ends, and it is always at least one
            // front width wide.
            float inner = Shape.WallEmitOuter;
            float outer = storm.GetRadius() + CloudyBorder(weatherStorms) * Range(weatherStorms);
            outer = Mathf.Max(outer, inner + StormEyeShape.FrontWidth);
            // Changes under 1 unit are ignored, so small range drift does not reshape the particle
            // volumes every frame.
            if (Mathf.Abs(outer - ringOuter) < 1f)
            {
                return;
            }

            ringOuter = outer;
            StormAccess.ParticleDistance(storm) = SightLimit;
            Volume(layer, inner, outer, StormEyeShape.TierDepth, StormEyeShape.Puffs(inner, outer, StormEyeShape.LayerPerKm2));
            for (int i = 0; i < fronts.Count; i++)
            {
                // Each front sits SetBack inside the ring's outer edge and is FrontWidth deep, but
                // it never reaches inside the walls.
                float frontOuter = outer - fronts[i].SetBack;
                float frontInner = Mathf.Max(inner, frontOuter - StormEyeShape.FrontWidth);
                Volume(fronts[i].Particles, frontInner, frontOuter, StormEyeShape.FrontDepth,
                    StormEyeShape.Puffs(frontInner, frontOuter, 2.5f), 30f);
            }
        }

        private void UpdateLook(WeatherStorms weatherStorms, Camera view)
        {
            Vector3 viewer = view.transform.position;
            // Only horizontal distance counts; the viewer's height is dropped.
            Vector3 offset = transform.position - viewer;
            offset.y = 0f;
            float distance = offset.magnitude;
            float clearness = UpdateClearness(distance);
            float radius = storm.GetRadius();
            float range = Range(weatherStorms);
            // Share of the weather range the viewer stands past the storm radius, 0 to 1. With no
            // range it becomes a step at the radius.
            float reach = range > 0f ? Mathf.Clamp01((distance - radius) / range) : distance > radius ? 1f : 0f;
            // 0 until reach passes the cloudy border, then rising to 1 at the range's end.
            float outside = Mathf.InverseLerp(CloudyBorder(weatherStorms), 1f, reach);
            // Once outside is above 0, whiteness starts at OutsideWhiteFrom and reaches 1 when
            // outside reaches 0.1; the eye's clearness can raise it further.
            float whiteness = Mathf.Max(
                outside > 0f ? Mathf.Lerp(OutsideWhiteFrom, 1f, Mathf.InverseLerp(0f, 0.1f, outside)) : 0f,
                clearness);
            // Hysteresis: a clear deck stays clear while whiteness is above 0, but a fogged deck
            // needs more than SwapOn to switch. A whiteness of 0.001 keeps the current state
            // either way.
            deckClear = whiteness > (deckClear ? 0f : SwapOn);
            deckFog = RenderSettings.fogColor;

            Color white = deckFog * (WhiteTone * NightWhite());
            Color dark = deckFog * (StormTone * LayerBright);
            Color wallDark = RenderSettings.fogColor * WallStormTone;
            white.a = 1f;
            dark.a = 1f;
            wallDark.a = 1f;

            // Haze 1 hides every cloud renderer below and cuts the fade share; values between lean
            // colours toward the fog colour in Hazed.
            haze = StormEyeShape.Haze(distance, SightLimit, ringOuter, StormEyeShape.StormSightFade);
            ShowCloud(haze < 1f);
            fade?.Set(StormEyeShape.FadeShare(haze));
            // With the clouds hidden, only the tint and the cover are updated.
            if (!cloudDrawn)
            {
                UpdateSunTint();
                cover?.Show(0f);
                return;
            }

            if (cloudClear != null)
            {
                bool clear = deckClear;
                Use(layerRenderer, clear ? cloudClear : own);
                if (clear)
                {
                    Color layerWhite = white * LayerBright;
                    layerWhite.a = white.a;
                    cloudClear.SetColor(EmisColorId, Hazed(Color.Lerp(dark, layerWhite, whiteness)));
                }

                // Front shades are pulled toward FrontMean as the viewer moves from 1.3 to 2
                // ranges past the radius. At 2 or more, spread is 0.7, so the shades 0.85, 1.1 and
                // 1.35 become 0.925, 1.1 and 1.275.
                float farShare = range > 0f ? (distance - radius) / range : 0f;
                float spread = Mathf.Lerp(1f, FarToneShare, Mathf.InverseLerp(FarToneFrom, FarToneTo, farShare));
                for (int i = 0; i < frontShades.Length; i++)
                {
                    frontShades[i] = FrontMean + (FrontBright[i] - FrontMean) * spread;
                }
                for (int i = 0; i < fronts.Count; i++)
                {
                    ToneTier(fronts[i], clear, dark, white, whiteness, frontShades);
                }
            }

            // Inside WallClearSwitch the walls always use their fog-free material and the darker
            // wall tone, whatever the deck state.
            bool insideWall = distance < Shape.WallClearSwitch;
            if (wallClear != null)
            {
                bool clear = insideWall || deckClear;
                for (int i = 0; i < walls.Count; i++)
                {
                    ToneTier(walls[i], clear, insideWall ? wallDark : dark, white, whiteness, null);
                }
            }

            UpdateOrder(distance, viewer);
            UpdateSunTint();

            // Shapes without an eye get no cover; an existing dome is hidden.
            if (!Shape.HasEye)
            {
                cover?.Show(0f);
                return;
            }

            // Share of the layer's capacity that is alive, so the cover grows in as the prewarmed
            // or emitting layer fills.
            float filled = Mathf.Clamp01((float)layer.particleCount / Mathf.Max(1, layer.main.maxParticles));
            float renderedTone, tone, sunLift;
            // The deck's place outside the storm is passed on while the eye is opening. A clear
            // deck with a closed eye is passed at least 0.1, and a fogged one 0.
            StormHorizonFog.DeckTone(
                clearness > 0f ? outside : deckClear ? Mathf.Max(outside, 0.1f) : 0f,
                clearness, out renderedTone, out tone, out sunLift);

            if (cover == null)
            {
                cover = new FogDome("Better Storm " + Shape.Label + " cover", 0f, 0f, false, true);
                cover.Cover(coverTop, coverAlpha, CoverFade);
                cover.CoverBand(coverFrom, coverTo);
            }

            // Cover alpha is 0 unless the layer has puffs and some column is visible. Otherwise it
            // is the fill share times the haze fade times the dawn factor.
            float alpha = filled > 0f && UpdateCover(offset, distance, clearness, viewer.y, view.farClipPlane)
                ? filled * StormEyeShape.FadeShare(haze) * DawnCover(distance)
                : 0f;
            cover.Tone = tone;
            cover.RenderedTone = renderedTone;
            cover.SunLift = sunLift;
            // A null base fog while the eye is open leaves the dome's default; with the eye
            // closed, the dome takes this frame's fog colour.
            cover.BaseFog = clearness > 0f ? (Color?)null : deckFog;
            cover.Show(alpha);
        }

        /// <summary>
        /// At full dawn the cover fades from 1 at the ring edge to 0 at CoverDawnRamp beyond it.
        /// With dawn 1 and the viewer 1000 past the ring, it returns 0.5.
        /// </summary>
        private float DawnCover(float distance)
        {
            float dawn = Sun.sun != null ? Sun.sun.GetDawnLerp() : 0f;
            return 1f - dawn * Mathf.InverseLerp(ringOuter, ringOuter + CoverDawnRamp, distance);
        }

        internal static float NightWhite()
        {
            // 1 by day, rising to NightShade at full night, which brightens the deck's white.
            return Sun.sun != null ? Mathf.Lerp(1f, NightShade, Sun.sun.GetNightLerp()) : 1f;
        }

        /// <summary>
        /// Acts only when the camera and the sun both render the cloud layer and the moon light
        /// exists. It then removes that layer from the moon's culling mask and moves the layer and
        /// every clone onto it; the return value tells LateUpdate whether it did so.
        /// </summary>
        private bool MoonOff(Camera view)
        {
            int mask = 1 << CloudLayer;
            Light sun = RenderSettings.sun;
            Light moon = Moon.instance != null ? Moon.instance.moonlightWorld : null;
            if ((view.cullingMask & mask) == 0 || sun == null || (sun.cullingMask & mask) == 0 || moon == null)
            {
                return false;
            }

            moon.cullingMask &= ~mask;
            layer.gameObject.layer = CloudLayer;
            for (int i = 0; i < walls.Count; i++)
            {
                walls[i].Particles.gameObject.layer = CloudLayer;
            }
            for (int i = 0; i < fronts.Count; i++)
            {
                fronts[i].Particles.gameObject.layer = CloudLayer;
            }
            return true;
        }

        /// <summary>
        /// Gives the moon light the cloud layer back.
        /// </summary>
        internal static void MoonBack()
        {
            if (Moon.instance != null && Moon.instance.moonlightWorld != null)
            {
                Moon.instance.moonlightWorld.cullingMask |= 1 << CloudLayer;
            }
        }

        /// <summary>
        /// The first call snaps to the target. After that the shown value moves at 1/EyeOpenSeconds
        /// per second, so going from closed to fully open takes 1.5 s.
        /// </summary>
        private float UpdateClearness(float distance)
        {
            float target = Shape.Clearness(distance);
            shownClearness = shownClearness < 0f
                ? target
                : Mathf.MoveTowards(shownClearness, target, Time.deltaTime / EyeOpenSeconds);
            return shownClearness;
        }

        private void UpdateOrder(float distance, Vector3 viewer)
        {
            UpdateFrontOrder(distance, viewer);
            // A larger sorting fudge sorts a renderer as if it were farther away. Walls move
            // forward while the viewer is inside the wall radius, and the layer moves back once
            // the viewer is at or past the ring.
            float wall = distance < Shape.WallEmitOuter ? -WallFudge : WallFudge;
            float cloud = distance >= ringOuter ? LayerFudge : -LayerFudge;
            // Renderers are written only when either offset changes.
            if (wall == wallFudge && cloud == layerFudge)
            {
                return;
            }

            wallFudge = wall;
            layerFudge = cloud;
            for (int i = 0; i < walls.Count; i++)
            {
                if (walls[i].Renderer != null)
                {
                    walls[i].Renderer.sortingFudge = wall;
                }
            }
            if (layerRenderer != null)
            {
                layerRenderer.sortingFudge = cloud;
            }
        }

        private void UpdateFrontOrder(float distance, Vector3 viewer)
        {
            Vector3 centre = transform.position;
            float viewX = viewer.x - centre.x;
            float viewZ = viewer.z - centre.z;
            bool beyond = distance > ringOuter;
            // Seen from outside, the tangent points of the ring project onto the centre-to-viewer
            // line at R²/d; sectors projecting below that lie on the far side.
            float horizon = beyond ? ringOuter * ringOuter / distance : 0f;
            for (int i = 0; i < fronts.Count; i++)
            {
                ParticleSystemRenderer renderer = fronts[i].Renderer;
                if (renderer == null)
                {
                    continue;
                }

                Vector3 middle = renderer.bounds.center;
                float toAxis = Vector3.Distance(viewer, new Vector3(centre.x, middle.y, centre.z));
                // Tier index adds 500 per tier, capped at 1499 so it stays under LayerFudge's
                // 1500. The added difference between distance to the sector and distance to the
                // axis sorts nearer sectors forward.
                float fudge = Mathf.Min(FrontFudgeStep * fronts[i].Index, 1499f) + Vector3.Distance(viewer, middle) - toAxis;
                // Far-side sectors get FarFudge added so they always sort behind the near side.
                if (beyond && ((middle.x - centre.x) * viewX + (middle.z - centre.z) * viewZ) / distance < horizon)
                {
                    fudge += FarFudge;
                }
                renderer.sortingFudge = fudge;
            }
        }

        private void UpdateSunTint()
        {
            Color tint = Color.white;
            Light sun = RenderSettings.sun;
            if (sun != null)
            {
                Color light = sun.color;
                // The tint cancels the sun's colour cast by scaling each channel to the weakest
                // one. For example, sun (1, 0.8, 0.5) gives (0.5, 0.625, 1), and the lit result is
                // grey. The neutral weight fades to 0 at full dawn.
                float least = Mathf.Min(light.r, Mathf.Min(light.g, light.b));
                float neutral = SunNeutral * (Sun.sun != null ? 1f - Sun.sun.GetDawnLerp() : 1f);
                // A sun with any channel at or below TintStep leaves the tint white.
                if (least > TintStep)
                {
                    tint = new Color(
                        Mathf.Lerp(1f, least / light.r, neutral),
                        Mathf.Lerp(1f, least / light.g, neutral),
                        Mathf.Lerp(1f, least / light.b, neutral),
                        1f);
                }
            }

            // Darkens every tier down to NightPuff at full night.
            float night = Sun.sun != null ? Mathf.Lerp(1f, NightPuff, Sun.sun.GetNightLerp()) : 1f;
            tint = new Color(tint.r * night, tint.g * night, tint.b * night, 1f);
            float change = Mathf.Max(Mathf.Abs(tint.r - appliedTint.r),
                Mathf.Max(Mathf.Abs(tint.g - appliedTint.g), Mathf.Abs(tint.b - appliedTint.b)));
            // Changes under TintStep are ignored. Changes of at least TintRecolour also repaint
            // living particles; smaller ones only reach newly emitted puffs.
            if (change < TintStep)
            {
                return;
            }

            bool live = change >= TintRecolour;
            appliedTint = tint;
            ParticleSystem.MainModule main = layer.main;
            // Built from the saved start colour, not the current one, so repeated tints do not
            // compound. Two-colour gradients keep both ends, and any other mode is treated as a
            // single colour.
            ParticleSystem.MinMaxGradient start = saved.StartColor;
            main.startColor = start.mode == ParticleSystemGradientMode.TwoColors
                ? new ParticleSystem.MinMaxGradient(Tinted(start.colorMin, tint), Tinted(start.colorMax, tint))
                : new ParticleSystem.MinMaxGradient(Tinted(start.color, tint));
            if (live)
            {
                Recolour(layer, tint);
            }
            Tint(walls, tint, live);
            Tint(fronts, tint, live);
        }

        private static Color Tinted(Color colour, Color tint)
        {
            return new Color(colour.r * tint.r, colour.g * tint.g, colour.b * tint.b, colour.a);
        }

        private static void Tint(List<Tier> tiers, Color tint, bool live)
        {
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i].Particles == null)
                {
                    continue;
                }

                ParticleSystem.MainModule main = tiers[i].Particles.main;
                main.startColor = Tinted(tiers[i].Colour, tint);
                if (live)
                {
                    Recolour(tiers[i].Particles, tint);
                }
            }
        }

        /// <summary>
        /// Rewrites the RGB of every living particle to the system's current start colour while
        /// keeping each particle's own alpha. Call it only after the start colour has been set.
        /// </summary>
        private static void Recolour(ParticleSystem ps, Color tint)
        {
            int max = ps.main.maxParticles;
            if (recolourBuffer == null || recolourBuffer.Length < max)
            {
                recolourBuffer = new ParticleSystem.Particle[max];
            }

            Color start = ps.main.startColor.color;
            int count = ps.GetParticles(recolourBuffer);
            for (int i = 0; i < count; i++)
            {
                Color32 current = recolourBuffer[i].startColor;
                recolourBuffer[i].startColor = new Color(start.r, start.g, start.b, current.a / 255f);
            }
            ps.SetParticles(recolourBuffer, count);
        }

        private bool UpdateCover(Vector3 offset, float distance, float clearness, float viewerHeight, float farClip)
        {
            float outer = ringOuter;
            // Height from the viewer up to the deck base, at least 1, so the elevation angles
            // below stay positive.
            float deckRise = Mathf.Max(1f, DeckBase - viewerHeight);
            float towardX = -offset.x;
            float towardZ = -offset.z;
            // Positive when the viewer is outside the ring; its square root is the tangent length
            // to the ring edge, and the ring's half-angle is asin(R/d).
            float outside = distance * distance - outer * outer;
            float tangent = outside > 0f ? Mathf.Sqrt(outside) : 0f;
            float halfAngle = outside > 0f ? Mathf.Asin(Mathf.Clamp01(outer / distance)) * Mathf.Rad2Deg : 180f;
            float bearing = Mathf.Atan2(offset.z, offset.x) * Mathf.Rad2Deg;
            float wallRise = Mathf.Max(1f, Shape.WallTop - viewerHeight);
            float wallOutside = distance * distance - Shape.WallEmitOuter * Shape.WallEmitOuter;
            // A viewer farther past the ring than the far clip plane sees no cover.
            if (distance - outer > farClip)
            {
                return false;
            }

            bool any = false;
            for (int i = 0; i < FogDome.Columns; i++)
            {
                // Each column's direction is projected onto the storm-to-viewer vector. Solving
                // the ray against the ring circle gives t = -along ± sqrt(along² - outside).
                float along = towardX * FogDome.ColumnX[i] + towardZ * FogDome.ColumnZ[i];
                float disc = along * along - outside;
                float far;
                float alpha;
                // Inside the ring, every column looks out to where its ray leaves the circle, at
                // full alpha.
                if (outside <= 0f)
                {
                    far = -along + Mathf.Sqrt(Mathf.Max(0f, disc));
                    alpha = 1f;
                }
                else if (along < 0f && disc > 0f)
                {
                    float root = Mathf.Sqrt(disc);
                    far = -along + root;
                    alpha = WithinClip(-along - root, farClip);
                }
                else
                {
                    // A column that misses the ring uses the tangent length. Its alpha is full up
                    // to CoverSideFull degrees past the ring's half-angle and feathers out over
                    // CoverSideFeather more.
                    far = tangent;
                    float past = Mathf.Abs(Mathf.DeltaAngle(360f * i / FogDome.Segments, bearing)) - halfAngle;
                    alpha = WithinClip(tangent, farClip) *
                        (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CoverSideFull, CoverSideFull + CoverSideFeather, past)));
                }

                // Elevation angle of the deck base at the column's far distance, with the distance
                // kept between 1 and the far clip.
                float top = Mathf.Atan2(deckRise, Mathf.Clamp(far, 1f, farClip)) * Mathf.Rad2Deg;
                // Inside the ring, the cover top drops from overhead (90°) to the deck edge as the
                // eye opens.
                coverTop[i] = outside <= 0f ? Mathf.Lerp(90f, top + CoverMargin, clearness) : top + CoverMargin;
                // Only inside the wall radius: the band runs from the deck base to the wall top,
                // both measured where the ray leaves the wall circle.
                float wallReach = wallOutside < 0f ? -along + Mathf.Sqrt(along * along - wallOutside) : 0f;
                coverFrom[i] = wallOutside < 0f ? Mathf.Atan2(deckRise, wallReach) * Mathf.Rad2Deg : 0f;
                coverTo[i] = wallOutside < 0f ? Mathf.Atan2(wallRise, wallReach) * Mathf.Rad2Deg : 0f;
                // Columns whose deck edge stands between 45° and 80° fade out smoothly, and
                // anything higher is hidden.
                coverAlpha[i] = alpha * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CoverHighFrom, CoverHighTo, top)));
                any |= coverAlpha[i] > 0f;
            }
            return any;
        }

        /// <summary>
        /// Returns 1 up to 0.8 of the far clip and 0 at the clip, linearly between. With far clip
        /// 10000, a reach of 9000 gives 0.5.
        /// </summary>
        private static float WithinClip(float reach, float farClip)
        {
            return Mathf.InverseLerp(farClip, farClip * 0.8f, reach);
        }

        private void ToneTier(Tier tier, bool clear, Color dark, Color white, float whiteness, float[] brights)
        {
            // A tier without a fog-free material always uses the fogged one.
            bool fogged = !clear || tier.Clear == null;
            Use(tier.Renderer, fogged ? own : tier.Clear);
            // Only sector 0 writes the colour, because all sectors of a front tier share the
            // material; walls are sector 0 and own theirs.
            if (!fogged && tier.Sector == 0)
            {
                tier.Clear.SetColor(EmisColorId,
                    Hazed(Color.Lerp(dark, Shaded(white, tier.Index, brights), whiteness)));
            }
        }

        private Color Hazed(Color colour)
        {
            if (haze <= 0f)
            {
                return colour;
            }
            // Blends toward the current fog colour by the haze share, keeping the original alpha.
            Color hazed = Color.Lerp(colour, deckFog, haze);
            hazed.a = colour.a;
            return hazed;
        }

        private void ShowCloud(bool drawn)
        {
            if (drawn == cloudDrawn)
            {
                return;
            }

            cloudDrawn = drawn;
            if (layerRenderer != null)
            {
                layerRenderer.enabled = drawn;
            }
            ShowTiers(walls, drawn);
            ShowTiers(fronts, drawn);
        }

        private static void ShowTiers(List<Tier> tiers, bool drawn)
        {
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i].Renderer != null)
                {
                    tiers[i].Renderer.enabled = drawn;
                }
            }
        }

        /// <summary>
        /// Blends white toward its own grey by the tier's neutral share, then scales it by the
        /// tier's brightness. With the default table, index 1 goes halfway to grey and is
        /// multiplied by 1.17. Out-of-range indexes use the last entry.
        /// </summary>
        private static Color Shaded(Color white, int index, float[] brights)
        {
            float[] bright = brights ?? TierBright;
            float factor = bright[Mathf.Clamp(index, 0, bright.Length - 1)];
            float neutral = TierNeutral[Mathf.Clamp(index, 0, TierNeutral.Length - 1)];
            float grey = white.grayscale;
            Color shaded = Color.Lerp(white, new Color(grey, grey, grey, white.a), neutral) * factor;
            shaded.a = white.a;
            return shaded;
        }

        /// <summary>
        /// Assigns only on change, so the renderer's material is not rewritten every frame.
        /// </summary>
        private static void Use(Renderer renderer, Material material)
        {
            if (renderer != null && renderer.sharedMaterial != material)
            {
                renderer.sharedMaterial = material;
            }
        }

        private static void SetEmission(List<Tier> tiers, bool enabled)
        {
            for (int i = 0; i < tiers.Count; i++)
            {
                ParticleSystem particles = tiers[i].Particles;
                if (particles == null)
                {
                    continue;
                }

                ParticleSystem.EmissionModule emission = particles.emission;
                if (emission.enabled != enabled)
                {
                    emission.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Runs the system forward without restarting it or its children, then plays it, so it
        /// starts already populated.
        /// </summary>
        private static void Prewarm(ParticleSystem ps, float seconds)
        {
            if (ps != null)
            {
                ps.Simulate(seconds, false, false, false);
                ps.Play(false);
            }
        }

        /// <summary>
        /// Clearing emitting makes the next enabled frame with emission on prewarm again.
        /// </summary>
        private void OnDisable()
        {
            cover?.Show(0f);
            emitting = false;
        }

        private void OnDestroy()
        {
            StormEye eye;
            // ReferenceEquals tests the reference itself, so the entry can still be removed when
            // the storm object has already been destroyed.
            if (!ReferenceEquals(storm, null) && eyes.TryGetValue(storm, out eye) && eye == this)
            {
                eyes.Remove(storm);
            }

            cover?.Shutdown();
            DestroyTiers(walls);
            DestroyTiers(fronts);
            if (cloudClear != null)
            {
                Destroy(cloudClear);
            }
            if (wallClear != null)
            {
                Destroy(wallClear);
            }
        }

        /// <summary>
        /// Destroys every clone object, and each shared fog-free material once, through its sector
        /// 0 owner. The list is then emptied so nothing later touches the destroyed clones.
        /// </summary>
        private static void DestroyTiers(List<Tier> tiers)
        {
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i].Particles != null)
                {
                    Destroy(tiers[i].Particles.gameObject);
                }
                if (tiers[i].Clear != null && tiers[i].Sector == 0)
                {
                    Destroy(tiers[i].Clear);
                }
            }
            tiers.Clear();
        }
    }
}
