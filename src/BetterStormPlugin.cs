/*
 * Registers the mod with BepInEx, binds its settings and applies its Harmony patches on wake, then
 * runs the storm features once a frame while a game is being played. Awake sets Instance before
 * anything else, so static helpers such as ChanceOf and CurrentResetRange can read the bound
 * entries, and they fall back to defaults when there is no plugin. Start installs the
 * compatibility patches after every plugin has woken. Update ticks the feature classes in a fixed
 * order while GameState.playing holds, and calls EndSession on the first frame it stops. The two
 * patch classes at the end run the features' save and load around the game's mod-data save and
 * load.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace BetterStorm
{
    [BepInPlugin(GUID, "Better Storm", "1.0.0")]
    internal sealed class BetterStormPlugin : BaseUnityPlugin
    {
        internal const string GUID = "BriviLin.BetterStorm";
        /// <summary>
        /// The game's reset range in metres: the default for the Reset Range setting, and what
        /// CurrentResetRange gives when there is no plugin or the entry is not bound.
        /// </summary>
        private const float VanillaResetRange = 44000f;
        /// <summary>
        /// The game's storms land at 0.75 x the distance they were reset at, past the player.
        /// </summary>
        private const float VanillaLandShare = 0.75f;

        /// <summary>
        /// One chance entry per kind in StormChance.Kinds, filled by BindSettings and read through
        /// ChanceOf.
        /// </summary>
        private readonly Dictionary<StormKind, ConfigEntry<int>> chances = new Dictionary<StormKind, ConfigEntry<int>>();
        /// <summary>
        /// One on/off entry per kind that has a custom storm, so custom storms of the same kind
        /// share one switch; IsEnabled counts a kind with no entry here as on.
        /// </summary>
        private readonly Dictionary<StormKind, ConfigEntry<bool>> kindsOn = new Dictionary<StormKind, ConfigEntry<bool>>();
        private ConfigEntry<float> resetRange;
        private Harmony harmony;
        /// <summary>
        /// True from the first playing frame until EndSession, so the shutdown steps run once when
        /// play stops rather than on every idle frame.
        /// </summary>
        private bool sessionActive;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this plugin, so
        /// destroying some other instance never clears the live one.
        /// </summary>
        internal static BetterStormPlugin Instance { get; private set; }

        internal ConfigEntry<int> MistFollowHours { get; private set; }
        internal ConfigEntry<float> FallbackBonusCap { get; private set; }
        internal ConfigEntry<bool> MistCloud { get; private set; }
        internal ConfigEntry<bool> GameStormFormation { get; private set; }
        internal Dictionary<StormKind, ConfigEntry<bool>> StormMusicOn { get; } = new Dictionary<StormKind, ConfigEntry<bool>>();
        internal ConfigEntry<float> StormMusicVolume { get; private set; }
        internal ConfigEntry<bool> StormMusicLoop { get; private set; }

        /// <summary>
        /// Without the plugin, each kind keeps its default chance.
        /// </summary>
        internal static int ChanceOf(StormKind kind)
        {
            // Falls back to the default both when there is no plugin and when BindSettings never
            // bound this kind.
            return Instance != null && Instance.chances.TryGetValue(kind, out ConfigEntry<int> chance) ? chance.Value : StormChance.DefaultChance(kind);
        }

        internal bool IsEnabled(CustomStormId id)
        {
            // Find's result is read without a null check, so it has to return a definition for
            // every id passed in.
            return !kindsOn.TryGetValue(StormCatalog.Find(id).Kind, out ConfigEntry<bool> on) || on.Value;
        }

        /// <summary>
        /// Without the plugin, the game's own 44,000 stands.
        /// </summary>
        internal static float CurrentResetRange => Instance != null && Instance.resetRange != null ? Instance.resetRange.Value : VanillaResetRange;

        /// <summary>
        /// Example: the default range of 44,000 m gives 0.75 × 44,000 = 33,000 m, and the 20,000 m
        /// minimum gives 15,000 m.
        /// </summary>
        internal static float ResetLandDistance(float resetRange) => VanillaLandShare * resetRange;

        /// <summary>
        /// These three let other classes log through the plugin's BepInEx source, because the
        /// plugin's Logger is not reachable from outside it.
        /// </summary>
        internal void LogFeatureInfo(string message) => Logger.LogInfo(message);

        internal void LogFeatureWarning(string message) => Logger.LogWarning(message);

        internal void LogFeatureError(string message) => Logger.LogError(message);

        private void Awake()
        {
            // Set before patching, because the transpilers log through Instance.
            Instance = this;
            BindSettings();
            // The Harmony id is the plugin GUID, so UnpatchAll(GUID) in OnDestroy removes only
            // this plugin's patches.
            harmony = new Harmony(GUID);
            // Applies every [HarmonyPatch] class in this assembly, including the save and load
            // hooks below.
            harmony.PatchAll();
        }

        /// <summary>
        /// Start runs once every plugin has woken, so the other plugins can be found here.
        /// </summary>
        private void Start()
        {
            ClimateCompatibility.Install(harmony);
            MarinersHudCompatibility.Install(harmony);
            VeltevexNavigationCompatibility.Install(harmony);
            // Looked up by GUID among the plugins the chainloader has loaded; when that plugin is
            // absent, the link is never made.
            if (Chainloader.PluginInfos.TryGetValue("BriviLin.AlternativeEmeraldSea", out PluginInfo info))
            {
                AlternativeOceanColorLink.Found(info);
            }
        }

        private void BindSettings()
        {
            foreach (StormKind kind in StormChance.Kinds)
            {
                // The range check clamps any value read from the .cfg into 0..MaximumChance, so a
                // hand-edited 500 becomes MaximumChance.
                chances[kind] = Config.Bind("Storm Chances", StormChance.DisplayName(kind), StormChance.DefaultChance(kind),
                    new ConfigDescription("Percent chance that " + StormChance.Covers(kind) + " is awake, rolled again each time it moves on. 0 still wakes it 1% of the time.",
                        new AcceptableValueRange<int>(0, StormChance.MaximumChance)));
            }
            foreach (StormDefinition definition in StormCatalog.Custom)
            {
                // Custom definitions can share a kind, so only the first definition of each kind
                // binds an entry; binding the same section and key again would only return the
                // same entry.
                if (!kindsOn.ContainsKey(definition.Kind))
                {
                    kindsOn[definition.Kind] = Config.Bind("Storms", StormChance.DisplayName(definition.Kind), true,
                        "Whether " + StormChance.Covers(definition.Kind) + " forms at all.");
                }
            }
            // Bounded to 20,000–100,000 m, which keeps ResetLandDistance between 15,000 and 75,000
            // m.
            resetRange = Config.Bind("Storms", "Reset Range", VanillaResetRange,
                new ConfigDescription("How far behind the player a storm moves on to a new place ahead, in metres; the game's own is 44000.",
                    new AcceptableValueRange<float>(20000f, 100000f)));
            GameStormFormation = Config.Bind("Storms", "Game Storm Cloud Formation", true, "Gives the game's own storms the tiered cloud formation.");
            FallbackBonusCap = Config.Bind("Wind", "Storm + Ocean Bonus Cap", 40f,
                new ConfigDescription("Cap on the storm plus open-ocean wind, unless the wind configurator sets its own.",
                    new AcceptableValueRange<float>(10f, 80f)));

            MistFollowHours = Config.Bind("Magnetic Mist", "Follow Hours", MagneticMistRules.DefaultFollowHours,
                new ConfigDescription("In-game hours a Magnetic Mist follows the player once it has caught them.",
                    new AcceptableValueList<int>(MagneticMistRules.FollowHourOptions)));
            MistCloud = Config.Bind("Magnetic Mist", "Cloud Bank", true, "Draws the Magnetic Mist's fog-bank clouds.");
            // A string entry whose value is never used; it exists only so that
            // ConfigurationManager shows the MagneticMistDebugControls drawer in this section,
            // with the entry's name and reset button hidden.
            Config.Bind("Magnetic Mist", "Debug", "", new ConfigDescription("The Magnetic Mist's state and test controls.", null,
                new ConfigurationManagerAttributes { CustomDrawer = MagneticMistDebugControls.Draw, HideDefaultButton = true, HideSettingName = true }));

            // The music entries are drawn together by the one drawer below, not one by one.
            foreach (KeyValuePair<StormKind, string> song in StormMusic.DisplayNames)
            {
                StormMusicOn[song.Key] = Config.Bind("Storm Music", song.Value, true,
                    new ConfigDescription("Plays " + StormMusic.FileNameOf(song.Key) + " in " + StormChance.Covers(song.Key) + ".", null, Hidden()));
            }
            StormMusicVolume = Config.Bind("Storm Music", "Volume", 0.5f,
                new ConfigDescription("A song's volume at its storm's centre.", new SteppedAcceptableValueRange(0f, 1f, 0.05f), Hidden()));
            StormMusicLoop = Config.Bind("Storm Music", "Loop", true, new ConfigDescription("Loops a storm's song; off plays it once.", null, Hidden()));
            // Uses the same pattern as the Debug entry: the value is unused, and only the custom
            // drawer matters.
            Config.Bind("Storm Music", "Songs", "", new ConfigDescription(
                "Put " + StormMusic.FileList + " (.ogg or .wav) in the Music folder beside the plugin.", null,
                new ConfigurationManagerAttributes { CustomDrawer = StormMusicControls.Draw, HideDefaultButton = true, HideSettingName = true }));
        }

        /// <summary>
        /// Builds a new attributes object on every call, so each entry gets its own tag instance.
        /// </summary>
        private static ConfigurationManagerAttributes Hidden() => new ConfigurationManagerAttributes { Browsable = false };

        private void Update()
        {
            // No feature ticks outside play, and the first such frame after a session ends that
            // session.
            if (!GameState.playing)
            {
                if (sessionActive)
                {
                    EndSession();
                }
                return;
            }

            // Ticked in this fixed order every playing frame, so whatever ModStormFactory and
            // StormChance change in a frame is already in place when the later ticks run.
            sessionActive = true;
            ModStormFactory.Tick();
            StormChance.Tick();
            WindOverrideState.Tick();
            MagneticField.Tick();
            MagneticMistRain.Tick();
            MagneticSky.Tick();
            MistFogDome.Tick();
            StormHorizonFog.Tick();
            StormRainVisuals.Tick();
            IndoorPrecipitationExclusion.Tick();
            GentleSnowBoats.Tick();
            StormMusic.Tick();
            // Checked after all the ticks, so a follow that is still active when land is known to
            // be near is released in the same frame.
            if (MagneticMistFollow.IsFollowing && MagneticMistOpenOcean.KnownNearLand)
            {
                MagneticMistFollow.ReleaseAtLand();
            }
        }

        /// <summary>
        /// After every Update, so the modifiers act on the fog and clouds the game's weather has set
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            Weather weather = Weather.instance;
            // Skipped outside play or when there is no Weather instance, so the sky modifiers
            // never touch clouds outside a session.
            if (GameState.playing && weather != null)
            {
                WeatherSkyModifiers.Apply(weather.lowerClouds, weather.upperClouds);
            }
        }

        private void EndSession()
        {
            // Cleared first, so Update does not call this again until a new session has started.
            sessionActive = false;
            // OnDestroy also calls this without checking sessionActive, so every step below also
            // runs when no session ever started.
            RuntimeEffectLifecycle.ShutdownTransientEffects();
            RenderFog.Shutdown();
            GentleSnowBoats.Restore();
            StormEye.MoonBack();
            WindOverrideState.Restore();
            MagneticMistFollow.StopFollowing();
        }

        private void OnDestroy()
        {
            EndSession();
            // harmony is still null if Awake stopped before creating it.
            harmony?.UnpatchAll(GUID);
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    /// <summary>
    /// A prefix, so the three Save calls finish, in this order, before the game's SaveModData body
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(SaveLoadManager), "SaveModData")]
    internal static class SaveModDataPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            StormChance.Save();
            MagneticMistFollow.Save();
            ModStormFactory.Save();
        }
    }

    [HarmonyPatch(typeof(SaveLoadManager), "LoadModData")]
    internal static class LoadModDataPatch
    {
        /// <summary>
        /// A postfix, so these run only after the game's LoadModData has finished. BeginLoad comes
        /// before StormChance.Load, and MagneticMistOpenOcean.Reset follows
        /// MagneticMistFollow.Load.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            StormChance.BeginLoad();
            StormChance.Load();
            MagneticMistFollow.Load();
            MagneticMistOpenOcean.Reset();
            ModStormFactory.Load();
        }
    }
}
