using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// Puts the level's end-game props back to their opening state for the next run: the oven
    /// that accepts the boss's body, the chicken box, and the doors the vents smashed open.
    /// Without this each new run would find the oven already used and the doors already open.
    ///
    /// The game's own SyncVars are authoritative here: clearing them on the server reaches
    /// every client.
    /// </summary>
    internal static class EndingProps
    {
        // -- Doors ---------------------------------------------------------
        //
        // `_taken` is what lets the vents smash a door, and `Network_open` is what opens the gate.

        internal static void ResetServer()
        {
            // Server half of the reset. Only this path reaches the oven, since ResetOven is called
            // from nowhere else. FindObjectsByType without FindObjectsInactive.Include skips
            // inactive doors.
            var doors = UnityEngine.Object.FindObjectsByType<ExitDoor>(FindObjectsSortMode.None);
            foreach (var door in doors)
            {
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
        /// Client half of the reset: door and box visuals plus the toolbox clue. The oven's state
        /// is not touched here.
        /// </summary>
        internal static void ResetClients()
        {
            var doors = UnityEngine.Object.FindObjectsByType<ExitDoor>(FindObjectsSortMode.None);
            foreach (var door in doors) ResetDoorVisuals(door);

            var box = UnityEngine.Object.FindAnyObjectByType<ChickenBox>();
            if (box != null) ResetBoxVisuals(box);

            // Cleared only on the client path.
            ClearToolboxHint();
        }

        /// <summary>
        /// True once the toolbox clue has been skipped for the continued run.
        /// </summary>
        internal static bool ToolboxHintSuppressed { get; private set; }

        // -- Tutorial clues ------------------------------------------------

        /// <summary>
        /// Keeps the continued run from showing the toolbox clue again: clears its HUD waypoint,
        /// marks the tip as seen, and switches off every toolbox hint waypoint in the scene.
        /// </summary>
        private static void ClearToolboxHint()
        {
            // Set before the scene search, so it reads true even when no hint object is found.
            // Nothing in this class ever sets it back to false.
            ToolboxHintSuppressed = true;
            HudWaypoints.Clear("toolbox");
            // Mark it spent, not missed.
            Tips.MarkSeenQuietly("Hint_ToolboxRefill");

            // Inactive hint objects are included, so one that is activated later is already marked
            // hinted and disabled.
            var hints = UnityEngine.Object.FindObjectsByType<ToolboxHintWaypoint>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var hint in hints)
            {
                if (hint == null) continue;
                Set(hint, "_hinted", true);    // the compass marker is suppressed without this
                hint.enabled = false;          // and the prompt with it
            }
            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Overtime] toolbox hint suppressed ({hints.Length} instance(s) found).");
        }

        /// <summary>Restores the gate, and folds the shattered door and its explosion effects away.</summary>
        private static void ResetDoorVisuals(ExitDoor door)
        {
            var gate = Get<Transform>(door, "gate");
            if (gate != null) gate.gameObject.SetActive(true);

            var shattered = Get<Animation>(door, "shatteredGate");
            if (shattered != null)
            {
                // Rewound after stopping, so the next activation starts from the first frame
                // rather than where the shatter left off.
                shattered.Stop();
                shattered.Rewind();
                shattered.gameObject.SetActive(false);
            }

            var explosion = Get<GameObject>(door, "explosion");
            if (explosion != null) explosion.SetActive(false);

            var glow = Get<Light>(door, "glowLight");
            // The lights stay enabled; only their intensity is zeroed.
            if (glow != null) glow.intensity = 0f;

            var flash = Get<Light>(door, "impactFlash");
            if (flash != null) flash.intensity = 0f;
        }

        /// <summary>
        /// Unpowers the oven, throws out the chicken it was cooking, and restores the two chickens.
        ///
        /// `_cookingForReal` is what makes the oven accept anything at all, so it is the one
        /// that matters most here.
        /// </summary>
        private static void ResetOven(CoopOven oven)
        {
            // Coroutines are stopped first, so none of them can write the fields below again after
            // they are cleared.
            oven.StopAllCoroutines();
            Set(oven, "_sequence", null);
            Set(oven, "_cookingForReal", false);
            Set(oven, "_piecesRevealed", false);
            Set(oven, "_power", 0f);
            Set(oven, "_steamPower", 0f);
            Set(oven, "_firePower", 0f);

            // The chicken the oven spawned is a networked object, so it is destroyed through the server.
            var spawned = Get<CookedChicken>(oven, "_spawnedChicken");
            if (spawned != null)
            {
                // The reference is cleared before the destroy, so the oven never holds a destroyed
                // chicken. NetworkServer.Destroy needs an active server, which is why this runs
                // only from ResetServer.
                Set(oven, "_spawnedChicken", null);
                if (spawned.gameObject != null) NetworkServer.Destroy(spawned.gameObject);
            }

            var live = Get<GameObject>(oven, "_liveChicken");
            if (live != null) live.SetActive(true);
            var cooked = Get<GameObject>(oven, "_cookedChicken");
            if (cooked != null) cooked.SetActive(false);

            var steamSystems = Get<List<ParticleSystem>>(oven, "_steamSystems");
            if (steamSystems != null)
                foreach (var ps in steamSystems)
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var stopping = Get<List<ParticleSystem>>(oven, "_particlesToStop");
            if (stopping != null)
                foreach (var ps in stopping)
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            EggstendedPlayPlugin.Log?.LogInfo("[Props] oven reset; accepts a chicken again.");
        }

        /// <summary>
        /// Lays the box lid back down.
        ///
        /// The local visuals alone would be undone by the next sync, so the synced `Network_state`
        /// is put back to its first value before the visuals are reset.
        /// </summary>
        private static void ResetBox(ChickenBox box)
        {
            // Looked up by name. If the property is missing, only the local visuals below are
            // reset.
            var state = AccessTools.Property(typeof(ChickenBox), "Network_state");
            if (state != null)
                state.SetValue(box, Enum.ToObject(state.PropertyType, 0));

            ResetBoxVisuals(box);
        }

        /// <summary>
        /// Restores the moving box and everything that shows it, so the lid is on for the next run.
        /// Runs on every client as part of the reset.
        ///
        ///  - `_shown` is cleared so the box can be revealed again.
        ///  - The roll is stopped, and the lid animator is rebound to its rest pose.
        /// </summary>
        private static void ResetBoxVisuals(ChickenBox box)
        {
            var movingBox = Get<Transform>(box, "_movingBox");
            // Reads Vector3.zero if `_restPos` is missing, and the box and its synced pose are
            // then sent to the origin.
            var restPos = GetVector(box, "_restPos");

            if (movingBox != null)
            {
                // Tweens on the box are cancelled before the pose is set, so a running tween
                // cannot move it off the rest pose afterwards.
                LeanTween.cancel(movingBox.gameObject);
                movingBox.position = restPos;
                movingBox.rotation = Quaternion.identity;
                movingBox.localScale = Vector3.one;
            }

            Set(box, "_shown", false);

            var boxedChicken = Get<GameObject>(box, "_boxedChicken");
            if (boxedChicken != null) boxedChicken.SetActive(false);

            var lid = Get<Animator>(box, "_lidAnimator");
            if (lid != null)
            {
                // Rebind returns the animator to its default pose; Update(0f) applies that this
                // frame instead of at the next animator update.
                lid.Rebind();
                lid.Update(0f);
            }

            // `_roll` is only known at runtime. If it has no Stop(float), the call is skipped
            // without error. The argument passed is 0.2.
            var roll = AccessTools.Field(typeof(ChickenBox), "_roll")?.GetValue(box);
            if (roll != null)
                AccessTools.Method(roll.GetType(), "Stop", new[] { typeof(float) })
                    ?.Invoke(roll, new object[] { 0.2f });

            // The synced boxed pose goes back to the rest pose too.
            var boxedPos = AccessTools.Property(typeof(ChickenBox), "Network_boxedPos");
            var boxedRot = AccessTools.Property(typeof(ChickenBox), "Network_boxedRot");
            var boxedScale = AccessTools.Property(typeof(ChickenBox), "Network_boxedScale");
            // Uses the same rest position read above, so these are zero too when `_restPos` is
            // missing.
            if (boxedPos != null) boxedPos.SetValue(box, restPos);
            boxedRot?.SetValue(box, Quaternion.identity);
            boxedScale?.SetValue(box, Vector3.one);
        }

        // -- Field access --------------------------------------------------

        private static T Get<T>(object target, string field) where T : class
        {
            // Null when the field is missing or holds another type. Target must not be null,
            // because GetType is called on it.
            return AccessTools.Field(target.GetType(), field)?.GetValue(target) as T;
        }

        private static Vector3 GetVector(object target, string field)
        {
            var f = AccessTools.Field(target.GetType(), field);
            // The unboxing cast throws if the field exists but does not hold a Vector3.
            return f != null ? (Vector3)f.GetValue(target) : Vector3.zero;
        }

        private static void Set(object target, string field, object value)
        {
            // A missing field is ignored silently; a value of the wrong type makes SetValue throw.
            AccessTools.Field(target.GetType(), field)?.SetValue(target, value);
        }
    }
}
