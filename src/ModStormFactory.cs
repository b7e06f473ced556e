using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>
    /// Makes the custom storms once the game's storms exist: each is a copy of a game storm, added
    /// to the storms the game picks its current storm from.
    /// </summary>
    internal static class ModStormFactory
    {
        private static readonly ModStormController[] controllers = new ModStormController[StormCatalog.Custom.Length];
        /// <summary>
        /// Positions read from a save before the storms existed; placed when they are built.
        /// </summary>
        private static readonly Dictionary<CustomStormId, Vector3> savedPositions = new Dictionary<CustomStormId, Vector3>();
        private static WeatherStorms builtFor;
        private static bool? formationBuilt;

        private static WanderingStorm[] gameStorms;

        /// <summary>
        /// The game's own storms in the game's order, which the save keys of their awake states
        /// count by. Null until the storms exist. A save loaded before the first frame of play
        /// finds the game's array itself, before the custom storms are added to it.
        /// </summary>
        internal static WanderingStorm[] GameStorms
        {
            get
            {
                WeatherStorms weatherStorms = WeatherStorms.instance;
                return weatherStorms != null && weatherStorms != builtFor ? StormAccess.Storms(weatherStorms) : gameStorms;
            }
        }

        internal static ModStormController Find(CustomStormId id)
        {
            ModStormController controller = controllers[(int)id];
            return controller != null ? controller : null;
        }

        internal static int GameStormIndex(WanderingStorm storm)
        {
            WanderingStorm[] storms = GameStorms;
            return storm != null && storms != null ? Array.IndexOf(storms, storm) : -1;
        }

        internal static void Tick()
        {
            WeatherStorms weatherStorms = WeatherStorms.instance;
            if (weatherStorms != null && weatherStorms != builtFor)
            {
                Build(weatherStorms);
            }
            ApplyGameStormFormation();
        }

        private static void Build(WeatherStorms weatherStorms)
        {
            WanderingStorm[] storms = StormAccess.Storms(weatherStorms);
            if (storms == null || storms.Length == 0 || storms[0] == null)
            {
                return;
            }

            builtFor = weatherStorms;
            gameStorms = storms;
            formationBuilt = null;
            WanderingStorm template = storms[0];
            List<WanderingStorm> all = new List<WanderingStorm>(storms);
            foreach (StormDefinition definition in StormCatalog.Custom)
            {
                GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                // A template with the cloud formation carries its eye and tiers into the copy.
                StormEye.StripFromClone(clone);
                clone.name = "Better Storm " + definition.Name;
                WanderingStorm storm = clone.GetComponent<WanderingStorm>();
                StormAccess.Radius(storm) = definition.Radius;
                ModStormController controller = clone.AddComponent<ModStormController>();
                controller.Storm = storm;
                controller.Definition = definition;
                controllers[(int)definition.Id] = controller;
                all.Add(storm);
                BuildParts(controller);
                if (savedPositions.TryGetValue(definition.Id, out Vector3 position))
                {
                    controller.Place(position);
                }
            }
            StormAccess.Storms(weatherStorms) = all.ToArray();
        }

        private static void BuildParts(ModStormController controller)
        {
            WanderingStorm storm = controller.Storm;
            ParticleSystem layer = StormAccess.BottomParticles(storm);
            switch (controller.Definition.Kind)
            {
                case StormKind.Hurricane:
                    StormEye.Build(storm, StormEyeShape.Hurricane);
                    break;
                case StormKind.MagneticMist:
                    ParticleSystem ring = MistAurora.BuildCloud(controller, layer, out Material outerCloud, out Material innerCloud);
                    MistAurora.Build(controller, outerCloud, innerCloud, layer, ring);
                    break;
                case StormKind.Sandstorm:
                    ParticleSystemRenderer renderer = layer != null ? layer.GetComponent<ParticleSystemRenderer>() : null;
                    if (renderer != null && renderer.sharedMaterial != null)
                    {
                        // The copy is the sandstorm's own; its owner destroys it with the storm.
                        Material sand = new Material(renderer.sharedMaterial) { name = "Better Storm sandstorm cloud", color = SandstormVisuals.Sand };
                        renderer.sharedMaterial = sand;
                        storm.gameObject.AddComponent<SandstormCloudMaterialOwner>().Own(sand);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds or removes the cloud formation on the game's own storms whenever the setting
        /// differs from what they carry.
        /// </summary>
        private static void ApplyGameStormFormation()
        {
            BetterStormPlugin plugin = BetterStormPlugin.Instance;
            if (GameStorms == null || plugin == null || formationBuilt == plugin.GameStormFormation.Value)
            {
                return;
            }

            formationBuilt = plugin.GameStormFormation.Value;
            foreach (WanderingStorm storm in GameStorms)
            {
                if (storm == null)
                {
                    continue;
                }
                if (formationBuilt.Value)
                {
                    StormEye.BuildForGameStorm(storm);
                }
                else
                {
                    StormEye.RemoveFromGameStorm(storm);
                }
            }
        }

        internal static void Save()
        {
            if (GameState.modData == null)
            {
                GameState.modData = new Dictionary<string, string>();
            }
            foreach (StormDefinition definition in StormCatalog.Custom)
            {
                ModStormController controller = Find(definition.Id);
                if (controller != null)
                {
                    Vector3 position = controller.transform.position;
                    GameState.modData[definition.SaveKey] = string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}",
                                                                          position.x, position.y, position.z);
                }
            }
        }

        /// <summary>
        /// A storm without a readable saved position keeps its place.
        /// </summary>
        internal static void Load()
        {
            savedPositions.Clear();
            foreach (StormDefinition definition in StormCatalog.Custom)
            {
                if (GameState.modData == null || !GameState.modData.TryGetValue(definition.SaveKey, out string value))
                {
                    continue;
                }
                string[] parts = value.Split(',');
                if (parts.Length != 3 ||
                    !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                    !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    BetterStormPlugin.Instance?.LogFeatureWarning("Ignoring invalid storm position save data in key " + definition.SaveKey + ".");
                    continue;
                }
                savedPositions[definition.Id] = new Vector3(x, y, z);
                Find(definition.Id)?.Place(savedPositions[definition.Id]);
            }
        }
    }

    /// <summary>
    /// On each custom storm. The game's wander code does not run for these storms (its region check
    /// would wake a dormant one), so this places, wakes and relocates them instead.
    /// </summary>
    internal sealed class ModStormController : MonoBehaviour
    {
        private bool placed;
        private bool parked;

        internal static bool MistCloudOn => BetterStormPlugin.Instance == null || BetterStormPlugin.Instance.MistCloud.Value;

        internal WanderingStorm Storm { get; set; }
        internal StormDefinition Definition { get; set; }

        private void Update()
        {
            WeatherStorms weatherStorms = WeatherStorms.instance;
            Transform player = weatherStorms != null ? StormAccess.Player(weatherStorms) : null;
            if (Storm == null || player == null || !GameState.playing)
            {
                return;
            }

            BetterStormPlugin plugin = BetterStormPlugin.Instance;
            Storm.active = (plugin == null || plugin.IsEnabled(Definition.Id)) && StormChance.IsAwake(Definition);
            float range = VanillaStormRelocationPatch.GetRelocationDistance();
            if (!placed)
            {
                // A first landing like the game's, in a random direction.
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                Place(Allowed(player.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * BetterStormPlugin.ResetLandDistance(range), player, range));
            }

            if (Definition.Kind == StormKind.MagneticMist)
            {
                MagneticMistFollow.UpdateMovement(this, player);
            }

            Vector3 offset = player.position - transform.position;
            offset.y = 0f;
            if (Park(player.position, range))
            {
                return;
            }
            if (offset.magnitude > range)
            {
                // The game's landing: past the player along the line from the storm.
                Place(Allowed(transform.position + offset * VanillaStormRelocationPatch.GetJumpFactor(offset, Storm), player, range));
                Relocated();
            }
        }

        /// <summary>
        /// A landing on the wrong side of the kind's latitude goes north or south of the player
        /// instead, at the game's landing distance or at the limit, whichever is farther.
        /// </summary>
        private Vector3 Allowed(Vector3 landing, Transform player, float range)
        {
            if (!LatitudeAllowed(landing))
            {
                landing.x = player.position.x;
                landing.z = player.position.z + ToLimit(player.position, BetterStormPlugin.ResetLandDistance(range));
            }
            return landing;
        }

        /// <summary>
        /// Gentle Snow stays north of its latitude and High Pressure south of its own. While the
        /// player is too far from that limit for a landing within range, the storm waits there,
        /// parked north or south of the player.
        /// </summary>
        private bool Park(Vector3 player, float range)
        {
            float latitude = Globe.LatitudeOf(player);
            bool park = Definition.Kind == StormKind.GentleSnow
                ? GentleSnowRules.ShouldPark(latitude, GentleSnowRules.MinimumLatitude, range)
                : Definition.Kind == StormKind.Doldrums && DoldrumsRules.ShouldPark(latitude, DoldrumsRules.MaximumLatitude, range);
            Vector3 spot = new Vector3(player.x, transform.position.y, player.z + ToLimit(player));
            // A storm loaded at its spot (to float rounding) is parked already and keeps its saved state.
            if (park && !parked && Vector3.Distance(spot, transform.position) > 1f)
            {
                Place(spot);
                Relocated();
            }
            parked = park;
            return park;
        }

        private bool LatitudeAllowed(Vector3 position)
        {
            float latitude = Globe.LatitudeOf(position);
            switch (Definition.Kind)
            {
                case StormKind.GentleSnow:
                    return GentleSnowRules.IsLatitudeAllowed(latitude, GentleSnowRules.MinimumLatitude);
                case StormKind.Doldrums:
                    return DoldrumsRules.IsLatitudeAllowed(latitude, DoldrumsRules.MaximumLatitude);
                default:
                    return true;
            }
        }

        /// <summary>
        /// The northward distance from the player to the kind's parking latitude, or atLeast if that
        /// is farther: positive for Gentle Snow, negative for High Pressure.
        /// </summary>
        private float ToLimit(Vector3 player, float atLeast = 0f)
        {
            float latitude = Globe.LatitudeOf(player);
            return Definition.Kind == StormKind.GentleSnow
                ? Mathf.Max(atLeast, GentleSnowRules.GetMinimumDistanceToLatitude(latitude, GentleSnowRules.GetParkingLatitude(GentleSnowRules.MinimumLatitude)))
                : -Mathf.Max(atLeast, DoldrumsRules.GetMinimumDistanceToLatitude(latitude, DoldrumsRules.GetParkingLatitude(DoldrumsRules.MaximumLatitude)));
        }

        internal void Place(Vector3 position)
        {
            transform.position = position;
            placed = true;
            if (Definition.Kind == StormKind.MagneticMist)
            {
                MagneticMistFollow.SyncInside();
            }
        }

        /// <summary>
        /// A relocated storm rolls its chance again, and its thunder from the old place stops.
        /// </summary>
        private void Relocated()
        {
            StormChance.Reroll(Definition);
            ThunderPoolRegistry.Reset(this);
        }

        /// <summary>
        /// Debug Summon: the mist lands just upwind of the band's spin edge, so the wind carries its
        /// core over the player.
        /// </summary>
        internal void DebugSummon(Transform player)
        {
            Place(player.position - WindDirection() * (MagneticMistRules.CoreRadius + MagneticMistRules.SpinBlendDistance));
            MagneticMistFollow.DebugSummoned();
        }

        /// <summary>
        /// Debug Send Center: the mist's centre goes to the band's outer edge, upwind of the player.
        /// </summary>
        internal void DebugSendCenter(Transform player)
        {
            Place(player.position - WindDirection() * MagneticMistRules.OuterEdge);
            MagneticMistFollow.DebugPushedToEdge();
        }

        private static Vector3 WindDirection()
        {
            Vector3 wind = Wind.currentWind;
            wind.y = 0f;
            return wind.sqrMagnitude > 0.0001f ? wind.normalized : Vector3.forward;
        }
    }

    /// <summary>
    /// Skips the game's wander code on custom storms; their controller moves them.
    /// </summary>
    [HarmonyPatch(typeof(WanderingStorm), "Update")]
    internal static class CustomStormWanderPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(WanderingStorm __instance)
        {
            return __instance.GetComponent<ModStormController>() == null;
        }
    }
}
