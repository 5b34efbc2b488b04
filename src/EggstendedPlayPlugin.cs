using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// Guid also serves as the Harmony id in Awake.
    /// </summary>
    [BepInPlugin(Guid, "Eggstended Play", Version)]
    public sealed class EggstendedPlayPlugin : BaseUnityPlugin
    {
        public const string Guid = "Solrilix.CrackEggstendedPlay";
        public const string Version = "0.3.3";

        /// <summary>
        /// Fixed values, not config. Awake removes the same-named keys from the .cfg.
        /// </summary>
        internal const float EggHeight = 24f;
        // Credits: how long the skip key must be held, and the fallback timeout.
        internal const float CreditsSkipHoldSeconds = 1.2f;
        internal const float CreditsFallbackSeconds = 600f;
        internal const bool FastCredits = false;
        internal const bool VerboseLogging = false;

        // Extra height the camera's follow target is raised above the live egg. Raising the
        // target raises the lens by the same amount (the offset is preserved), shifting the
        // whole frame up to leave headroom above the lifted egg.
        internal const float ReleaseHeightExtra = 1.0f;
        // Multipliers on the game's stand collider size, so the taller, longer egg still sits
        // flush on the small round stand with nothing floating or clipping.
        internal const float StandRadiusScale = 0.92f;
        internal const float StandHeightScale = 1.0f;

        internal const bool BypassEnabled = true;
        internal const float BypassHeight = 0f;
        internal const float BypassRight = 0.08f;
        internal const float BypassForward = 0.03f;

        /// <summary>
        /// Both are set first thing in Awake. Other classes call Log?., so anything logged before
        /// then is dropped.
        /// </summary>
        internal static EggstendedPlayPlugin Instance;
        internal static ManualLogSource Log;

        // Config-gated look. The Palette key picks the shell look; the custom palette's
        // colours and the speckle/mottle keys are exposed live for testing.
        // Set [Shell] RobinEgg = false to keep the stock shell.
        internal static ConfigEntry<bool> RobinEggShell;
        /// <summary>
        /// Null until Awake binds them. Some readers, such as EggPalette, treat a null
        /// RobinEggShell or ShellPalette as the default.
        /// </summary>
        internal static ConfigEntry<string> ShellPalette;
        internal static ConfigEntry<string> EggBaseColor;     // BaseColor (main shell)
        internal static ConfigEntry<string> EggBaseDark;      // BaseColorDark
        internal static ConfigEntry<string> EggBaseLight;     // BaseColorLight
        internal static ConfigEntry<string> EggSpeckleColor;  // SurfaceColor2
        internal static ConfigEntry<float> EggSpeckleScale2;  // SurfaceScale2 (secondary freckles)
        internal static ConfigEntry<float> EggSpeckleStrength;// SurfaceIntensity2
        internal static ConfigEntry<float> EggMottle;         // SurfaceBlend
        internal static ConfigEntry<float> EggNormalStrength; // _NormalStrength (height of large mottle blotches)

        internal static ConfigEntry<bool> DecalsEnabled;
        internal static ConfigEntry<bool> DecalsRandom;

        // Story-pool Overtime reward shop + work orders (OvertimeFlow).
        internal static ConfigEntry<bool> ShopEnabled;

        // Deposit-machine bucket pickup extension (DepositBeltReach): reach + badge grace.
        internal static ConfigEntry<bool> BeltPickupEnabled;
        internal static ConfigEntry<float> BeltReachExtra;
        internal static ConfigEntry<float> BadgeGraceSeconds;
        internal static ConfigEntry<float> RigRepairSeconds;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Stale keys are removed before any live key is bound. These four sit in sections that
            // are still in use.
            RemoveStale(Config, new ConfigDefinition("Egg", "RestLift"));
            RemoveStale(Config, new ConfigDefinition("Shell", "SpeckleScale"));
            RemoveStale(Config, new ConfigDefinition("Shell", "SpeckleColor2"));
            RemoveStale(Config, new ConfigDefinition("Shell", "MarkingStrength"));
            // Keys of earlier versions.
            foreach (var stale in new[]
            {
                new ConfigDefinition("Egg", "TotalHeight"),
                new ConfigDefinition("Egg", "ReleaseHeightExtra"),
                new ConfigDefinition("Stand", "RadiusScale"),
                new ConfigDefinition("Stand", "HeightScale"),
                new ConfigDefinition("Bypass", "Enabled"),
                new ConfigDefinition("Bypass", "Right"),
                new ConfigDefinition("Bypass", "Forward"),
                new ConfigDefinition("Bypass", "Height"),
                new ConfigDefinition("Bypass", "Side"),
                new ConfigDefinition("Bypass", "Spacing"),
                new ConfigDefinition("Coat", "ForceStockShader"),
                new ConfigDefinition("Debug", "VerboseLogging"),
                new ConfigDefinition("Debug", "FastCredits"),
                new ConfigDefinition("Debug", "EnableKeys"),
                new ConfigDefinition("Credits", "SkipHoldSeconds"),
                new ConfigDefinition("Credits", "FallbackSeconds"),
                new ConfigDefinition("BabySeal", "Height"),
                new ConfigDefinition("BabySeal", "StrikesToBreak"),
                new ConfigDefinition("BabySeal", "RollsMin"),
                new ConfigDefinition("BabySeal", "RollsMax"),
                new ConfigDefinition("BabySeal", "PillsPerRoll"),
                new ConfigDefinition("BabySeal", "PillWeight"),
                new ConfigDefinition("BabySeal", "SpawnKey"),
                new ConfigDefinition("BabySeal", "SpawnKeyEnabled"),
                // Retired [Rig] and [Pinata] keys.
                new ConfigDefinition("Rig", "KeepMining"),
                new ConfigDefinition("Rig", "GrowRadiusBy"),
                new ConfigDefinition("Rig", "MaxRadius"),
                new ConfigDefinition("Pinata", "Height"),
                new ConfigDefinition("Pinata", "StrikesToBreak"),
                new ConfigDefinition("Pinata", "RollsMin"),
                new ConfigDefinition("Pinata", "RollsMax"),
                new ConfigDefinition("Pinata", "PillsPerRoll"),
                new ConfigDefinition("Pinata", "PillWeight"),
                new ConfigDefinition("Pinata", "SpawnKey"),
                new ConfigDefinition("Pinata", "SpawnKeyEnabled"),
            })
            {
                RemoveStale(Config, stale);
            }
            // Rewrites the .cfg without the pruned lines before the live keys are bound.
            Config.Save();
            RobinEggShell = Config.Bind(
                "Shell", "RobinEgg", true,
                "Recolour the overtime egg shell. Off restores the game's original shell. "
                + "When on, the Palette key chooses the look.");
            // Default is random, so each new egg draws robin, phoenix or alien.
            ShellPalette = Config.Bind(
                "Shell", "Palette", "random",
                "Shell look: original (the game's own MAT_EggShell and texture), robin (pale blue, rust "
                + "speckles), redbird (white, bright red speckles), phoenix (white with yellow mottling "
                + "and orange speckles), alien (dark purple shell), "
                + "custom (uses the BaseColor/SpeckleColor/Mottle keys below), or random (robin, "
                + "phoenix or alien chosen per egg).");
            // These defaults, together with SpeckleScale2 60, SpeckleStrength 1, Mottle 0.35 and
            // NormalStrength 0.2, equal the robin preset. An untouched custom palette therefore
            // looks like robin.
            EggBaseColor = Config.Bind("Shell", "BaseColor", "#BFE9EC", "Robin egg base colour (HTML hex).");
            EggBaseDark = Config.Bind("Shell", "BaseColorDark", "#A8DDE2", "Robin egg shadow colour (HTML hex).");
            EggBaseLight = Config.Bind("Shell", "BaseColorLight", "#DDF6F7", "Robin egg highlight colour (HTML hex).");
            EggSpeckleColor = Config.Bind("Shell", "SpeckleColor", "#A24E2E", "Speckle colour (HTML hex).");
            EggSpeckleScale2 = Config.Bind("Shell", "SpeckleScale2", 60f, "Secondary speckle frequency. Higher is finer/denser.");
            EggSpeckleStrength = Config.Bind("Shell", "SpeckleStrength", 1f, "Speckle contrast multiplier.");
            // A low default: the shell is meant to read a clear soft blue, not a busy
            // dark mottled surface. Raise it for a more heavily marbled look.
            EggMottle = Config.Bind("Shell", "Mottle", 0.35f,
                "Strength of the dark shell mottling. Lower is cleaner blue.");
            // A low default for a calmer, more even surface.
            EggNormalStrength = Config.Bind("Shell", "NormalStrength", 0.2f,
                "Surface normal strength. Lower flattens the black mottled shading.");

            DecalsEnabled = Config.Bind("Decal", "Enabled", true,
                "Apply a decal matching the palette (alien glyphs, phoenix embers).");
            DecalsRandom = Config.Bind("Decal", "Random", true,
                "Pick a sheet at random for each new egg.");

            ShopEnabled = Config.Bind("Shop", "Enabled", true,
                "Add the Overtime store catalogs and their full work-order chain to the "
                + "story shop. Off leaves the vanilla six catalogs untouched.");
            BeltPickupEnabled = Config.Bind("Deposit", "ExtendedPickup", true,
                "Widen the deposit machine's bucket pickup trigger and scan around the belt "
                + "entrance. Off restores the vanilla pickup.");
            BeltReachExtra = Config.Bind("Deposit", "BeltReachExtra", 1f,
                "Metres added to each horizontal side of the deposit machine's bucket pickup "
                + "trigger. 0 keeps vanilla.");
            BadgeGraceSeconds = Config.Bind("Deposit", "BadgeGraceSeconds", 30f,
                "Seconds the belt pickup stays active after the player's badge is removed. "
                + "0 disables the grace period.");

            // Defaults to CreditsFallbackSeconds: 600 s, or 10 minutes of continuous work.
            RigRepairSeconds = Config.Bind("Rig", "RepairSeconds", CreditsFallbackSeconds,
                "Seconds of continuous story-rig work before it breaks down and needs a wrench "
                + "repair.");

            // Patches are applied before any Init, so patched methods are live when Init runs.
            new Harmony(Guid).PatchAll();
            OvertimeFlow.Init();
            SelfCheck.Run();
            EggDecals.Audit();
            EggPalette.Init();
            // Unsubscribed in OnDestroy so that a destroyed plugin receives no scene callbacks.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo("Eggstended Play loaded.");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StoryMiningRig.ResetForScene();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            OvertimeFlow.ResetForNewScene();
            // Reset before the in-level save read so a stale decision never outlives its scene.
            EggEnlargement.ResetForScene();
            EggEnlargement.PrepareSavedOvertimeBeforeBuild();
            EggDeliveryLock.ResetForScene();
            AlienDecalGlow.ResetForScene();
            // Destroys the previous scene's clones and forgets the previous manager and its
            // original capture.
            EggPalette.ResetForScene();
            EndUi.ResetBlackout();
            PuzzleBypassFlow.ResetForScene();
            StoryMiningRig.InitForScene(scene);
            OvertimeWorkOrders.InstallForScene();
            // These coroutines run on this plugin and stop if its GameObject is destroyed.
            StartCoroutine(PuzzleBypassFlow.SpawnWhenReady());
            StartCoroutine(SelfCheck.LogEggFacts());
        }

        // Runs every frame regardless of scene and pumps the per-frame work of the
        // overtime flow, the puzzle bypass and the mining rig.
        private void Update()
        {
            OvertimeFlow.EnsureHandlers();
            PuzzleBypassFlow.Update();
            StoryMiningRig.Update();
        }

        /// <summary>
        /// Does nothing. Callers still build their message strings.
        /// </summary>
        internal static void Verbose(string message)
        {
            // Intentionally inert in release builds; kept as a no-op for source compatibility.
        }

        // BepInEx keeps config lines whose section/key no longer exist in the .cfg (they rename
        // across versions) as "OrphanedEntries" and warns, every launch, that the writer has
        // nothing to write them back to. Since they are stale by definition, drop them.
        private static void RemoveStale(ConfigFile config, ConfigDefinition definition)
        {
            config.Remove(definition);
            try
            {
                var orphanedEntries = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                (orphanedEntries?.GetValue(config) as System.Collections.IDictionary)?.Remove(definition);
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[Config] couldn't prune the stale key " + definition + ": " + ex.Message);
            }
        }
    }
}
