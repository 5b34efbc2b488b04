using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace CrackEggstendedPlay
{
    // ------------------------------------------------------------------
    // Server durability authority for the planted rig. When worn down the
    // rig stops working and puts up a waypoint until a player wrenches it
    // back into service.
    // ------------------------------------------------------------------
    internal sealed class MiningRigRepair : MonoBehaviour
    {
        // Rated working time before the rig needs a service.
        private static float ServiceSeconds => Mathf.Max(30f,
            EggstendedPlayPlugin.RigRepairSeconds != null ? EggstendedPlayPlugin.RigRepairSeconds.Value : 600f);

        private MiningRig _rig;
        private float _wear;        // seconds of working time accrued since last service
        private bool _broken;
        private bool _synced;
        private bool _waypointShown;
        private string _waypointKey;

        internal MiningRig Rig => _rig;
        internal bool NeedsRepair
        {
            get
            {
                if (_rig == null) return false;
                int max = _rig.MaxDurability;
                // Without a durability scale, only the broken flag decides.
                if (max <= 0) return _broken;
                if (_rig.Durability <= 0) return true;
                // Once synced, wear beyond 3% of the service window counts as needing repair: at
                // 600 s that is 18 s. Unsynced, with max 100, durability must drop below 97.
                if (_synced) return _wear > 0.03f * ServiceSeconds;
                // Before the wear clock is synced, judge by durability with a
                // small tolerance below the maximum.
                return _rig.Durability < max - Mathf.CeilToInt(0.03f * max);
            }
        }
        internal float Condition01 => 1f - Mathf.Clamp01(_wear / ServiceSeconds);

        private void Awake() { _rig = GetComponent<MiningRig>(); }

        /// <summary>
        /// A destroyed rig must not leave its waypoint behind.
        /// </summary>
        private void OnDestroy() { ClearWaypoint(); }

        private void Update()
        {
            if (!StoryMiningRig.Active || _rig == null) return;
            if (NetworkServer.active) TickServer();
            if (NetworkClient.active) UpdateWaypoint();
        }

        // Server: start the wear clock from whatever durability the save
        // restored, so a rig worn out mid-run comes back broken after reload.
        internal void SyncFromDurability()
        {
            if (_rig == null) return;
            int max = _rig.MaxDurability;
            // With no durability scale, the rig starts at full condition.
            float remaining = max > 0 ? Mathf.Clamp01(_rig.Durability / (float)max) : 1f;
            _wear = (1f - remaining) * ServiceSeconds;
            _broken = _rig.Durability <= 0;
            _synced = true;
        }

        private void TickServer()
        {
            // Syncing before the load finishes would read durability from before the save was
            // restored.
            if (SaveManager.LoadInProgress) return;
            // The sync runs before the planted check, so even an unplanted rig gets its wear
            // clock.
            if (!_synced) SyncFromDurability();
            if (!_rig.IsPlanted) return;

            // This also catches a rig reported broken while this component's flag is still clear.
            if (_broken || _rig.IsBroken) { EnsureBroken(); return; }
            // Wear only accrues while the rig is actually working.
            if (_rig.IsDone || !IncrementalScene.WorkStarted || BreakManager.IsChill) return;

            _wear += Time.deltaTime;

            int max = _rig.MaxDurability;
            if (max > 0)
            {
                // The floor of 1 means durability only reaches 0 through BreakDown. With 590 s of
                // 600 worn and max 100, round(1.67) gives 2.
                int value = Mathf.Clamp(
                    Mathf.RoundToInt((1f - Mathf.Clamp01(_wear / ServiceSeconds)) * max), 1, max);
                // Writing only on change avoids dirtying the networked value every frame.
                if (value != _rig.Network_durability) _rig.Network_durability = value;
            }

            if (_wear >= ServiceSeconds) BreakDown();
        }

        private void BreakDown()
        {
            // Capping wear makes the condition read exactly 0, and a repair must restore the whole
            // window.
            _wear = ServiceSeconds;
            _broken = true;
            if (_rig.MaxDurability > 0) _rig.Network_durability = 0;
            // Marking it done stops production until a full repair clears the flag.
            if (!_rig.IsDone) _rig.Network_done = true;
            EggstendedPlayPlugin.Log?.LogInfo($"[Rig] {_rig.name} broke down; wrench it to repair.");
        }

        // A rig whose durability is already spent is marked broken without
        // touching its durability value.
        private void EnsureBroken()
        {
            if (_broken) return;
            _broken = true;
            _wear = ServiceSeconds;
            if (!_rig.IsDone) _rig.Network_done = true;
        }

        // Server: called by the wrench when the player fixes the rig. The
        // given condition is the fraction of the service window restored;
        // once fully restored the rig is brought back into service.
        internal bool ServerRepair(float condition01)
        {
            if (!NetworkServer.active || _rig == null) return false;
            if (!_synced) SyncFromDurability();
            if (!NeedsRepair) return false;

            // Each hit removes at least 1% of the window. With 0.25 per hit and a 600 s window, a
            // fully worn rig at 600 s of wear needs four hits, taking 150 s each.
            _wear = Mathf.Max(0f, _wear - Mathf.Max(0.01f, condition01) * ServiceSeconds);
            int max = _rig.MaxDurability;
            if (_wear > 0f)
            {
                // A broken rig keeps durability at 0 through partial repairs, so it stays stopped
                // until wear reaches zero.
                if (!_broken && max > 0)
                    _rig.Network_durability = Mathf.Clamp(
                        Mathf.RoundToInt((1f - _wear / ServiceSeconds) * max), 1, max);
                // A partial repair returns false, so only the hit that completes it counts as a
                // repair.
                return false;
            }

            _wear = 0f;
            if (max > 0) _rig.Network_durability = max;
            // Done is cleared and the log written only when the rig was broken, not after topping
            // up a merely worn one.
            bool fixedUp = _broken;
            _broken = false;
            if (fixedUp)
            {
                _rig.Network_done = false;
                EggstendedPlayPlugin.Log?.LogInfo($"[Rig] {_rig.name} repaired and working again.");
            }
            ClearWaypoint();
            return true;
        }

        private void UpdateWaypoint()
        {
            if (HudWaypoints.instance == null) return;
            // The client reads the rig's networked state because the _broken flag is set only on
            // the server.
            bool broken = _rig.IsBroken;
            if (broken && !_waypointShown)
            {
                // Keying by netId keeps waypoints for several rigs apart.
                _waypointKey = $"rig_repair_{_rig.netId}";
                HudWaypoints.Show(_waypointKey, _rig.transform, 3.0f,
                    new Color(1f, 0.35f, 0.2f), true, 0f);
                _waypointShown = true;
            }
            else if (!broken && _waypointShown)
            {
                ClearWaypoint();
            }
        }

        private void ClearWaypoint()
        {
            if (_waypointShown && !string.IsNullOrEmpty(_waypointKey)) HudWaypoints.Clear(_waypointKey);
            _waypointShown = false;
        }
    }

    // ------------------------------------------------------------------
    // Story-level glue for the shop's rigs: knows whether a story level is
    // loaded, fits the rig prefab with what the repair and the info panel
    // need, and keeps every rig in the level fitted.
    // ------------------------------------------------------------------
    internal static class StoryMiningRig
    {
        // Durability points a story rig is rated for when its prefab has none.
        private const int DurabilityScale = 100;
        private const string InfoKey = "Info_MiningRig";

        private static bool _active;

        // True while a story-mode level is loaded, on the host and on clients.
        internal static bool Active => _active;

        internal static void InitForScene(Scene scene)
        {
            _active = scene.IsValid() && GameMode.IsStory;
        }

        internal static void ResetForScene()
        {
            _active = false;
        }

        // Safe to call again: each part is added only when it is missing.
        internal static void EnsureStoryPrefab(MiningRig prefab)
        {
            if (prefab == null) return;
            if (prefab.GetComponent<MiningRigRepair>() == null) prefab.gameObject.AddComponent<MiningRigRepair>();
            if (prefab.maxDurability <= 0) prefab.maxDurability = DurabilityScale;
            prefab.worldInfoKey = InfoKey;
        }

        internal static void Update()
        {
            if (!_active) return;
            foreach (MiningRig rig in Object.FindObjectsByType<MiningRig>(FindObjectsSortMode.None))
                if (rig != null && rig.GetComponent<MiningRigRepair>() == null) rig.gameObject.AddComponent<MiningRigRepair>();
        }

        // The rig's own info anchor child when it has one, else the rig itself.
        internal static Transform GetInfoAnchor(MiningRig rig)
        {
            if (rig == null) return null;
            Transform anchor = rig.transform.Find("InfoAnchor");
            return anchor != null ? anchor : rig.transform;
        }

        // Host only: every planted rig comes off the egg through the game's
        // own detach. Returns how many were detached.
        internal static int ServerDetachAllRigs()
        {
            if (!NetworkServer.active) return 0;
            int detached = 0;
            foreach (MiningRig rig in Object.FindObjectsByType<MiningRig>(FindObjectsSortMode.None))
            {
                if (rig == null || !rig.IsPlanted) continue;
                rig.ServerPopOff(false);
                detached++;
            }
            if (detached > 0)
                EggstendedPlayPlugin.Log?.LogInfo($"[Rig] detached {detached} planted rig(s).");
            return detached;
        }
    }

    internal static class MiningRigInfo
    {
        // Swaps the stock durability meter for the rig's plain condition
        // bar, with a "needs a wrench" note once it is worn out.
        internal static void AddCondition(HeldItem item, List<ItemAttribute> list)
        {
            if (!StoryMiningRig.Active || !(item is MiningRig rig) || list == null) return;

            // Walking backwards keeps indices valid while removing entries.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].labelKey == "Attr_Durability") list.RemoveAt(i);

            int max = rig.MaxDurability;
            // Max 0 shows a full bar rather than dividing by zero.
            float condition = max > 0 ? Mathf.Clamp01(rig.Durability / (float)max) : 1f;
            list.Add(ItemAttribute.Meter("Attr_Condition", condition,
                LocalizedFormat.Percent(Mathf.RoundToInt(condition * 100f), "0")));

            var repair = rig.GetComponent<MiningRigRepair>();
            if (repair != null && repair.NeedsRepair)
                list.Add(ItemAttribute.Plain(LocalizationManager.Get("Bot_Broken_UseWrench")));
        }
    }

    [HarmonyPatch(typeof(HeldItem), nameof(HeldItem.GetInfoAttributes))]
    internal static class MiningRigWorldInfoPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HeldItem __instance, List<ItemAttribute> list)
        {
            MiningRigInfo.AddCondition(__instance, list);
        }
    }

    [HarmonyPatch(typeof(HeldItem), nameof(HeldItem.GetItemAttributes))]
    internal static class MiningRigItemInfoPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HeldItem __instance, List<ItemAttribute> list)
        {
            MiningRigInfo.AddCondition(__instance, list);
        }
    }

    // The planted rig shows its own condition bar, so the stock durability
    // display is hidden on it, and its info panel uses the rig's own anchor.
    [HarmonyPatch(typeof(HeldItem), "get_ShowsDurability")]
    internal static class MiningRigHideDurabilityPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(HeldItem __instance, ref bool __result)
        {
            if (StoryMiningRig.Active && __instance is MiningRig)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(HeldItem), "get_InfoAnchor")]
    internal static class MiningRigInfoAnchorPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(HeldItem __instance, ref Transform __result)
        {
            if (StoryMiningRig.Active && __instance is MiningRig rig)
            {
                __result = StoryMiningRig.GetInfoAnchor(rig);
                return false;
            }
            return true;
        }
    }

    // A wrench aimed at a rig that needs repair should offer the repair.
    [HarmonyPatch(typeof(Wrench), nameof(Wrench.WouldAffect))]
    internal static class WrenchRigWouldAffectPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RaycastHit hit, ref bool __result)
        {
            // Only widens the stock answer and never turns a true result into false.
            if (__result || !StoryMiningRig.Active || hit.collider == null) return;
            var repair = hit.collider.GetComponentInParent<MiningRigRepair>();
            if (repair != null && repair.NeedsRepair) __result = true;
        }
    }

    [HarmonyPatch(typeof(Wrench), "OnSwingHit")]
    internal static class WrenchRigOnSwingHitPatch
    {
        private static readonly System.Reflection.MethodInfo CmdRepairHit =
            AccessTools.Method(typeof(Wrench), "CmdRepairHit");

        [HarmonyPrefix]
        private static bool Prefix(Wrench __instance, RaycastHit hit, ref SwingOutcome __result)
        {
            if (!StoryMiningRig.Active || hit.collider == null) return true;

            var repair = hit.collider.GetComponentInParent<MiningRigRepair>();
            if (repair == null || !repair.NeedsRepair) return true;

            // The repair command goes through the stock wrench command, so the server runs the rig
            // branch of the patch below.
            if (CmdRepairHit != null && repair.Rig != null)
                CmdRepairHit.Invoke(__instance, new object[] { repair.Rig.netIdentity, hit.point, null });

            // Returning false skips the stock swing handling. A rig that needs no repair falls
            // through to it.
            __result = SwingOutcome.Affected;
            return false;
        }
    }

    [HarmonyPatch(typeof(Wrench), "UserCode_CmdRepairHit__NetworkIdentity__Vector3__NetworkConnectionToClient")]
    internal static class WrenchRigCmdRepairHitPatch
    {
        private static readonly System.Reflection.FieldInfo ConditionPerHit =
            AccessTools.Field(typeof(Wrench), "conditionPerHit");
        private static readonly System.Reflection.MethodInfo Feedback =
            AccessTools.Method(typeof(Wrench), "RpcRepairFeedback");

        [HarmonyPrefix]
        private static bool Prefix(Wrench __instance, NetworkIdentity target,
                                   Vector3 hitPoint, NetworkConnectionToClient sender)
        {
            if (!StoryMiningRig.Active || target == null) return true;
            var repair = target.GetComponent<MiningRigRepair>();
            if (repair == null) return true;

            if (!repair.NeedsRepair) return false; // already in service

            // Falls back to a quarter of the window per hit if the field cannot be found.
            float condition = ConditionPerHit != null
                ? (float)ConditionPerHit.GetValue(__instance) : 0.25f;
            bool repaired = repair.ServerRepair(condition);

            if (repaired)
            {
                // Work and the stat are credited once, on the hit that completes the repair.
                ShiftSummaryManager.instance?.ServerReportWork(sender, WorkCategory.WorkByBot, 1f);
                Achievements.ServerAddStat(sender, "BOTS_REPAIRED", 1);
            }

            // Feedback is sent for partial hits as well, carrying the current condition.
            Feedback?.Invoke(__instance, new object[] { target, repaired, repair.Condition01, hitPoint });
            return false; // swallow the stock repair handling for rigs
        }
    }
}
