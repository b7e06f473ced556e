namespace BetterStorm
{
    /// <summary>
    /// Vanilla is 0 and stands for the game's own storms, or for no custom storm at all.
    /// </summary>
    internal enum StormKind
    {
        Vanilla,
        Squall,
        Hurricane,
        DryThunderstorm,
        Sandstorm,
        GentleSnow,
        Doldrums,
        MagneticMist,
    }

    /// <summary>
    /// StormChance indexes its states by these values, so they run from 0 without gaps, one per
    /// catalog entry.
    /// </summary>
    internal enum CustomStormId
    {
        Squall1,
        Squall2,
        Squall3,
        Hurricane,
        DryThunderstorm,
        Sandstorm,
        GentleSnow,
        Doldrums,
        MagneticMist,
    }

    internal sealed class StormDefinition
    {
        internal StormDefinition(CustomStormId id, StormKind kind, string name, string key, float radius,
                                 float fixedWeatherRange, float windCoefficient, LightningProfile? lightning)
        {
            Id = id;
            Kind = kind;
            Name = name;
            // Changing a key orphans that storm's saved position and awake state.
            SaveKey = "BriviLin.BetterStorm." + key + "-position.v2";
            Radius = radius;
            FixedWeatherRange = fixedWeatherRange;
            WindCoefficient = windCoefficient;
            SupportsLightning = lightning.HasValue;
            Lightning = lightning.GetValueOrDefault();
        }

        internal CustomStormId Id { get; }
        internal StormKind Kind { get; }
        internal string Name { get; }
        internal string SaveKey { get; }
        internal float Radius { get; }
        /// <summary>
        /// Zero keeps the game's current storm range.
        /// </summary>
        internal float FixedWeatherRange { get; }
        internal bool UsesFixedWeatherRange => FixedWeatherRange > 0f;
        /// <summary>
        /// The storm's wind bonus at full strength; the game's own storms add 26.
        /// </summary>
        internal float WindCoefficient { get; }
        internal bool SupportsLightning { get; }
        internal LightningProfile Lightning { get; }
    }

    /// <summary>
    /// Static data only, so it can be read before the plugin wakes (MistAurora reads it in a static
    /// initializer).
    /// </summary>
    internal static class StormCatalog
    {
        const float SquallRadius = 1500f;
        const float DryThunderstormRadius = 2500f;
        const float SandstormRadius = 3000f;

        /// <summary>
        /// The game's own storms strike every 10 to 30 s within 1500 of their centre; thunder is
        /// heard to 6000 and the flash lights 3000 around it.
        /// </summary>
        internal static LightningProfile VanillaLightning { get; } = new LightningProfile(10f, 1500f, 6000f, 3000f, 600f, 8f);
        static readonly LightningProfile SquallLightning = new LightningProfile(5f, SquallRadius, 6000f, 3000f, 600f, 8f);
        /// <summary>
        /// The hurricane strikes in its eye wall (see UniversalLightningPatch), so its spawn radius is
        /// only a fallback.
        /// </summary>
        static readonly LightningProfile HurricaneLightning = new LightningProfile(4f, SquallRadius, 6000f, 3000f, 600f, 10f);
        static readonly LightningProfile DryLightning = new LightningProfile(3f, DryThunderstormRadius, 8000f, 3000f, 600f, 10f);

        internal static StormDefinition[] Custom { get; } =
        {
            new StormDefinition(CustomStormId.Squall1, StormKind.Squall, "Squall 1", "squall-1", SquallRadius, 0f, 39f, SquallLightning),
            new StormDefinition(CustomStormId.Squall2, StormKind.Squall, "Squall 2", "squall-2", SquallRadius, 0f, 39f, SquallLightning),
            new StormDefinition(CustomStormId.Squall3, StormKind.Squall, "Squall 3", "squall-3", SquallRadius, 0f, 39f, SquallLightning),
            new StormDefinition(CustomStormId.Hurricane, StormKind.Hurricane, "Hurricane", "hurricane",
                                StormEyeShape.Hurricane.WallEmitOuter, 0f, 52f, HurricaneLightning),
            new StormDefinition(CustomStormId.DryThunderstorm, StormKind.DryThunderstorm, "Dry Thunderstorm", "dry-thunderstorm",
                                DryThunderstormRadius, 0f, 26f, DryLightning),
            new StormDefinition(CustomStormId.Sandstorm, StormKind.Sandstorm, "Sandstorm", "sandstorm", SandstormRadius, 0f, 26f, null),
            new StormDefinition(CustomStormId.GentleSnow, StormKind.GentleSnow, "Gentle Snow", "gentle-snow", GentleSnowRules.Radius,
                                GentleSnowRules.OuterEdge - GentleSnowRules.Radius, 0f, null),
            new StormDefinition(CustomStormId.Doldrums, StormKind.Doldrums, "High Pressure", "high-pressure", DoldrumsRules.CoreRadius,
                                DoldrumsRules.OuterEdge - DoldrumsRules.CoreRadius, 0f, null),
            new StormDefinition(CustomStormId.MagneticMist, StormKind.MagneticMist, "Magnetic Mist", "magnetic-mist",
                                MagneticMistRules.CoreRadius, MagneticMistRules.OuterEdge - MagneticMistRules.CoreRadius, 13f, null),
        };

        internal static StormDefinition Find(CustomStormId id) => Custom[(int)id];
    }
}
