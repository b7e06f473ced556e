/*
 * Tints the player's and nearby boats for gentle snow by counteracting the change in colour
 * grading and sun colour. GentleSnowBefore caches the clear-weather palette blended for time of
 * day every quarter second. GentleSnowBoats turns the difference between that palette and the live
 * post-processing and sun into an RGB gain. It writes the gained _Color into property blocks, at
 * most 96 renderers per frame, and removes them when no longer wanted. Patches lift those blocks
 * around the outline pass, warm the crest material's colours and undo only the exact values
 * written, and shrink the horizon fog's depth toward its minimum under overcast.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    // Gentle snow, watching rather than second-guessing.
    //
    // Records the palette the weather asked for, blended for the time of day, and lets
    // AlternativeOceanColorLink add its share before the result is cached. Read-and-cache only.
    internal static class GentleSnowBefore
    {
        /// <summary>
        /// Valid is false whenever there is no region, clear weather or sun, and GentleSnowBoats
        /// then wants no tint.
        /// </summary>
        internal static bool Valid;
        internal static float Temperature, Tint, AocTemperature, AocTint, Share;
        internal static Color SunColor;
        static float next;

        internal static void Refresh()
        {
            // Throttled on unscaled time, so it still refreshes while the game's time scale is
            // zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            var weather = Weather.instance;
            var region = weather != null ? weather.currentRegion : null;
            if (region == null || region.clearWeather == null || Sun.sun == null)
            {
                Valid = false;
                // The deltas and share are zeroed so stale values do not outlive an invalid
                // refresh.
                AocTemperature = AocTint = Share = 0f;
                return;
            }
            float dawn = Sun.sun.GetDawnLerp();
            float night = Sun.sun.GetNightLerp();
            var day = region.clearWeather.dayPalette;
            var dawnPalette = region.clearWeather.dawnPalette;
            var nightPalette = NightPalette(weather);
            // Each field is blended from day toward dawn by the dawn lerp, then toward the night
            // palette by the night lerp; with dawn 0.5 and night 0 it sits midway between day and
            // dawn.
            var before = new OceanColorPalette
            {
                waterColor = Color.Lerp(Color.Lerp(day.waterColor, dawnPalette.waterColor, dawn), nightPalette.waterColor, night),
                surfaceColor = Color.Lerp(Color.Lerp(day.surfaceColor, dawnPalette.surfaceColor, dawn), nightPalette.surfaceColor, night),
                scatteringColor = Color.Lerp(Color.Lerp(day.scatteringColor, dawnPalette.scatteringColor, dawn), nightPalette.scatteringColor, night),
                fog = Color.Lerp(Color.Lerp(day.fog, dawnPalette.fog, dawn), nightPalette.fog, night),
                oceanSpecular = Mathf.Lerp(Mathf.Lerp(day.oceanSpecular, dawnPalette.oceanSpecular, dawn), nightPalette.oceanSpecular, night),
                sunColor = Color.Lerp(Color.Lerp(day.sunColor, dawnPalette.sunColor, dawn), nightPalette.sunColor, night),
                temperature = Mathf.Lerp(Mathf.Lerp(day.temperature, dawnPalette.temperature, dawn), nightPalette.temperature, night),
                tint = Mathf.Lerp(Mathf.Lerp(day.tint, dawnPalette.tint, dawn), nightPalette.tint, night)
            };
            // Kept so the Aoc deltas measure only what AlternativeOceanColorLink.Clear changed
            // through the ref palette.
            float preTemperature = before.temperature, preTint = before.tint;
            Share = AlternativeOceanColorLink.Clear(region.clearWeather, ref before, dawn, night);
            Temperature = before.temperature;
            Tint = before.tint;
            AocTemperature = Temperature - preTemperature;
            AocTint = Tint - preTint;
            SunColor = before.sunColor;
            Valid = true;
        }

        static readonly AccessTools.FieldRef<Weather, OceanColorPalette> NightPalette
            = AccessTools.FieldRefAccess<Weather, OceanColorPalette>("nightPalette");
    }

    internal static class GentleSnowBoats
    {
        /// <summary>
        /// DawnFade sets how strongly dawn weakens the gain, HueShare keeps half of the sun hue
        /// correction, and Step is the per-channel change that forces a new pass.
        /// </summary>
        const float DawnFade = 1f, HueShare = 0.5f, Step = 0.003f;
        const int Slice = 96, WaterLayer = 4, UiLayer = 5, PlayerLayer = 11;

        /// <summary>
        /// parts is walked by index across frames. byId finds a part from an outline's renderer,
        /// known stops a renderer from being considered twice, and found and materials are reused
        /// scratch lists.
        /// </summary>
        static readonly List<Part> parts = new List<Part>();
        static readonly Dictionary<int, Part> byId = new Dictionary<int, Part>();
        static readonly List<Part> lifted = new List<Part>();
        static readonly HashSet<Renderer> known = new HashSet<Renderer>();
        static readonly List<Renderer> found = new List<Renderer>();
        static readonly List<Material> materials = new List<Material>();
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// holding counts parts whose Applied is true; next is the index of the pass in progress,
        /// or -1 when idle.
        /// </summary>
        static int holding, next = -1;
        /// <summary>
        /// Set when Consider adds a part, forcing a new pass even if the gain has not moved.
        /// </summary>
        static bool added;
        static float nextDiscovery;
        /// <summary>
        /// The gain is fixed for a whole pass, and ColourLifted reuses it.
        /// </summary>
        static Vector3 passGain = Vector3.one;
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly string[] LitShaders =
        {
            "Standard", "Standard (Specular setup)",
            "Legacy Shaders/Diffuse", "Legacy Shaders/Bumped Diffuse",
            "Legacy Shaders/Specular", "Legacy Shaders/Bumped Specular",
            "Legacy Shaders/VertexLit", "Particles/Standard Surface"
        };
        /// <summary>
        /// Whole means every material slot is lit and shares one colour, so one renderer-wide block
        /// is enough. HadBlock and Original keep a block that existed before tinting so it can be
        /// put back.
        /// </summary>
        class Part
        {
            public Renderer Renderer;
            public int Id;
            public bool[] Lit;
            public bool Whole;
            public bool HadBlock;
            public MaterialPropertyBlock Original;
            public bool Applied;
        }

        internal static void Tick()
        {
            Vector3 gain = Vector3.one;
            bool want = GentleSnowBefore.Valid && GentleSnowLightPatch.Overcast() > 0f && Gain(out gain);
            if (want && Time.unscaledTime >= nextDiscovery)
            {
                // Boats are scanned at most every 3 seconds, and only while a tint is wanted.
                nextDiscovery = Time.unscaledTime + 3f;
                Discover();
            }
            if (next < 0)
            {
                // When idle, a new pass starts only when there are applied parts to remove, or
                // when the tint is wanted and new parts exist or the gain moved by Step or more.
                // With passGain (1,1,1), a gain of (1.002, 0.999, 1) is ignored but 1.004 on any
                // channel starts a pass.
                if (!want ? holding == 0 : (!added && Mathf.Abs(gain.x - passGain.x) < Step && Mathf.Abs(gain.y - passGain.y) < Step && Mathf.Abs(gain.z - passGain.z) < Step))
                    return;
                next = 0;
                passGain = want ? gain : Vector3.one;
                added = false;
            }
            // At most Slice parts per frame: 200 parts take three frames, of 96, 96 and 8.
            int end = (next + Slice < parts.Count) ? next + Slice : parts.Count;
            for (; next < end; next++)
            {
                // want is re-read each frame, so a pass started as Apply can finish as PutBack,
                // but passGain stays as set when the pass began.
                if (want) Apply(parts[next], passGain); else PutBack(parts[next]);
            }
            if (next >= parts.Count)
            {
                next = -1;
                // Reverse order keeps RemoveAt from skipping entries. Destroyed parts that were
                // applied are taken off holding and dropped from byId.
                for (int i = parts.Count - 1; i >= 0; i--)
                    if (parts[i].Renderer == null)
                    {
                        holding -= parts[i].Applied ? 1 : 0;
                        byId.Remove(parts[i].Id);
                        parts.RemoveAt(i);
                    }
                known.RemoveWhere(r => r == null);
            }
        }

        internal static void Restore()
        {
            // Unlike Tick, this removes every part's tint in one call rather than in slices.
            foreach (var part in parts) PutBack(part);
            next = -1;
            holding = 0;
            passGain = Vector3.one;
            lifted.Clear();
        }

        static bool Gain(out Vector3 gain)
        {
            gain = Vector3.one;
            var blender = OceanColorBlender.instance;
            var sun = RenderSettings.sun != null ? RenderSettings.sun : (Sun.sun != null ? Sun.sun.GetComponent<Light>() : null);
            // With night 0 and dawn 0.25 the factor is 0.75. Full night or full dawn makes it
            // zero, and the method then reports no gain.
            float factor = Sun.sun != null ? (1f - Sun.sun.GetNightLerp()) * (1f - DawnFade * Sun.sun.GetDawnLerp()) : 1f;
            if (blender == null || blender.pp == null || sun == null || factor <= 0.001f)
                return false;
            var basic = blender.pp.colorGrading.settings.basic;
            // Compares the cached palette's temperature and tint with the colour grading values
            // now in effect.
            var invert = Undo(GentleSnowBefore.Temperature, GentleSnowBefore.Tint, basic.temperature, basic.tint);
            var beforeSun = GentleSnowBefore.SunColor.linear;
            var now = sun.color.linear;
            var extra = Vector3.one;
            if (Luminance(beforeSun) > 0.001f && Luminance(now) > 0.001f)
            {
                // Per-channel ratio of the cached sun colour to the current one in linear space,
                // normalised to luminance 1 so it shifts hue but not brightness, then
                // half-applied. A ratio of (1.2, 1, 0.8) has luminance about 1.028, normalises to
                // about (1.167, 0.973, 0.778) and ends near (1.084, 0.986, 0.889).
                extra = new Vector3(beforeSun.r / Mathf.Max(now.r, 0.001f), beforeSun.g / Mathf.Max(now.g, 0.001f), beforeSun.b / Mathf.Max(now.b, 0.001f));
                extra = extra / Mathf.Max(0.2126f * extra.x + 0.7152f * extra.y + 0.0722f * extra.z, 0.001f);
                extra = Vector3.Lerp(Vector3.one, extra, HueShare);
            }
            // The combined gain is eased from one by the time-of-day factor.
            gain = Vector3.Lerp(Vector3.one, Vector3.Scale(invert, extra), factor);
            return true;
        }

        static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        internal static Vector3 Undo(float before, float beforeTint, float now, float nowTint)
        {
            var a = Balance(before, beforeTint);
            var b = Balance(now, nowTint);
            // Divides the before result by the now result axis by axis, scales each axis by a
            // fixed constant, and maps the three values through two fixed 3x3 matrices to an RGB
            // gain.
            float X = a.x / b.x * 0.94927233f, Y = a.y / b.y * 1.0353713f, Z = a.z / b.z * 1.0873742f;
            float l = 2.85847f * X - 1.62879f * Y - 0.024891f * Z;
            float m = -0.210182f * X + 1.1582f * Y + 0.000324281f * Z;
            float s = -0.041812f * X - 0.118169f * Y + 1.06867f * Z;
            return new Vector3(
                1.70505f * l - 0.62179f * m - 0.08326f * s,
                -0.13026f * l + 1.1408f * m - 0.01055f * s,
                -0.024f * l - 0.12897f * m + 1.15297f * s);
        }

        static Vector3 Balance(float temperature, float tint)
        {
            float t = temperature / 55f, h = tint / 55f;
            // Temperature and tint are divided by 55. A negative temperature moves x twice as
            // steeply as a positive one.
            float x = 0.31271f - t * (t < 0f ? 0.1f : 0.05f);
            float y = 2.87f * x - 3f * x * x - 0.27509508f + h * 0.05f;
            float u = x / y, v = (1f - x - y) / y;
            return new Vector3(0.949237f / (0.7328f * u + 0.4296f - 0.1624f * v), 1.03542f / (-0.7036f * u + 1.6975f + 0.0061f * v), 1.08728f / (0.0030f * u + 0.0136f + 0.9834f * v));
        }

        static void Discover()
        {
            var boat = GameState.currentBoat != null ? GameState.currentBoat.GetComponentInParent<BoatRefs>() : null;
            // The boarded boat is rescanned when it changes and on every tenth call, including the
            // first call, when the count is 0.
            if (boat != null && (boat != lastAboard || discoveries % 10 == 0))
                Scan(boat);
            lastAboard = boat;
            discoveries++;
            var boats = IndoorPrecipitationExclusion.Boats;
            var camera = Camera.main;
            if (boats.Count == 0 || camera == null) return;
            // Round-robin: each call looks at one other boat. It skips that boat if it is null, is
            // the boarded boat, or is 2000 units or more from the camera.
            int turn = boatTurn++ % boats.Count, index = 0;
            foreach (var other in boats)
            {
                if (index++ != turn) continue;
                if (other == null || other == boat || (other.transform.position - camera.transform.position).sqrMagnitude >= 2000f * 2000f)
                    break;
                Scan(other);
                break;
            }
        }

        static int boatTurn, discoveries;
        static BoatRefs lastAboard;

        static void Scan(BoatRefs boat)
        {
            // Includes inactive children. known.Add is true only the first time, so each renderer
            // is considered once, even if it turns out to have no lit material.
            boat.GetComponentsInChildren(true, found);
            foreach (var renderer in found)
                if (known.Add(renderer)) Consider(renderer);
            found.Clear();
        }

        static void Consider(Renderer renderer)
        {
            int layer = renderer.gameObject.layer;
            // Particle renderers and the UI, player and water layers are never tinted.
            if (renderer is ParticleSystemRenderer || layer == UiLayer || layer == PlayerLayer || layer == WaterLayer) return;
            renderer.GetSharedMaterials(materials);
            var lit = new bool[materials.Count];
            bool any = false, whole = true, together = true;
            var firstColour = Color.clear;
            for (int i = 0; i < materials.Count; i++)
            {
                var material = materials[i];
                // A slot counts as lit only if its shader name is in LitShaders and it has _Color.
                lit[i] = material != null && material.shader != null && Array.IndexOf(LitShaders, material.shader.name) >= 0 && material.HasProperty(ColorId);
                if (!lit[i]) { whole = false; continue; }
                var colour = material.GetColor(ColorId);
                // together stays true only while every lit slot has the same colour as the first
                // lit slot.
                together &= !any || colour == firstColour;
                firstColour = any ? firstColour : colour;
                any = true;
            }
            materials.Clear();
            if (!any) return;
            bool had = renderer.HasPropertyBlock();
            // Original is allocated only when a block already exists, and is filled on the first
            // Apply.
            var part = new Part { Renderer = renderer, Id = renderer.GetInstanceID(), Lit = lit, Whole = whole && together, HadBlock = had, Original = had ? new MaterialPropertyBlock() : null };
            parts.Add(part);
            byId[part.Id] = part;
            added = true;
        }

        static void Apply(Part part, Vector3 gain)
        {
            if (part.Renderer == null) return;
            // The existing block is captured once, before the first write, so Clear can restore
            // it.
            if (!part.Applied && part.HadBlock) part.Renderer.GetPropertyBlock(part.Original);
            Write(part, gain);
            // holding increments only on the transition to applied, so reapplying a new gain does
            // not recount.
            holding += part.Applied ? 0 : 1;
            part.Applied = true;
        }

        static void Write(Part part, Vector3 gain)
        {
            var renderer = part.Renderer;
            renderer.GetSharedMaterials(materials);
            for (int i = 0; i < part.Lit.Length && i < materials.Count; i++)
            {
                if (!part.Lit[i] || materials[i] == null || !materials[i].HasProperty(ColorId)) continue;
                // Colour is stored sRGB, so it is scaled in linear and converted back.
                var c = materials[i].GetColor(ColorId);
                var lin = c.linear;
                renderer.GetPropertyBlock(block);
                // A linear red of 0.5 with gain.x 1.1 becomes 0.55 before conversion back to
                // gamma.
                block.SetColor(ColorId, new Color(lin.r * gain.x, lin.g * gain.y, lin.b * gain.z, lin.a).gamma);
                // A whole part writes one renderer-wide block and stops after its first lit slot;
                // other parts write per material index.
                if (part.Whole) { renderer.SetPropertyBlock(block); break; }
                renderer.SetPropertyBlock(block, i);
            }
            materials.Clear();
        }

        static void PutBack(Part part)
        {
            holding -= part.Applied ? 1 : 0;
            if (part.Applied && part.Renderer != null) Clear(part);
            part.Applied = false;
        }

        static void Clear(Part part)
        {
            var renderer = part.Renderer;
            if (!part.Whole)
            {
                // Per-slot blocks are cleared only on lit slots; a whole part gets its original
                // block back, or none.
                for (int i = 0; i < part.Lit.Length; i++)
                    if (part.Lit[i]) renderer.SetPropertyBlock(null, i);
            }
            else
                renderer.SetPropertyBlock(part.HadBlock ? part.Original : null);
        }

        // Outlined renderers have their colour lifted around the outline pass and written back afterwards.
        internal static void LiftOutlined(IEnumerable<cakeslice.Outline> outlines)
        {
            // With nothing applied there is nothing to lift.
            if (holding == 0 || outlines == null) return;
            foreach (var outline in outlines)
            {
                var renderer = outline != null ? outline.Renderer : null;
                if (renderer == null || !byId.TryGetValue(renderer.GetInstanceID(), out var part) || !part.Applied || part.Renderer == null)
                    continue;
                // Clear removes the tint for this pass; lifted records which parts ColourLifted
                // must rewrite.
                Clear(part);
                lifted.Add(part);
            }
        }

        internal static void ColourLifted()
        {
            foreach (var part in lifted)
                if (part.Applied && part.Renderer != null) Write(part, passGain);
            lifted.Clear();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(cakeslice.OutlineEffect), "OnPreRender")]
    internal static class GentleSnowOutlinePatch
    {
        [HarmonyPrefix]
        static void Prefix(cakeslice.LinkedSet<cakeslice.Outline> ___outlines)
        {
            // The prefix and postfix bracket OnPreRender, so the tint is absent only while the
            // outline pass runs.
            GentleSnowBoats.LiftOutlined(___outlines);
        }

        [HarmonyPostfix]
        static void Postfix()
        {
            GentleSnowBoats.ColourLifted();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(OceanColorBlender), "ApplyPalette")]
    internal static class GentleSnowSeaMaterialPatch
    {
        // The material that was written, and the exact colour set last time, per colour: whatever
        // else touched the field overwrote something, and only what we wrote is taken back.
        static readonly int[] ColourIds =
        {
            Shader.PropertyToID("_SkyBase"), Shader.PropertyToID("_SkyTowardsSun"),
            Shader.PropertyToID("_SkyAwayFromSun"), Shader.PropertyToID("_SubSurfaceShallowCol"),
            Shader.PropertyToID("_FoamWhiteColor"), Shader.PropertyToID("_FoamBubbleColor")
        };
        /// <summary>
        /// Seen holds the colours found after ApplyPalette, Wrote holds what was written over them,
        /// and warmed is the material written.
        /// </summary>
        static readonly Color[] Seen = new Color[ColourIds.Length], Wrote = new Color[ColourIds.Length];
        static Material warmed;

        [HarmonyPrefix, HarmonyPriority(800)]
        static void Prefix(Material ___crestMaterial)
        {
            // Runs early at priority 800. A colour is restored only if it still equals what was
            // written, and only on the same material.
            if (warmed == null) return;
            if (warmed == ___crestMaterial)
                for (int i = 0; i < ColourIds.Length; i++)
                    if (warmed.HasProperty(ColourIds[i]) && warmed.GetColor(ColourIds[i]) == Wrote[i])
                        warmed.SetColor(ColourIds[i], Seen[i]);
            // Cleared so the next postfix decides afresh; with a zero shift nothing is written and
            // nothing is undone later.
            warmed = null;
        }

        [HarmonyPostfix, HarmonyPriority(0)]
        static void Postfix(Material ___crestMaterial)
        {
            float shift = GentleSnowLightPatch.SeaMaterialShift;
            // Runs last at priority 0, so it sees the colours other postfixes produced.
            if (shift == 0f || ___crestMaterial == null) return;
            for (int i = 0; i < ColourIds.Length; i++)
                if (___crestMaterial.HasProperty(ColourIds[i]))
                {
                    Seen[i] = ___crestMaterial.GetColor(ColourIds[i]);
                    Wrote[i] = GentleSnowLightPatch.WarmBack(Seen[i], shift);
                    ___crestMaterial.SetColor(ColourIds[i], Wrote[i]);
                }
            warmed = ___crestMaterial;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HorizonFog), "LateUpdate")]
    internal static class GentleSnowHorizonFogPatch
    {
        [HarmonyPostfix]
        static void Postfix(HorizonFog __instance)
        {
            // Underwater, or outside gentle snow, the fog is left alone.
            if (SwimEffects.isUnderwater || !StormInfluenceService.TryGetCurrent(out var influence) || !influence.IsGentleSnow) return;
            float overcast = GentleSnowRules.Overcast(influence.CenterDistance);
            // The easing is toward minScale, and reaches it at full overcast.
            var transform = __instance.transform;
            var scale = transform.localScale;
            // Only shrinks the depth, never grows it: with scale.z 10, minScale 4 and overcast 0.5
            // the result is 7.
            if (overcast > 0f && scale.z > __instance.minScale)
            {
                scale.z = Mathf.Lerp(scale.z, __instance.minScale, overcast);
                transform.localScale = scale;
            }
        }
    }
}
