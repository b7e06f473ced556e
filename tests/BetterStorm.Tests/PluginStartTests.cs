using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace BetterStorm.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void PluginLoadsAndPatchesTheGame()
        {
            using (var game = new GameHarness())
            {
                Assert.Same(game.Plugin, Chainloader.PluginInfos[BetterStormPlugin.GUID].Instance);
                Assert.Contains(game.Log, line => line.StartsWith("Patched the game's storm reset range and landing"));
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Wind), "SetNewWindTarget")).Transpilers, patch => patch.owner == BetterStormPlugin.GUID);
                game.Step(5f);
                Assert.Equal(3 + StormCatalog.Custom.Length, StormAccess.Storms(game.Scene.WeatherStorms).Length);
                Assert.Empty(game.Errors);
            }
        }
    }
}
