using System;
using UnityEngine;

namespace BetterStorm
{
    // A hemisphere of fog centred on each camera, faded ring by ring with
    // elevation and tinted from the scene's fog colour.
    internal sealed class FogDome
    {
        /// <summary>
        /// World radius used when the dome is not sized to the far plane. The mesh itself has unit
        /// radius.
        /// </summary>
        const float Radius = 300.0f;
        // With atFarClip the dome sits at 95% of the camera's far plane so it
        // is never clipped.
        const float FarShare = 0.95f;
        /// <summary>
        /// One below Unity's Transparent queue at 3000, so the dome draws before regular
        /// transparent objects.
        /// </summary>
        internal const int RenderQueue = 2999;
        internal const string ShaderName = "Legacy Shaders/Particles/Alpha Blended";
        const string FallbackShaderName = "Sprites/Default";
        internal const int Segments = 96; // around the head, every 3.75 degrees
        /// <summary>
        /// One more column than segments, so the last column sits at 360 degrees and repeats the
        /// first to close each ring. That gives 97 columns.
        /// </summary>
        internal const int Columns = Segments + 1;

        readonly string name;
        readonly float fullTo;
        readonly float fadeTo;
        readonly bool fogged;
        // Scale to the camera's far plane instead of the fixed radius.
        bool atFarClip;

        // Horizontal direction of each column.
        internal static readonly float[] ColumnX = ColumnAxis(true);
        internal static readonly float[] ColumnZ = ColumnAxis(false);

        // Ring elevations in degrees, densest around the horizon.
        static readonly float[] Rings =
        {
            -90.0f, -60.0f, -30.0f, -15.0f,
            -8.0f, -5.0f, -3.5f, -2.5f, -1.8f, -1.3f, -1.0f, -0.75f, -0.5f, -0.35f, -0.2f, -0.1f,
            0.0f, 0.5f, 1.0f, 2.0f, 3.0f, 4.0f, 6.0f, 8.0f, 11.0f, 15.0f, 20.0f, 25.0f, 30.0f,
            35.0f, 40.0f, 45.0f, 50.0f, 60.0f, 70.0f, 80.0f, 90.0f
        };

        /// <summary>
        /// Looked up once, so setting the colour by id avoids a string lookup for every camera.
        /// </summary>
        static readonly int TintColorId = Shader.PropertyToID("_TintColor");

        GameObject dome;
        Mesh mesh;
        Material material;
        MeshRenderer domeRenderer;
        Color[] colours;
        // The elevation above which each column's fog fades out.
        float[] coverTop;
        // Each column's opacity.
        float[] coverAlpha;
        // The caps the current ramp already carries, rebuilt only when one moves.
        float[] builtTop;
        float[] builtAlpha;
        // An elevation band per column that stays fogged above its cap.
        float[] bandFrom;
        float[] bandTo;
        float[] builtFrom;
        float[] builtTo;
        bool hooked;
        bool shaderMissingLogged;
        // Legacy particle shaders take their colour from _TintColor; without
        // that property the material colour is used.
        bool usesTint;
        /// <summary>
        /// -1 makes the first cull rebuild: 5% of a negative value is negative, so any difference
        /// exceeds it.
        /// </summary>
        float rampDegrees = -1.0f;
        // Degrees over which a cap fades out.
        float coverFade = 1.0f;
        /// <summary>
        /// Sampled when the dome is shown, not for each camera.
        /// </summary>
        float seaLevel;
        /// <summary>
        /// Per-column brightness, reused on every rebuild.
        /// </summary>
        readonly float[] lit = new float[Columns];

        internal float Tone { get; set; } = 1.0f;
        internal float Alpha { get; private set; }
        // How much the columns along the sunlight are brightened.
        internal float SunLift { get; set; }
        /// <summary>
        /// Weight of the fog each camera last rendered with. It is added to the base fog, which is
        /// weighted by Tone.
        /// </summary>
        internal float RenderedTone { get; set; }
        /// <summary>
        /// When set, this replaces the scene's fog colour in the base term.
        /// </summary>
        internal Color? BaseFog { get; set; }
        /// <summary>
        /// -1 differs from any SunLift of zero or more by more than SunLiftStep, so the first
        /// comparison rebuilds.
        /// </summary>
        float builtLift = -1.0f;
        /// <summary>
        /// Rebuild thresholds: a change of 0.02 in the sun vector's length, or 0.01 in SunLift.
        /// </summary>
        const float SunStep = 0.02f;
        const float SunLiftStep = 0.01f;
        Vector3 builtSun;

        /// <summary>
        /// fullTo and fadeTo are elevations in degrees. fogged selects the legacy particle shader;
        /// otherwise the sprite shader is used.
        /// </summary>
        internal FogDome(string name, float fullTo, float fadeTo, bool fogged, bool atFarClip = false)
        {
            this.name = name;
            this.fullTo = fullTo;
            this.fadeTo = fadeTo;
            this.fogged = fogged;
            this.atFarClip = atFarClip;
        }

        // Per-column cap elevations and opacities, and the fade width above
        // each cap.
        internal void Cover(float[] top, float[] alpha, float fade)
        {
            // The arrays are kept by reference, not copied, so later writes by the caller are
            // picked up by the next CoverMoved check. Each array needs Columns entries, and alpha
            // must be given along with top.
            coverTop = top;
            coverAlpha = alpha;
            // Floored at 0.01 degrees so the fade never has zero width.
            coverFade = Mathf.Max(0.01f, fade);
        }

        // A band in each column that keeps its column's opacity between the
        // given elevations.
        internal void CoverBand(float[] from, float[] to)
        {
            // Also kept by reference. bandTo must be set whenever bandFrom is.
            bandFrom = from;
            bandTo = to;
        }

        internal void Show(float alpha)
        {
            // The first positive alpha builds the dome. If no shader is found, the dome stays
            // hidden and Alpha stays 0.
            if (alpha > 0.0f && (domeRenderer != null || Create()))
            {
                Alpha = alpha;
                seaLevel = CrestSeaLevel();
                domeRenderer.enabled = true;
            }
            else
            {
                Alpha = 0.0f;
                if (domeRenderer != null) domeRenderer.enabled = false;
            }
        }

        static System.Reflection.PropertyInfo crestInstance;
        static System.Reflection.PropertyInfo crestSeaLevel;
        static bool crestLooked;

        // Crest's sea level while its ocean renderer is present, otherwise 0.
        static float CrestSeaLevel()
        {
            // The lookup runs only once, even when Crest is absent, because crestLooked is set
            // first.
            if (!crestLooked)
            {
                crestLooked = true;
                Type ocean = HarmonyLib.AccessTools.TypeByName("Crest.OceanRenderer");
                crestInstance = ocean != null ? HarmonyLib.AccessTools.Property(ocean, "Instance") : null;
                crestSeaLevel = ocean != null ? HarmonyLib.AccessTools.Property(ocean, "SeaLevel") : null;
            }
            object rig = crestInstance != null && crestSeaLevel != null
                ? crestInstance.GetValue(null, null) : null;
            // The cast assumes SeaLevel is a float.
            return rig == null ? 0.0f : (float)crestSeaLevel.GetValue(rig, null);
        }

        bool Create()
        {
            // Clears any earlier dome and its camera hook, so OnPreCull is never subscribed twice.
            Shutdown();
            // Unfogged domes go straight to the sprite shader.
            Shader shader = fogged ? Shader.Find(ShaderName) : null;
            if (shader == null) shader = Shader.Find(FallbackShaderName);
            if (shader == null)
            {
                if (!shaderMissingLogged)
                {
                    shaderMissingLogged = true;
                    if (BetterStormPlugin.Instance != null)
                        BetterStormPlugin.Instance.LogFeatureWarning(
                            "Shaders " + ShaderName + " and " + FallbackShaderName + " not found; no " + name + ".");
                }
                return false;
            }
            mesh = BuildMesh(name);
            // One colour per vertex, filled by SetRamp.
            colours = new Color[mesh.vertexCount];
            // Forces a ramp rebuild on the first cull of the new mesh.
            rampDegrees = -1.0f;
            dome = new GameObject(name);
            dome.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(shader);
            material.renderQueue = RenderQueue;
            usesTint = material.HasProperty(TintColorId);
            domeRenderer = dome.AddComponent<MeshRenderer>();
            domeRenderer.sharedMaterial = material;
            domeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            domeRenderer.receiveShadows = false;
            // The dome's colour comes from the fog alone, not from probes.
            domeRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            domeRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Hidden until Show enables it.
            domeRenderer.enabled = false;
            // One handler serves every camera; the dome is moved to each camera as that camera
            // culls.
            Camera.onPreCull += OnPreCull;
            hooked = true;
            RenderFog.Hook();
            return true;
        }

        static float[] ColumnAxis(bool x)
        {
            float[] axis = new float[Columns];
            for (int i = 0; i < Columns; i++)
            {
                // At i = Segments the angle is 2π, which matches column 0.
                float angle = 2.0f * Mathf.PI * i / Segments;
                axis[i] = x ? Mathf.Cos(angle) : Mathf.Sin(angle);
            }
            return axis;
        }

        static Mesh BuildMesh(string name)
        {
            // Vertices are stored ring by ring, at index ring * Columns + column, the order
            // SetRamp writes colours in. 37 rings by 97 columns gives 3589 vertices, within a
            // 16-bit index buffer.
            Vector3[] vertices = new Vector3[Rings.Length * Columns];
            for (int ring = 0; ring < Rings.Length; ring++)
            {
                float elevation = Rings[ring] * Mathf.Deg2Rad;
                for (int column = 0; column < Columns; column++)
                {
                    float azimuth = 2.0f * Mathf.PI * column / Segments;
                    vertices[ring * Columns + column] = new Vector3(
                        Mathf.Cos(elevation) * Mathf.Cos(azimuth),
                        Mathf.Sin(elevation),
                        Mathf.Cos(elevation) * Mathf.Sin(azimuth));
                }
            }

            // Two triangles per quad between adjacent rings: 36 × 96 × 6 = 20736 indices.
            int[] triangles = new int[(Rings.Length - 1) * Segments * 6];
            int cursor = 0;
            for (int ring = 0; ring < Rings.Length - 1; ring++)
            {
                for (int column = 0; column < Segments; column++)
                {
                    int lower = ring * Columns + column;
                    int lowerNext = lower + 1;
                    int upper = lower + Columns;
                    int upperNext = upper + 1;
                    triangles[cursor++] = lower;
                    triangles[cursor++] = upper;
                    triangles[cursor++] = lowerNext;
                    triangles[cursor++] = lowerNext;
                    triangles[cursor++] = upper;
                    triangles[cursor++] = upperNext;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // The bounds have unit radius; the transform's scale sizes the dome.
            mesh.RecalculateBounds();
            return mesh;
        }

        // True when any column's cap, opacity or band has moved past its step
        // since the last build.
        bool CoverMoved()
        {
            // Without caps, only changes to the ramp and the sun cause a rebuild.
            if (coverTop == null) return false;
            // Caps have been given but never baked.
            if (builtTop == null) return true;
            for (int column = 0; column < Columns; column++)
                if (Mathf.Abs(coverTop[column] - builtTop[column]) > CoverStep ||
                    Mathf.Abs(coverAlpha[column] - builtAlpha[column]) > CoverAlphaStep)
                    return true;
                else if (bandFrom != null && (builtFrom == null ||
                    Mathf.Abs(bandFrom[column] - builtFrom[column]) > CoverStep ||
                    Mathf.Abs(bandTo[column] - builtTo[column]) > CoverStep))
                    return true;
            return false;
        }

        // Colours are baked once per ramp: below the horizon they fade in over
        // the ramp's depth, full up to fullTo, easing to 0 by fadeTo.
        const float CoverStep = 0.25f;
        const float CoverAlphaStep = 0.02f;

        void SetRamp(float ramp)
        {
            bool covered = coverTop != null;
            Vector3 toSun = StormSun.ToSun();
            for (int column = 0; column < Columns; column++)
                lit[column] = (1.0f + SunLift * StormSun.Front(toSun, ColumnX[column], ColumnZ[column])) / (1.0f + SunLift);
            for (int ring = 0; ring < Rings.Length; ring++)
            {
                float elevation = Rings[ring];
                // Fades from 0 at -ramp to 1 at the horizon. The ramp is at least asin(0.5 /
                // radius), about 0.095 degrees at radius 300, so the division is defined. With a
                // ramp of 2, the ring at -1 gets 0.5.
                float above = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((elevation + ramp) / ramp));
                float defaultLevel = elevation < 0.0f ? above
                    : elevation <= fullTo ? 1.0f
                    : 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(fullTo, fadeTo, elevation));
                for (int column = 0; column < Columns; column++)
                {
                    float level = defaultLevel;
                    if (covered)
                    {
                        float ceiling = coverTop[column];
                        float topLevel = coverAlpha[column];
                        // Each column's cap takes the place of fullTo and fadeTo. Below the
                        // horizon the same ramp applies.
                        float limit = elevation < 0.0f ? above
                            : elevation <= ceiling ? 1.0f
                            : 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(ceiling, ceiling + coverFade, elevation));
                        level = topLevel * limit;
                        // A band keeps the column's opacity between its ends;
                        // it is ignored when its span is empty or reversed.
                        if (bandFrom != null && bandTo[column] > bandFrom[column])
                        {
                            // 1 inside the band, easing to 0 over coverFade beyond each end.
                            float gap = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(
                                    bandFrom[column] - coverFade, bandFrom[column], elevation))
                                * (1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(
                                    bandTo[column], bandTo[column] + coverFade, elevation)));
                            // Max lets a band only add fog, never remove it.
                            level = Mathf.Max(level, topLevel * gap);
                        }
                    }
                    float tint = lit[column];
                    colours[ring * Columns + column] = new Color(tint, tint, tint, level);
                }
            }
            // The whole array is assigned, because the mesh picks up colours only on assignment.
            mesh.colors = colours;
            rampDegrees = ramp;
            builtSun = toSun;
            builtLift = SunLift;
            // Copies are taken because the caller's arrays are held by reference and may change.
            if (covered)
            {
                if (builtTop == null) builtTop = new float[Columns];
                if (builtAlpha == null) builtAlpha = new float[Columns];
                Array.Copy(coverTop, builtTop, Columns);
                Array.Copy(coverAlpha, builtAlpha, Columns);
                if (bandFrom != null)
                {
                    if (builtFrom == null) builtFrom = new float[Columns];
                    if (builtTo == null) builtTo = new float[Columns];
                    Array.Copy(bandFrom, builtFrom, Columns);
                    Array.Copy(bandTo, builtTo, Columns);
                }
            }
        }

        internal void OnPreCull(Camera camera)
        {
            if (domeRenderer == null || !domeRenderer.enabled || camera == null) return;

            Vector3 eye = camera.transform.position;
            // Only position follows the camera. Rotation stays fixed, so column directions stay on
            // world x and z, matching the sun test.
            dome.transform.position = eye;
            // atFarClip sizes the dome to just inside the far plane; otherwise
            // it keeps the fixed radius.
            float radius = atFarClip ? camera.farClipPlane * FarShare : Radius;
            dome.transform.localScale = Vector3.one * radius;

            // How far above the sea the eye sits, as the angle it subtends at
            // the dome.
            float degrees = Mathf.Asin(Mathf.Clamp(eye.y - seaLevel, 0.5f, radius * 0.5f) / radius)
                * Mathf.Rad2Deg;
            // Sun movement matters only while SunLift brightens columns.
            bool sunMoved = SunLift > 0.0f && (StormSun.ToSun() - builtSun).sqrMagnitude > SunStep * SunStep;
            // Rebuilds when the ramp angle moves more than 5% of the baked one. An eye 10 units up
            // at radius 300 gives about 1.91 degrees, which rebuilds past roughly 0.1 degree of
            // change. The height is clamped to at least 0.5, so an eye below the sea still gets a
            // small positive ramp.
            if (Mathf.Abs(degrees - rampDegrees) > rampDegrees * 0.05f || CoverMoved()
                || Mathf.Abs(SunLift - builtLift) > SunLiftStep || sunMoved) SetRamp(degrees);
            // With the defaults, Tone 1 and RenderedTone 0, this is just the base fog.
            Color fog = BaseFog.GetValueOrDefault(RenderSettings.fogColor) * Tone + RenderFog.Of(camera) * RenderedTone;
            // Scaling by 1 + SunLift undoes the division in the column brightness, so a column
            // with Front 0 keeps the plain fog colour.
            fog = fog * (1.0f + SunLift);
            // The legacy particle shader doubles its tint, so it is halved,
            // through linear space when rendering in linear. With only a flat
            // colour property the fog colour and alpha are used as they are.
            if (usesTint)
            {
                Color tint = QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? (fog.linear * 0.5f).gamma : fog * 0.5f;
                // Alpha is halved as well, because the shader doubles it too.
                tint.a = Alpha * 0.5f;
                material.SetColor(TintColorId, tint);
            }
            else material.color = new Color(fog.r, fog.g, fog.b, Alpha);
        }

        /// <summary>
        /// shaderMissingLogged is kept, so the missing-shader warning still appears only once.
        /// </summary>
        internal void Shutdown()
        {
            Alpha = 0.0f;
            if (hooked)
            {
                Camera.onPreCull -= OnPreCull;
                hooked = false;
            }
            // Destroy takes effect at the end of the frame. The fields are cleared now so that
            // Show builds a fresh dome.
            if (dome != null) UnityEngine.Object.Destroy(dome);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (material != null) UnityEngine.Object.Destroy(material);
            dome = null;
            mesh = null;
            material = null;
            domeRenderer = null;
            colours = null;
            rampDegrees = -1.0f;
            builtTop = null;
            builtAlpha = null;
            builtLift = -1.0f;
            usesTint = false;
        }
    }
}
