/*
 * Adds eight overtime work orders to the game's task track and itself counts progress for the two
 * unit-based deliver steps. After DailyTaskManager.Awake, InstallForScene locates the track,
 * reuses or creates the eight steps by description key, overwrites their settings, appends any
 * that are missing and restores saved overtime progress. On the server, Begin moves the manager to
 * the shell step unless the overtime chain is already underway. For deposits, the payout patch
 * records the bucket's resource and units, the award patch credits them through OnDeposit, and the
 * game's own Deliver reports are skipped while an overtime step is current. Around save loading,
 * overtime-keyed data is copied before the game's load and reapplied afterwards if the game did
 * not land on an overtime step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay
{
    internal static class OvertimeWorkOrders
    {
        /// <summary>
        /// These keys serve three purposes: they find steps in the track, they are stored in save
        /// data, and they are localization keys that LocalizationOvertimePatch resolves.
        /// </summary>
        internal const string ShellKey = "WorkOrder_OvertimeShells";
        internal const string TissueKey = "WorkOrder_OvertimeTissue";
        internal const string BoneKey = "WorkOrder_Overtime2Bone";
        internal const string GrubKey = "WorkOrder_Overtime2Grubs";
        internal const string CalciumKey = "WorkOrder_Overtime3Calcium";
        internal const string CrystalKey = "WorkOrder_Overtime3Crystals";
        internal const string GoldKey = "WorkOrder_LifetimeGold";
        internal const string BreachKey = "WorkOrder_LifetimeBreach";

        /// <summary>
        /// For Sell and Mine steps the amount is in cents: 325,000 cents is the $3,250 of bone in
        /// the order text. Other targets are counts. All rewards are in cents, so 50,000 pays $500.
        /// </summary>
        private const int ShellTarget = 100;
        private const int TissueTarget = 100;
        private const int BoneValueCents = 325000;
        private const int GrubTarget = 12;
        private const int CalciumValueCents = 700000;
        private const int CrystalTarget = 60;
        private const int GoldValueCents = 145000;
        private const int BreachTarget = 1;
        private const int ShellRewardCents = 50000;
        private const int TissueRewardCents = 75000;
        private const int BoneRewardCents = 400000;
        private const int GrubRewardCents = 600000;
        private const int CalciumRewardCents = 750000;
        private const int CrystalRewardCents = 1000000;
        private const int GoldRewardCents = 800000;
        private const int BreachRewardCents = 2500000;

        // Live references into the game's own WorkOrderTrack asset; mutated in place.
        private static WorkOrderStep _shellStep;
        private static WorkOrderStep _tissueStep;
        private static WorkOrderStep _boneStep;
        private static WorkOrderStep _grubStep;
        private static WorkOrderStep _calciumStep;
        private static WorkOrderStep _crystalStep;
        private static WorkOrderStep _goldStep;
        private static WorkOrderStep _breachStep;
        /// <summary>
        /// _active gates OnDeposit and is true only while the manager's current step is one of the
        /// eight. _installed tells Begin whether a fresh install is needed.
        /// </summary>
        private static bool _active;
        private static bool _installed;

        /// <summary>
        /// _pending holds a copy of saved task data whose step key or completed key is an overtime
        /// key. It stays here until the track contains that key.
        /// </summary>
        private static DailyTaskSaveData _pending;

        /// <summary>
        /// _lastResource and _lastUnits are written by the CalculatePayout postfix and read by
        /// OnDeposit. OnDeposit uses whatever the most recent payout calculation recorded.
        /// </summary>
        private static ResourceType _lastResource;
        private static int _lastUnits;

        /// <summary>
        /// All state is cleared first, so step references from an earlier scene are never reused.
        /// The method then returns with nothing installed if overtime is disabled, there is no
        /// manager, there is no track, or fewer than four catalogs exist.
        /// </summary>
        internal static void InstallForScene()
        {
            _installed = false;
            _shellStep = null;
            _tissueStep = null;
            _boneStep = null;
            _grubStep = null;
            _calciumStep = null;
            _crystalStep = null;
            _goldStep = null;
            _breachStep = null;
            _active = false;
            if (!ShopOvertimeCatalog.Enabled)
            {
                return;
            }

            DailyTaskManager manager = DailyTaskManager.instance;
            if (manager == null)
            {
                return;
            }

            WorkOrderTrack track = FindTrack(manager);
            if (track == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[WorkOrder] no Tasks track found; overtime orders not installed.");
                return;
            }

            // Four catalogs are required because indices 0 to 3 are unlocked by the tissue, grub,
            // crystal and breach steps, in that order.
            ShopCatalog[] catalogs = ShopOvertimeCatalog.EnsureAll();
            if (catalogs == null || catalogs.Length < 4)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[WorkOrder] overtime catalogs unavailable; orders not installed.");
                return;
            }

            // Steps already in the track are found by key and reconfigured in place. A second
            // install over the same track therefore finds all eight and appends nothing.
            WorkOrderStep[] steps = track.steps ?? Array.Empty<WorkOrderStep>();
            _shellStep = Find(steps, ShellKey);
            _tissueStep = Find(steps, TissueKey);
            _boneStep = Find(steps, BoneKey);
            _grubStep = Find(steps, GrubKey);
            _calciumStep = Find(steps, CalciumKey);
            _crystalStep = Find(steps, CrystalKey);
            _goldStep = Find(steps, GoldKey);
            _breachStep = Find(steps, BreachKey);
            if (_shellStep == null)
            {
                _shellStep = New();
            }

            if (_tissueStep == null)
            {
                _tissueStep = New();
            }

            if (_boneStep == null)
            {
                _boneStep = New();
            }

            if (_grubStep == null)
            {
                _grubStep = New();
            }

            if (_calciumStep == null)
            {
                _calciumStep = New();
            }

            if (_crystalStep == null)
            {
                _crystalStep = New();
            }

            if (_goldStep == null)
            {
                _goldStep = New();
            }

            if (_breachStep == null)
            {
                _breachStep = New();
            }

            // Within each pair, the first step unlocks nothing and the second unlocks the next
            // catalog. The breach step uses the Survive verb with a target of 1.
            Configure(_shellStep, ShellKey, WorkOrderVerb.Deliver, ResourceType.Shell, ShellTarget, ShellRewardCents, null);
            Configure(_tissueStep, TissueKey, WorkOrderVerb.Deliver, ResourceType.Meat, TissueTarget, TissueRewardCents, catalogs[0]);
            Configure(_boneStep, BoneKey, WorkOrderVerb.Sell, ResourceType.Bone, BoneValueCents, BoneRewardCents, null);
            Configure(_grubStep, GrubKey, WorkOrderVerb.Break, ResourceType.Grub, GrubTarget, GrubRewardCents, catalogs[1]);
            Configure(_calciumStep, CalciumKey, WorkOrderVerb.Mine, ResourceType.Calcium, CalciumValueCents, CalciumRewardCents, null);
            Configure(_crystalStep, CrystalKey, WorkOrderVerb.Find, ResourceType.Crystal, CrystalTarget, CrystalRewardCents, catalogs[2]);
            Configure(_goldStep, GoldKey, WorkOrderVerb.Sell, ResourceType.Gold, GoldValueCents, GoldRewardCents, null);
            Configure(_breachStep, BreachKey, WorkOrderVerb.Survive, ResourceType.Lifetime, BreachTarget, BreachRewardCents, catalogs[3]);
            // Missing steps are appended after the game's own steps in this fixed order. Begin's
            // shell index and ApplyPending's completed+1 both rely on the track advancing by index
            // through this order.
            var list = new List<WorkOrderStep>(steps);
            AppendIfMissing(list, _shellStep, ShellKey);
            AppendIfMissing(list, _tissueStep, TissueKey);
            AppendIfMissing(list, _boneStep, BoneKey);
            AppendIfMissing(list, _grubStep, GrubKey);
            AppendIfMissing(list, _calciumStep, CalciumKey);
            AppendIfMissing(list, _crystalStep, CrystalKey);
            AppendIfMissing(list, _goldStep, GoldKey);
            AppendIfMissing(list, _breachStep, BreachKey);
            // The array is replaced only if something was added. Comparing counts works because
            // AppendIfMissing only ever adds.
            if (list.Count != steps.Length)
            {
                track.steps = list.ToArray();
            }

            _installed = true;
            // A save captured before the steps existed can be applied now that their keys are in
            // the track.
            ApplyPending(manager);
            EggstendedPlayPlugin.Log?.LogInfo("[WorkOrder] overtime orders installed: shell/tissue, bone/parasites, calcium/crystals, gold/breach.");
        }

        /// <summary>
        /// Runs only on the server with overtime enabled. If the Awake-time install did not
        /// complete, it installs again here.
        /// </summary>
        internal static void Begin()
        {
            if (!NetworkServer.active || !ShopOvertimeCatalog.Enabled)
            {
                return;
            }

            DailyTaskManager manager = DailyTaskManager.instance;
            if (manager == null)
            {
                return;
            }

            if (!_installed || _shellStep == null || _breachStep == null)
            {
                InstallForScene();
            }

            WorkOrderTrack track = FindTrack(manager);
            if (track == null || _shellStep == null)
            {
                return;
            }

            int shellIndex = IndexOf(track, ShellKey);
            if (shellIndex < 0)
            {
                return;
            }

            WorkOrderStep current = manager.CurrentStep;
            // If the chain is already on an overtime step or past the shell index, progress is
            // kept. For example, StepIndex 12 with the shell at 10 is left alone. Past the chain's
            // end, _active becomes false. A current step with no target gets one from the game's
            // private ServerAssignStepTarget.
            if (IsOvertimeStep(current) || manager.StepIndex > shellIndex)
            {
                _active = IsOvertimeStep(current);
                EggstendedPlayPlugin.Log?.LogInfo("[WorkOrder] overtime chain already at step " + (manager.StepIndex + 1) + "; keeping progress and unlocked tiers.");
                if (current != null && manager.StepTarget <= 0)
                {
                    MethodInfo assignTarget = AccessTools.Method(typeof(DailyTaskManager), "ServerAssignStepTarget");
                    if (assignTarget == null)
                    {
                        return;
                    }

                    assignTarget.Invoke(manager, null);
                }

                return;
            }

            // Otherwise the manager jumps to the shell step with zero progress. If the game's
            // assignment method is missing or leaves the target at zero or below, ShellTarget is
            // used.
            manager.Network_stepIndex = shellIndex;
            manager.Network_progress = 0;
            MethodInfo assign = AccessTools.Method(typeof(DailyTaskManager), "ServerAssignStepTarget");
            assign?.Invoke(manager, null);
            if (manager.StepTarget <= 0)
            {
                manager.Network_stepTarget = ShellTarget;
            }

            _active = true;
            // The step-change hooks run with the same index as both old and new value, after the
            // fields were set directly.
            RefreshHooks(manager, shellIndex);
            EggstendedPlayPlugin.Log?.LogInfo("[WorkOrder] overtime work orders started: shells, tissue, then the Overtime²/³/Lifetime chains.");
        }

        internal static bool IsOvertimeStep(WorkOrderStep step)
        {
            return step != null && (step == _shellStep || step == _tissueStep || step == _boneStep || step == _grubStep || step == _calciumStep || step == _crystalStep || step == _goldStep || step == _breachStep);
        }

        /// <summary>
        /// Only the shell and tissue steps are counted by this class. The other six use non-Deliver
        /// verbs, so the game's own reports still reach them.
        /// </summary>
        private static bool IsUnitStep(WorkOrderStep step)
        {
            return step != null && (step == _shellStep || step == _tissueStep);
        }

        /// <summary>
        /// Negative unit counts are stored as zero, so they never add progress.
        /// </summary>
        internal static void RecordBucket(ResourceType resource, int units)
        {
            _lastResource = resource;
            _lastUnits = Mathf.Max(0, units);
        }

        internal static void OnDeposit()
        {
            if (!NetworkServer.active || !_active)
            {
                return;
            }

            DailyTaskManager manager = DailyTaskManager.instance;
            if (manager == null)
            {
                return;
            }

            WorkOrderStep current = manager.CurrentStep;
            if (!IsUnitStep(current) || current.verb != WorkOrderVerb.Deliver)
            {
                return;
            }

            // The recorded bucket must match the step's resource. For example, depositing a bone
            // bucket during the shell step changes nothing.
            if (_lastResource != current.resource || _lastUnits <= 0)
            {
                return;
            }

            // Progress is capped at the target. With a target of 100, 90 shells plus a 25-unit
            // bucket gives 100 and triggers the game's private CompleteStep for the current step.
            // If that method is not found, progress simply sits at the target.
            int target = manager.StepTarget > 0 ? manager.StepTarget : current.SafeAmount;
            int progress = Mathf.Min(target, manager.Progress + _lastUnits);
            manager.Network_progress = progress;
            if (progress >= target)
            {
                MethodInfo complete = AccessTools.Method(typeof(DailyTaskManager), "CompleteStep");
                complete?.Invoke(manager, new object[] { current });
            }
        }

        /// <summary>
        /// When the breach step is assigned on the server, EggTerrainSync is asked to report the
        /// layers already mined. If no terrain object exists, the reflected call throws; that error
        /// is caught and only logged verbosely.
        /// </summary>
        internal static void OnStepAssigned(DailyTaskManager manager)
        {
            if (!NetworkServer.active || manager == null || _breachStep == null || manager.CurrentStep != _breachStep)
            {
                return;
            }

            try
            {
                EggTerrainSync terrain = UnityEngine.Object.FindAnyObjectByType<EggTerrainSync>();
                MethodInfo report = AccessTools.Method(typeof(EggTerrainSync), "ServerReportMinedLayers");
                report?.Invoke(terrain, null);
            }
            catch (Exception ex)
            {
                EggstendedPlayPlugin.Verbose("[WorkOrder] breach catch-up failed: " + ex.Message);
            }
        }

        private static WorkOrderStep New()
        {
            return new WorkOrderStep();
        }

        /// <summary>
        /// Every listed field is overwritten, so a step reused from the track takes the current
        /// constants. amountByCrew gets a single entry equal to amount. The unlock name comes from
        /// the catalog, or is null when the step unlocks nothing.
        /// </summary>
        private static void Configure(WorkOrderStep step, string key, WorkOrderVerb verb, ResourceType resource, int amount, int rewardCents, ShopCatalog unlock)
        {
            step.descriptionKey = key;
            step.verb = verb;
            step.filterByResource = true;
            step.resource = resource;
            step.amount = amount;
            step.amountByCrew = new[] { amount };
            step.rewardCents = rewardCents;
            step.unlockCatalogs = unlock != null ? new[] { unlock } : Array.Empty<ShopCatalog>();
            step.unlockNameKey = unlock != null ? unlock.catalogName : null;
        }

        private static void AppendIfMissing(List<WorkOrderStep> list, WorkOrderStep step, string key)
        {
            if (Find(list, key) == null)
            {
                list.Add(step);
            }
        }

        /// <summary>
        /// Returns the index of the first step whose key matches, or -1 if the track, its steps or
        /// a match are missing.
        /// </summary>
        private static int IndexOf(WorkOrderTrack track, string key)
        {
            if (track == null || track.steps == null)
            {
                return -1;
            }

            for (int i = 0; i < track.steps.Length; i++)
            {
                WorkOrderStep step = track.steps[i];
                if (step != null && step.descriptionKey == key)
                {
                    return i;
                }
            }

            return -1;
        }

        private static WorkOrderStep Find(IEnumerable<WorkOrderStep> steps, string key)
        {
            if (steps == null)
            {
                return null;
            }

            foreach (WorkOrderStep step in steps)
            {
                if (step != null && step.descriptionKey == key)
                {
                    return step;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the manager's private _track. If it is null, the first WorkOrderTrack under
        /// Resources "Tasks" is loaded and written back, so the manager and later lookups share the
        /// same asset.
        /// </summary>
        private static WorkOrderTrack FindTrack(DailyTaskManager manager)
        {
            FieldInfo field = AccessTools.Field(typeof(DailyTaskManager), "_track");
            WorkOrderTrack track = field?.GetValue(manager) as WorkOrderTrack;
            if (track == null)
            {
                WorkOrderTrack[] all = Resources.LoadAll<WorkOrderTrack>("Tasks");
                if (all != null && all.Length > 0)
                {
                    track = all[0];
                    field?.SetValue(manager, track);
                }
            }

            return track;
        }

        /// <summary>
        /// Invokes the manager's private OnStepChanged and OnProgressChanged by reflection. The
        /// progress hook always receives 0 and 0, even when ApplyPending has just restored a
        /// non-zero value. Failures are only logged verbosely.
        /// </summary>
        private static void RefreshHooks(DailyTaskManager manager, int stepIndex)
        {
            try
            {
                MethodInfo stepChanged = AccessTools.Method(typeof(DailyTaskManager), "OnStepChanged");
                MethodInfo progressChanged = AccessTools.Method(typeof(DailyTaskManager), "OnProgressChanged");
                stepChanged?.Invoke(manager, new object[] { stepIndex, stepIndex });
                progressChanged?.Invoke(manager, new object[] { 0, 0 });
            }
            catch (Exception ex)
            {
                EggstendedPlayPlugin.Verbose("[WorkOrder] refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs before the game's own load. Data is kept only if its step key or completed key is
        /// an overtime key, and it is copied into a new object rather than kept by reference.
        /// </summary>
        internal static void CaptureSave(DailyTaskSaveData data)
        {
            if (data == null || (!IsOurKey(data.stepKey) && !IsOurKey(data.completedKey)))
            {
                return;
            }

            _pending = new DailyTaskSaveData
            {
                stepIndex = data.stepIndex,
                stepProgress = data.stepProgress,
                stepTarget = data.stepTarget,
                stepKey = data.stepKey,
                completedKey = data.completedKey
            };
        }

        internal static void AfterSaveLoaded(DailyTaskManager manager)
        {
            if (manager == null)
            {
                return;
            }

            WorkOrderStep current = manager.CurrentStep;
            EggstendedPlayPlugin.Log?.LogInfo("[WorkOrder] load: live step " + (manager.StepIndex + 1) + " '" + (current != null ? current.descriptionKey : "none") + "' " + manager.Progress + "/" + manager.StepTarget + (_pending != null ? ", saved '" + (_pending.stepKey ?? _pending.completedKey) + "' " + _pending.stepProgress + "/" + _pending.stepTarget : ""));
            // If the game's load already landed on an overtime step, the pending copy is
            // discarded. Otherwise it is applied, and it may stay pending if the track still lacks
            // its key.
            if (!IsOvertimeStep(current) && _pending != null)
            {
                ApplyPending(manager);
            }
            else
            {
                _pending = null;
            }

            _active = IsOvertimeStep(manager.CurrentStep);
        }

        private static bool IsOurKey(string key)
        {
            return key == ShellKey || key == TissueKey || key == BoneKey || key == GrubKey || key == CalciumKey || key == CrystalKey || key == GoldKey || key == BreachKey;
        }

        private static void ApplyPending(DailyTaskManager manager)
        {
            if (manager == null || _pending == null)
            {
                return;
            }

            WorkOrderTrack track = FindTrack(manager);
            if (track == null)
            {
                return;
            }

            int index;
            if (IsOurKey(_pending.stepKey))
            {
                index = IndexOf(track, _pending.stepKey);
            }
            else if (IsOurKey(_pending.completedKey))
            {
                // A completed key resumes at the following step. For example, if the completed
                // tissue step sits at index 11, the chain resumes at 12.
                int completed = IndexOf(track, _pending.completedKey);
                index = completed >= 0 ? completed + 1 : -1;
            }
            else
            {
                _pending = null;
                return;
            }

            // _pending is deliberately kept here, so InstallForScene can apply it once the key has
            // been appended.
            if (index < 0)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[WorkOrder] saved step '" + (_pending.stepKey ?? _pending.completedKey) + "' is not in the current track yet; will retry after installation.");
                return;
            }

            manager.Network_stepIndex = index;
            // The target is floored at zero, and progress is clamped to between 0 and max(1,
            // target). For example, a saved 150/100 becomes 100/100, and a target of 0 allows
            // progress of at most 1.
            manager.Network_stepTarget = Mathf.Max(0, _pending.stepTarget);
            manager.Network_progress = Mathf.Clamp(_pending.stepProgress, 0, Mathf.Max(1, _pending.stepTarget));
            RefreshHooks(manager, index);
            EggstendedPlayPlugin.Log?.LogInfo("[WorkOrder] restored saved step " + (index + 1) + " '" + (_pending.stepKey ?? _pending.completedKey) + "' " + manager.Progress + "/" + manager.StepTarget + ".");
            _pending = null;
            _active = IsOvertimeStep(manager.CurrentStep);
        }

        internal static bool ForceUnlockShop()
        {
            return ShopOvertimeCatalog.ForceUnlock();
        }
    }

    [HarmonyPatch(typeof(DailyTaskManager), "Awake")]
    internal static class OvertimeWorkOrderAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            OvertimeWorkOrders.InstallForScene();
        }
    }

    /// <summary>
    /// Records the deposited item's resource and units so OnDeposit can credit the bucket
    /// afterwards.
    /// </summary>
    [HarmonyPatch(typeof(DepositMachine), "CalculatePayout")]
    internal static class OvertimeDepositPayoutPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HeldItem item)
        {
            Bucket bucket = item as Bucket;
            if (bucket != null && bucket.ResourceData != null)
            {
                OvertimeWorkOrders.RecordBucket(bucket.ResourceData.resourceType, bucket.CurrentUnits);
            }
            else
            {
                // Any other item records no units, so its deposit never counts the last bucket again.
                OvertimeWorkOrders.RecordBucket(default(ResourceType), 0);
            }
        }
    }

    [HarmonyPatch(typeof(DepositMachine), "AwardDeposit")]
    internal static class OvertimeDepositAwardPatch
    {
        [HarmonyPostfix]
        private static void Postfix(int payout, ResourceType resource, bool resourceKnown)
        {
            // Only deposits that paid something and had a recognised resource are passed on to
            // OnDeposit.
            if (payout > 0 && resourceKnown)
            {
                OvertimeWorkOrders.OnDeposit();
            }
        }
    }

    // Skip the game's own Deliver reports while one of our overtime steps is active;
    // deposits on those steps are counted by OvertimeWorkOrders.OnDeposit instead.
    [HarmonyPatch(typeof(DailyTaskManager), "ServerReportResource")]
    internal static class OvertimeDepositBucketsSuppressPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(WorkOrderVerb verb, DailyTaskManager __instance)
        {
            // Reports for other verbs, and any report with a null manager, still run through the
            // game's own method.
            return verb != WorkOrderVerb.Deliver || __instance == null || !OvertimeWorkOrders.IsOvertimeStep(__instance.CurrentStep);
        }
    }

    [HarmonyPatch(typeof(DailyTaskManager), "ServerAssignStepTarget")]
    internal static class OvertimeAssignStepTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(DailyTaskManager __instance)
        {
            OvertimeWorkOrders.OnStepAssigned(__instance);
        }
    }

    [HarmonyPatch(typeof(DailyTaskManager), "LoadSaveData")]
    internal static class OvertimeWorkOrderLoadPatch
    {
        /// <summary>
        /// The prefix sees the raw save data before the game applies it. The postfix then checks
        /// where the game's load actually landed.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(DailyTaskSaveData data)
        {
            OvertimeWorkOrders.CaptureSave(data);
        }

        [HarmonyPostfix]
        private static void Postfix(DailyTaskManager __instance)
        {
            OvertimeWorkOrders.AfterSaveLoaded(__instance);
        }
    }
}
