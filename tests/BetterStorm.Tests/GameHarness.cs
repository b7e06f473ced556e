using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// The engine, the loader and the plugin keep one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterStorm.Tests
{
    /// <summary>
    /// Starts the game and the plugin as the host does: the game's scene, the loader loading the
    /// built plugin (and the other plugins' stand-ins when asked), then a new session loaded from an
    /// empty save so that nothing carries over from the previous test.
    /// </summary>
    internal sealed class GameHarness : IDisposable, ILogListener
    {
        internal static readonly string Bin = AppContext.BaseDirectory;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "betterstorm-test-" + Guid.NewGuid().ToString("N"));

        internal GameScene Scene { get; }
        internal List<string> Log { get; } = new List<string>();
        internal List<string> Errors { get; } = new List<string>();

        internal BetterStormPlugin Plugin => BetterStormPlugin.Instance;

        internal GameHarness(GameSceneOptions options = null, bool otherPlugins = false, string save = null)
        {
            Chainloader.Reset();
            EngineLoop.Reset();
            UnityEngine.Random.InitState(1);
            Directory.CreateDirectory(folder);
            Paths.ConfigPath = Path.Combine(folder, "config");
            BepInEx.Logging.Logger.Listeners.Add(this);
            Application.logMessageReceived += OnEngineLog;

            ForgetLookUps();
            Scene = GameScene.Build(options ?? new GameSceneOptions());
            if (otherPlugins)
            {
                Chainloader.LoadPlugins(PluginFolder("stand-ins", "StandInPlugins.dll"));
                new GameObject("Crest Ocean").AddComponent<Crest.OceanRenderer>();
            }
            Chainloader.LoadPlugins(PluginFolder("plugins", "BetterStorm.dll"));
            LoadGame(save ?? "[game]\n[modData]\n");
            // Start runs on the first frame.
            Step(0.1f);
        }

        /// <summary>
        /// The plugin looks the other plugins up once, as a game loads them once; to the plugin each
        /// harness is a new game. The snow palette's refresh runs on unscaled time, which starts
        /// again from 0 with each harness.
        /// </summary>
        private static void ForgetLookUps()
        {
            foreach (string field in new[] { "looked", "searched", "broken" })
            {
                HarmonyLib.AccessTools.Field(typeof(AlternativeOceanColorLink), field).SetValue(null, false);
            }
            HarmonyLib.AccessTools.Field(typeof(WindTotemCompatibility), "resolved").SetValue(null, false);
            HarmonyLib.AccessTools.Field(typeof(RealisticSkiesCompatibility), "resolved").SetValue(null, false);
            HarmonyLib.AccessTools.Field(typeof(GentleSnowBefore), "next").SetValue(null, 0f);
        }

        /// <summary>
        /// The loader reads a folder, so the built dll is copied into one of its own.
        /// </summary>
        private static string PluginFolder(string name, string dll)
        {
            string plugins = Path.Combine(Bin, "BepInEx", name);
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(Bin, dll), Path.Combine(plugins, dll), true);
            return plugins;
        }

        /// <summary>
        /// Loads a save file written from the given text, as the game does.
        /// </summary>
        internal void LoadGame(string text)
        {
            string path = Path.Combine(folder, "load.sav");
            File.WriteAllText(path, text);
            Scene.SaveLoad.LoadGame(path);
        }

        /// <summary>
        /// A save with the given storms awake at the given places (x, z).
        /// </summary>
        internal static string SaveWith(params (string key, float x, float z)[] storms)
        {
            string text = "[game]\nday=1\ntime=12\nboat=0,0,0\n[modData]\n";
            foreach (var (key, x, z) in storms)
            {
                text += "BriviLin.BetterStorm." + key + "-awake.v1=1\n" +
                        string.Format(CultureInfo.InvariantCulture, "BriviLin.BetterStorm.{0}-position.v2={1},0,{2}\n", key, x, z);
            }
            return text;
        }

        /// <summary>
        /// A save with only the given storms awake: custom storms at the given places (x, z), a game
        /// storm ("game-storm-0") where the game put it; every other storm asleep.
        /// </summary>
        internal static string SaveWithOnly(params (string key, float x, float z)[] awake)
        {
            string text = "[game]\nday=1\ntime=12\nboat=0,0,0\n[modData]\n";
            foreach (StormDefinition definition in StormCatalog.Custom)
            {
                string key = definition.SaveKey.Replace("-position.v2", "");
                var storm = awake.FirstOrDefault(s => "BriviLin.BetterStorm." + s.key == key);
                text += key + "-awake.v1=" + (storm.key != null ? "1" : "0") + "\n";
                if (storm.key != null)
                {
                    text += string.Format(CultureInfo.InvariantCulture, "{0}={1},0,{2}\n", definition.SaveKey, storm.x, storm.z);
                }
            }
            for (int i = 0; i < 3; i++)
            {
                text += "BriviLin.BetterStorm.game-storm-" + i + "-awake.v1=" + (awake.Any(s => s.key == "game-storm-" + i) ? "1" : "0") + "\n";
            }
            return text;
        }

        internal string SaveGame()
        {
            string path = Path.Combine(folder, "save.sav");
            Scene.SaveLoad.SaveGame(path);
            return File.ReadAllText(path);
        }

        internal void Step(float seconds, float frame = 0.5f)
        {
            for (float done = 0f; done < seconds; done += frame)
            {
                EngineLoop.Step(Math.Min(frame, seconds - done));
            }
        }

        /// <summary>
        /// Puts the player at the given horizontal offset from a transform (storms sit at sea level).
        /// </summary>
        internal void PlayerAt(Transform near, float x, float z)
        {
            Scene.Player.position = near.position + new Vector3(x, 0f, z);
        }

        internal ModStormController Storm(CustomStormId id) => ModStormFactory.Find(id);

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Log.Add(eventArgs.Data?.ToString());
            if ((eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) != 0)
            {
                Errors.Add(eventArgs.Data?.ToString());
            }
        }

        private void OnEngineLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                Errors.Add(condition + "\n" + stackTrace);
            }
        }

        public void Dispose()
        {
            // The other plugins' stand-ins patch the game for as long as the process lives, as
            // plugins do; the next test starts without them.
            foreach (string guid in new[] { "com.modauthor.climate", "BriviLin.WindTotem", "com.skyauthor.realisticskies", "BriviLin.AlternativeEmeraldSea" })
            {
                new HarmonyLib.Harmony(guid).UnpatchAll(guid);
            }
            Chainloader.Reset();
            EngineLoop.Reset();
            BepInEx.Logging.Logger.Listeners.Remove(this);
            Application.logMessageReceived -= OnEngineLog;
            Directory.Delete(folder, true);
        }
    }
}
