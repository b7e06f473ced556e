/*
 * Decides, per storm and per save, whether a storm is awake or dormant by rolling against a
 * configured percentage. Results are cached as State values: custom storms in an array indexed by
 * CustomStormId, the game's storms in a dictionary keyed by their index. They are stored in
 * GameState.modData as "1" or "0". BeginLoad clears the cache, Load fills it from the save, and
 * Tick switches dormant storms off once per load. States that are still Unknown are rolled on
 * first query, and a game storm is rerolled each time it relocates.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterStorm
{
    static class StormChance
    {
        internal const int MinimumChance = 1;
        internal const int MaximumChance = 100;
        const string GameStormKeyPrefix = "BriviLin.BetterStorm.game-storm-";
        const string AwakeKeySuffix = "-awake.v1";
        const string PositionKeySuffix = "-position.v2";

        static bool settled;

        internal static int DefaultChance(StormKind kind)
        {
            switch (kind)
            {
                case StormKind.Hurricane:
                case StormKind.MagneticMist:
                    return 30;
                case StormKind.Doldrums:
                    return 70;
                default:
                    return MaximumChance;
            }
        }

        internal static string DisplayName(StormKind kind)
        {
            switch (kind)
            {
                case StormKind.Vanilla: return "Vanilla Storm";
                case StormKind.Squall: return "Squall";
                case StormKind.Hurricane: return "Hurricane";
                case StormKind.DryThunderstorm: return "Dry Thunderstorm";
                case StormKind.Sandstorm: return "Sandstorm";
                case StormKind.GentleSnow: return "Gentle Snow";
                case StormKind.Doldrums: return "High Pressure";
                case StormKind.MagneticMist: return "Magnetic Mist";
                default: return kind.ToString();
            }
        }

        internal static string Covers(StormKind kind)
        {
            switch (kind)
            {
                case StormKind.Vanilla: return "each of the game's own storms";
                case StormKind.Squall: return "each of the three Squalls";
                default: return "the " + DisplayName(kind);
            }
        }

        /// <summary>
        /// Random.Range with int bounds excludes the maximum, so this draws 0..99. A chance of 30
        /// passes on 30 of the 100 values, and 100 always passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool PassRoll(int chance) => Random.Range(0, MaximumChance) < chance;

        static State Roll(StormKind kind, string name)
        {
            // Clamping keeps a setting of 0 or below at a 1% chance and treats anything above 100
            // as 100.
            int chance = Mathf.Clamp(BetterStormPlugin.ChanceOf(kind), MinimumChance, MaximumChance);
            bool awake = PassRoll(chance);
            BetterStormPlugin.Instance?.LogFeatureInfo("Storm chance: " + name + " rolled " + (awake ? "awake" : "dormant") + " (" + chance + "%).");
            return awake ? State.Awake : State.Dormant;
        }

        /// <summary>
        /// Rolls lazily. Outside gameplay it reports awake without caching anything, so no roll is
        /// spent before a game is playing.
        /// </summary>
        internal static bool IsAwake(StormDefinition definition)
        {
            int id = (int)definition.Id;
            if (custom[id] == State.Unknown)
            {
                if (!GameState.playing) return true;
                custom[id] = Roll(definition.Kind, definition.Name);
            }
            return custom[id] == State.Awake;
        }

        internal static void Reroll(StormDefinition definition)
        {
            custom[(int)definition.Id] = Roll(definition.Kind, definition.Name);
        }

        internal static void Wake(StormDefinition definition)
        {
            custom[(int)definition.Id] = State.Awake;
        }

        /// <summary>
        /// Same lazy rule as IsAwake. A dictionary is used because the number of game storms comes
        /// from ModStormFactory at runtime.
        /// </summary>
        internal static bool IsGameStormAwake(int index)
        {
            if (!game.TryGetValue(index, out State state) || state == State.Unknown)
            {
                if (!GameState.playing) return true;
                state = Roll(StormKind.Vanilla, "game storm " + index);
                game[index] = state;
            }
            return state == State.Awake;
        }

        /// <summary>
        /// Only switches storms off, never on. A negative index means the storm is not one of the
        /// game's storms.
        /// </summary>
        internal static void ApplyToGameStorm(WanderingStorm storm)
        {
            if (storm == null || !storm.active) return;
            int index = ModStormFactory.GameStormIndex(storm);
            if (index >= 0 && !IsGameStormAwake(index))
                storm.active = false;
        }

        internal static void RerollGameStorm(WanderingStorm storm)
        {
            int index = ModStormFactory.GameStormIndex(storm);
            if (index >= 0)
                game[index] = Roll(StormKind.Vanilla, "game storm " + index);
        }

        internal static void WakeGameStorm(WanderingStorm storm)
        {
            int index = ModStormFactory.GameStormIndex(storm);
            if (index >= 0)
                game[index] = State.Awake;
        }

        /// <summary>
        /// settled makes this run once per load; BeginLoad resets it.
        /// </summary>
        internal static void Tick()
        {
            if (settled || !GameState.playing) return;
            settled = true;

            for (int i = 0; i < StormCatalog.Custom.Length; i++)
            {
                StormDefinition definition = StormCatalog.Custom[i];
                // A Magnetic Mist that is following and has no saved state is woken before the
                // roll, so it cannot come up dormant.
                if (definition.Kind == StormKind.MagneticMist && MagneticMistFollow.IsFollowing && custom[(int)definition.Id] == State.Unknown)
                    Wake(definition);
                if (!IsAwake(definition))
                {
                    ModStormController controller = ModStormFactory.Find(definition.Id);
                    if (controller != null && controller.Storm != null)
                        controller.Storm.active = false;
                }
            }

            WanderingStorm[] storms = ModStormFactory.GameStorms;
            if (storms == null) return;
            for (int i = 0; i < storms.Length; i++)
            {
                if (storms[i] != null && !IsGameStormAwake(i))
                    storms[i].active = false;
            }
        }

        internal static void BeginLoad()
        {
            // Clearing sets every entry to Unknown (0), so each storm is rolled again unless Load
            // supplies a state.
            System.Array.Clear(custom, 0, custom.Length);
            game.Clear();
            settled = false;
        }

        /// <summary>
        /// Keys missing from the save read as Unknown and are rolled on first query.
        /// </summary>
        internal static void Load()
        {
            for (int i = 0; i < StormCatalog.Custom.Length; i++)
            {
                StormDefinition definition = StormCatalog.Custom[i];
                custom[(int)definition.Id] = Read(AwakeKey(definition));
            }
            game.Clear();
            WanderingStorm[] storms = ModStormFactory.GameStorms;
            for (int i = 0; storms != null && i < storms.Length; i++)
                game[i] = Read(GameStormKeyPrefix + i + AwakeKeySuffix);
        }

        internal static void Save()
        {
            // Write indexes modData directly, so the dictionary must exist first.
            if (GameState.modData == null)
                GameState.modData = new Dictionary<string, string>();

            for (int i = 0; i < StormCatalog.Custom.Length; i++)
            {
                StormDefinition definition = StormCatalog.Custom[i];
                Write(AwakeKey(definition), custom[(int)definition.Id]);
            }
            WanderingStorm[] storms = ModStormFactory.GameStorms;
            for (int i = 0; storms != null && i < storms.Length; i++)
                Write(GameStormKeyPrefix + i + AwakeKeySuffix, game.TryGetValue(i, out State state) ? state : State.Unknown);
        }

        /// <summary>
        /// Turns a position key into its awake key: "storm-position.v2" becomes "storm-awake.v1",
        /// and any other key just gets "-awake.v1" appended.
        /// </summary>
        internal static string AwakeKey(StormDefinition definition)
        {
            string key = definition.SaveKey;
            if (!key.EndsWith(PositionKeySuffix, System.StringComparison.Ordinal))
                return key + AwakeKeySuffix;
            return key.Substring(0, key.Length - PositionKeySuffix.Length) + AwakeKeySuffix;
        }

        static void Write(string key, State state)
        {
            if (state == State.Unknown)
            {
                GameState.modData.Remove(key);
                return;
            }
            GameState.modData[key] = state == State.Awake ? "1" : "0";
        }

        /// <summary>
        /// Any value other than "1" or "0" is logged and treated as Unknown, so that storm is
        /// rolled again.
        /// </summary>
        static State Read(string key)
        {
            if (GameState.modData == null || !GameState.modData.TryGetValue(key, out string value))
                return State.Unknown;
            if (value == "1") return State.Awake;
            if (value == "0") return State.Dormant;
            BetterStormPlugin.Instance?.LogFeatureWarning("Ignoring invalid storm chance save data in key " + key + ".");
            return State.Unknown;
        }

        internal static readonly StormKind[] Kinds =
        {
            StormKind.Vanilla, StormKind.Squall, StormKind.Hurricane, StormKind.DryThunderstorm,
            StormKind.Sandstorm, StormKind.GentleSnow, StormKind.Doldrums, StormKind.MagneticMist
        };

        /// <summary>
        /// Indexed by (int)CustomStormId and sized by the number of enum values, so the ids must
        /// run from zero upward without gaps.
        /// </summary>
        static readonly State[] custom = new State[System.Enum.GetValues(typeof(CustomStormId)).Length];
        static readonly Dictionary<int, State> game = new Dictionary<int, State>();

        enum State : byte
        {
            /// <summary>
            /// Zero is Unknown so that a fresh or cleared array means "not yet rolled".
            /// </summary>
            Unknown = 0,
            Awake = 1,
            Dormant = 2,
        }
    }
}
