/*
 * Checks what plug-in loading leaves behind: it inspects the rewritten config text and the startup
 * log captured by the shared Game fixture, and the methods Harmony reports as patched.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public sealed class LoadTests
    {
        private readonly Game _game;

        /// <summary>
        /// xUnit passes in the Game fixture shared by the "Game" collection, so the load being
        /// checked has already happened before this test runs.
        /// </summary>
        public LoadTests(Game game) { _game = game; }

        // BepInEx creates the plug-in over an old .cfg.
        [Fact]
        public void LoadPrunesStaleKeysKeepsValuesPatchesAndPassesSelfCheck()
        {
            string cfg = _game.ConfigAfterLoad;
            Assert.DoesNotContain("TotalHeight", cfg);
            Assert.DoesNotContain("[Bypass]", cfg);
            // The space before "=" keeps this from matching the SpeckleScale2 key, which must
            // survive.
            Assert.DoesNotContain("SpeckleScale =", cfg);
            Assert.DoesNotContain("VerboseLogging", cfg);
            Assert.Contains("Mottle = 0.5", cfg);
            foreach (string key in new[] { "RobinEgg", "Palette", "BaseColor", "BaseColorDark", "BaseColorLight", "SpeckleColor",
                         "SpeckleScale2", "SpeckleStrength", "NormalStrength", "Enabled", "Random", "ExtendedPickup",
                         "BeltReachExtra", "BadgeGraceSeconds", "RepairSeconds" })
                Assert.Contains(key + " = ", cfg);
            // The total of 17 key lines means no key beyond those checked here can linger
            // unnoticed.
            Assert.Equal(17, cfg.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(ConsoleApp) && m.Name == "ServerRun");
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(GameEndController) && m.Name == "ServerEndGame");
            var startup = _game.StartupLog;
            Assert.Contains("[SelfCheck] PASS: all Harmony/reflection targets present.", startup);
            Assert.Equal(6, startup.Count(l => l.StartsWith("[Decal] audit") && l.EndsWith(" present")));
            // Only the last line mentioning "loaded" is compared, so no later line containing that
            // word may follow the load message.
            Assert.Equal("Eggstended Play loaded.", startup.Last(l => l.Contains("loaded")));
        }
    }
}
