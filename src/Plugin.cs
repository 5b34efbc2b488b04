/*
 * Sets up a BepInEx plugin and provides helpers that put the ending's props back to their starting
 * state. Awake binds every config entry, applies the Harmony patches, starts the helper
 * subsystems, and subscribes to scene loads. Each scene load clears those subsystems' per-scene
 * state, and Update polls two of them every frame. EndingProps reaches private fields and
 * Mirror-synced properties by reflection to reset the exit doors, oven and chicken box.
 * ResetServer is the host path and also changes networked state; ResetClients only restores local
 * visuals and suppresses the toolbox hint.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CrackEggstendedPlay
{
    [BepInPlugin(Guid, "Eggstended Play", Version)]
    public sealed class EggstendedPlayPlugin : BaseUnityPlugin
    {
        public const string Guid = "Solrilix.CrackEggstendedPlay";
        public const string Version = "0.1.1";

        /// <summary>
        /// Instance and Log are assigned at the top of Awake, so any code that runs before Awake
        /// sees null here.
        /// </summary>
        internal static EggstendedPlayPlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<float> CreditsSkipHoldSeconds;
        internal static ConfigEntry<float> CreditsFallbackSeconds;
        internal static ConfigEntry<bool> FastCredits;
        internal static ConfigEntry<float> EggTotalHeight;
        internal static ConfigEntry<bool> RobinEggShell;
        internal static ConfigEntry<string> ShellPalette;
        internal static ConfigEntry<string> EggBaseColor;
        internal static ConfigEntry<string> EggBaseDark;
        internal static ConfigEntry<string> EggBaseLight;
        internal static ConfigEntry<string> EggSpeckleColor;
        internal static ConfigEntry<float> EggSpeckleScale2;
        internal static ConfigEntry<float> EggSpeckleStrength;
        internal static ConfigEntry<float> EggReleaseHeightExtra;
        internal static ConfigEntry<float> EggMottle;
        internal static ConfigEntry<float> EggNormalStrength;
        internal static ConfigEntry<bool> DecalsEnabled;
        internal static ConfigEntry<bool> DecalsRandom;
        internal static ConfigEntry<float> EggStandRadiusScale;
        internal static ConfigEntry<float> EggStandHeightScale;
        internal static ConfigEntry<bool> BypassReaderEnabled;
        internal static ConfigEntry<float> BypassReaderHeight;
        internal static ConfigEntry<float> BypassReaderRight;
        internal static ConfigEntry<float> BypassReaderForward;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Removes three key definitions that nothing below binds, then writes the file back,
            // so those keys are dropped from what the config holds.
            Config.Remove(new ConfigDefinition("Egg", "RestLift"));
            Config.Remove(new ConfigDefinition("Shell", "SpeckleScale"));
            Config.Remove(new ConfigDefinition("Shell", "SpeckleColor2"));
            Config.Save();

            // Each Bind returns the existing value from the file when the section and key are
            // present, or the default given here otherwise. Callers read .Value when they need it,
            // so these statics hold entries rather than fixed numbers.
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log overtime state transitions and save/reset steps.");
            CreditsSkipHoldSeconds = Config.Bind("Credits", "SkipHoldSeconds", 1.2f,
                "How long Space (or gamepad South) must be held to skip the ending credits.");
            CreditsFallbackSeconds = Config.Bind("Credits", "FallbackSeconds", 600f,
                "If the host's credits never signal completion, start the overtime reset after this many seconds. 0 disables the fallback.");
            FastCredits = Config.Bind("Debug", "FastCredits", false,
                "Shorten the ending's start delay, roll speed and menu delays for testing. Turn off for a real playthrough.");
            // Only the height is configurable. The description notes that the default of 24
            // compares with 21 for the vanilla egg.
            EggTotalHeight = Config.Bind("Egg", "TotalHeight", 24f,
                "Overtime egg height in metres. The vanilla story egg is 21 m. Width is never changed.");
            RobinEggShell = Config.Bind("Shell", "RobinEgg", true,
                "Recolour the overtime egg shell. Off leaves the vanilla shell. When on, the Palette key chooses the look.");
            ShellPalette = Config.Bind("Shell", "Palette", "random",
                "Shell look: robin (pale blue, rust speckles), redbird (white, bright red speckles), phoenix (white with yellow mottling and orange speckles), alien (cyan shell), custom (uses the BaseColor/SpeckleColor/Mottle keys below), or random (robin, redbird, phoenix or alien chosen per egg).");
            EggBaseColor = Config.Bind("Shell", "BaseColor", "#BFE9EC",
                "Robin egg base colour (HTML hex).");
            EggBaseDark = Config.Bind("Shell", "BaseColorDark", "#A8DDE2",
                "Robin egg shadow colour (HTML hex).");
            EggBaseLight = Config.Bind("Shell", "BaseColorLight", "#DDF6F7",
                "Robin egg highlight colour (HTML hex).");
            EggSpeckleColor = Config.Bind("Shell", "SpeckleColor", "#A24E2E",
                "Speckle colour (HTML hex).");
            EggSpeckleScale2 = Config.Bind("Shell", "SpeckleScale2", 60f,
                "Secondary speckle frequency. Higher is finer/denser.");
            EggSpeckleStrength = Config.Bind("Shell", "SpeckleStrength", 1f,
                "Speckle contrast multiplier.");
            EggReleaseHeightExtra = Config.Bind("Egg", "ReleaseHeightExtra", 1f,
                "Extra metres the claw releases the overtime egg above its vanilla drop height.");
            // Values below 1 pull the prongs inward; for example, 0.92 puts them at 92% of their
            // normal radius.
            EggStandRadiusScale = Config.Bind("Stand", "RadiusScale", 0.92f,
                "Scales the pedestal prongs inward so they meet the taller egg's narrower lower shell.");
            EggStandHeightScale = Config.Bind("Stand", "HeightScale", 1f,
                "Scales the pedestal vertically.");
            BypassReaderEnabled = Config.Bind("Bypass", "Enabled", true,
                "Spawn the puzzle-bypass card reader on the sedation computer's desk.");
            BypassReaderHeight = Config.Bind("Bypass", "Height", 0f,
                "Vertical offset from the desk badge reader.");
            BypassReaderRight = Config.Bind("Bypass", "Right", 0.08f,
                "Local right offset (towards the monitor) after the reference placement.");
            BypassReaderForward = Config.Bind("Bypass", "Forward", 0.03f,
                "Local forward offset (towards the desk front) after the reference placement.");
            EggMottle = Config.Bind("Shell", "Mottle", 0.35f,
                "Strength of the dark shell mottling. Lower is cleaner blue.");
            EggNormalStrength = Config.Bind("Shell", "NormalStrength", 0.2f,
                "Surface normal strength. Lower flattens the black mottled shading.");
            DecalsEnabled = Config.Bind("Decal", "Enabled", true,
                "Apply a decal matching the palette (alien glyphs, phoenix embers).");
            DecalsRandom = Config.Bind("Decal", "Random", true,
                "Pick a sheet at random for each new egg.");

            // The 0.### format prints at most three decimals and drops trailing zeros, so 24
            // prints as "24" and 0.92 as "0.92".
            Log.LogInfo($"[Config] EggHeight={EggTotalHeight.Value:0.###}, StandRadius={EggStandRadiusScale.Value:0.###}, " +
                $"Base={EggBaseColor.Value}, Mottle={EggMottle.Value:0.###}, Normal={EggNormalStrength.Value:0.###}, " +
                $"SpeckleScale2={EggSpeckleScale2.Value:0.###}, SpeckleStrength={EggSpeckleStrength.Value:0.###}, " +
                $"ReleaseExtra={EggReleaseHeightExtra.Value:0.###}");

            // PatchAll with no argument applies every Harmony-annotated patch class in this
            // assembly, and the plugin Guid serves as the Harmony instance id.
            new Harmony(Guid).PatchAll();
            OvertimeFlow.Init();
            SelfCheck.Run();
            EggDecals.Audit();
            EggPalette.Init();
            // The handler runs on every load, whatever the LoadSceneMode. OnDestroy removes it so
            // a destroyed plugin is never called.
            SceneManager.sceneLoaded += OnSceneLoaded;

            Log.LogInfo("Eggstended Play loaded.");
        }

        private void OnDestroy()
        {
            // Without this, the static sceneLoaded event would keep a reference to this destroyed
            // component and keep calling it.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The per-scene state is cleared before the two coroutines below start. The coroutines
            // run on this plugin's GameObject and end if it is destroyed.
            OvertimeFlow.ResetForNewScene();
            EggEnlargement.ResetForScene();
            EggPalette.ResetForScene();
            EndUi.ResetBlackout();
            PuzzleBypassFlow.ResetForScene();
            StartCoroutine(PuzzleBypassFlow.SpawnWhenReady());
            StartCoroutine(SelfCheck.LogEggFacts());
        }

        private void Update()
        {
            // Both calls run once per frame for as long as the plugin object is active.
            OvertimeFlow.EnsureHandlers();
            PuzzleBypassFlow.Update();
        }

        // ---- shared helpers ---------------------------------------------

        internal static void Verbose(string message)
        {
            // Checking for null lets Verbose be called before Awake has bound the config. In that
            // case it logs nothing.
            if (VerboseLogging != null && VerboseLogging.Value)
                Log?.LogInfo(message);
        }
    }

    // === Props =============================================================

    internal static class EndingProps
    {
        /// <summary>
        /// Host-side reset. Clearing each door's _taken and its Network_open SyncVar changes
        /// replicated state, and the oven reset destroys its networked cooked chicken. The local
        /// visual resets are applied as well.
        /// </summary>
        internal static void ResetServer()
        {
            foreach (var door in UnityEngine.Object.FindObjectsByType<ExitDoor>(FindObjectsSortMode.None))
            {
                // Unity's overloaded null check also skips doors that have been destroyed but are
                // still returned as references.
                if (door == null) continue;
                Set(door, "_taken", false);
                door.Network_open = false;
                ResetDoorVisuals(door);
            }

            var oven = UnityEngine.Object.FindAnyObjectByType<CoopOven>();
            if (oven != null) ResetOven(oven);

            var box = UnityEngine.Object.FindAnyObjectByType<ChickenBox>();
            if (box != null) ResetBox(box);
        }

        /// <summary>
        /// Client-side reset. It touches only local objects and the hint; the replicated door, oven
        /// and box state is left to ResetServer on the host.
        /// </summary>
        internal static void ResetClients()
        {
            foreach (var door in UnityEngine.Object.FindObjectsByType<ExitDoor>(FindObjectsSortMode.None))
                ResetDoorVisuals(door);

            var box = UnityEngine.Object.FindAnyObjectByType<ChickenBox>();
            if (box != null) ResetBoxVisuals(box);

            ClearToolboxHint();
        }

        /// <summary>
        /// Only ClearToolboxHint sets this, and only to true, so once set it stays true for the
        /// rest of the process.
        /// </summary>
        internal static bool ToolboxHintSuppressed { get; private set; }

        private static void ClearToolboxHint()
        {
            // The suppression is applied at several layers: the HUD waypoint, the tip marked as
            // seen, and every waypoint component.
            ToolboxHintSuppressed = true;
            HudWaypoints.Clear("toolbox");
            Tips.MarkSeenQuietly("Hint_ToolboxRefill");
            // FindObjectsInactive.Include also catches hint components on inactive objects, so
            // they cannot fire later once their object becomes active.
            var hints = UnityEngine.Object.FindObjectsByType<ToolboxHintWaypoint>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var hint in hints)
            {
                if (hint == null) continue;
                // Marking the hint as already shown and disabling the component are done together.
                Set(hint, "_hinted", true);
                hint.enabled = false;
            }
            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Overtime] toolbox hint suppressed ({hints.Length} instance(s) found).");
        }

        /// <summary>
        /// Puts the door back to its intact look: gate shown, shatter hidden, explosion off and
        /// both lights dark. Any field that is missing is skipped.
        /// </summary>
        private static void ResetDoorVisuals(ExitDoor door)
        {
            var gate = Get<Transform>(door, "gate");
            if (gate != null) gate.gameObject.SetActive(true);

            var shattered = Get<Animation>(door, "shatteredGate");
            if (shattered != null)
            {
                // Stop then Rewind returns the shatter animation to its first frame before it is
                // hidden, so the next playback starts from the beginning.
                shattered.Stop();
                shattered.Rewind();
                shattered.gameObject.SetActive(false);
            }

            var explosion = Get<GameObject>(door, "explosion");
            if (explosion != null) explosion.SetActive(false);

            var glow = Get<Light>(door, "glowLight");
            if (glow != null) glow.intensity = 0f;
            var flash = Get<Light>(door, "impactFlash");
            if (flash != null) flash.intensity = 0f;
        }

        private static void ResetOven(CoopOven oven)
        {
            // Stopping the oven's coroutines first keeps a running cook sequence from writing any
            // of the fields reset below.
            oven.StopAllCoroutines();
            Set(oven, "_sequence", null);
            Set(oven, "_cookingForReal", false);
            Set(oven, "_piecesRevealed", false);
            Set(oven, "_power", 0f);
            Set(oven, "_steamPower", 0f);
            Set(oven, "_firePower", 0f);

            var spawned = Get<CookedChicken>(oven, "_spawnedChicken");
            if (spawned != null)
            {
                // The field is cleared before NetworkServer.Destroy, so the oven no longer holds a
                // reference to the object being destroyed.
                Set(oven, "_spawnedChicken", null);
                if (spawned.gameObject != null) NetworkServer.Destroy(spawned.gameObject);
            }

            var live = Get<GameObject>(oven, "_liveChicken");
            // The live chicken is shown and the cooked one hidden, which returns the oven's
            // contents to their starting look.
            if (live != null) live.SetActive(true);
            var cooked = Get<GameObject>(oven, "_cookedChicken");
            if (cooked != null) cooked.SetActive(false);

            var steam = Get<System.Collections.Generic.List<ParticleSystem>>(oven, "_steamSystems");
            if (steam != null)
                foreach (var ps in steam)
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var extra = Get<System.Collections.Generic.List<ParticleSystem>>(oven, "_particlesToStop");
            if (extra != null)
                foreach (var ps in extra)
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            EggstendedPlayPlugin.Log?.LogInfo("[Props] oven reset; accepts a chicken again.");
        }

        private static void ResetBox(ChickenBox box)
        {
            // Enum.ToObject builds the enum member whose underlying value is 0, whatever its name.
            // If the property is not found, the state write is skipped and only the visuals are
            // reset.
            var state = AccessTools.Property(typeof(ChickenBox), "Network_state");
            if (state != null) state.SetValue(box, Enum.ToObject(state.PropertyType, 0));
            ResetBoxVisuals(box);
        }

        private static void ResetBoxVisuals(ChickenBox box)
        {
            // If _restPos is not found, GetVector returns Vector3.zero, and the box is moved to
            // the world origin.
            var mover = Get<Transform>(box, "_movingBox");
            var restPos = GetVector(box, "_restPos");
            if (mover != null)
            {
                // Cancelling the box's tweens first keeps a running LeanTween from overwriting the
                // position, rotation and scale set just below.
                LeanTween.cancel(mover.gameObject);
                mover.position = restPos;
                mover.rotation = Quaternion.identity;
                mover.localScale = Vector3.one;
            }
            Set(box, "_shown", false);
            var boxed = Get<GameObject>(box, "_boxedChicken");
            if (boxed != null) boxed.SetActive(false);
            var lid = Get<Animator>(box, "_lidAnimator");
            if (lid != null)
            {
                // Rebind returns the lid animator to its default state, and Update(0f) applies
                // that state in this same frame without advancing time.
                lid.Rebind();
                lid.Update(0f);
            }
            // Stop the box's roll if one is still running.
            var roll = AccessTools.Field(typeof(ChickenBox), "_roll")?.GetValue(box);
            // The Stop(float) method is looked up on the roll's runtime type. If no such overload
            // exists, the null-conditional call is skipped.
            if (roll != null)
                AccessTools.Method(roll.GetType(), "Stop", new System.Type[] { typeof(float) })
                    ?.Invoke(roll, new object[] { 0.2f });

            // Write the rest pose back into the synced box state.
            var bPos = AccessTools.Property(typeof(ChickenBox), "Network_boxedPos");
            var bRot = AccessTools.Property(typeof(ChickenBox), "Network_boxedRot");
            var bSca = AccessTools.Property(typeof(ChickenBox), "Network_boxedScale");
            // Each synced property is written only if reflection finds it. The values match the
            // local pose set above: rest position, identity rotation and unit scale.
            if (bPos != null) bPos.SetValue(box, restPos);
            if (bRot != null) bRot.SetValue(box, Quaternion.identity);
            if (bSca != null) bSca.SetValue(box, Vector3.one);
        }

        /// <summary>
        /// Returns null in three cases: the field is not found, its value is null, or its value is
        /// not a T.
        /// </summary>
        private static T Get<T>(object target, string field) where T : class
        {
            // AccessTools.Field finds private fields too, searching the runtime type and its base
            // types.
            return AccessTools.Field(target.GetType(), field)?.GetValue(target) as T;
        }

        private static Vector3 GetVector(object target, string field)
        {
            var f = AccessTools.Field(target.GetType(), field);
            // A field that is found is unboxed as a Vector3.
            return f != null ? (Vector3)f.GetValue(target) : Vector3.zero;
        }

        private static void Set(object target, string field, object value)
        {
            // A field that is not found makes this a silent no-op, so every reset step above stays
            // best-effort.
            AccessTools.Field(target.GetType(), field)?.SetValue(target, value);
        }
    }
}
