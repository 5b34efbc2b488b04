// Stand-in for the game's tool tiers, shop and daily work orders: tool tiers in Resources, shop
// catalogs and items, the shop app and its state, work-order tracks, steps and the task manager.
// Each method does the plain thing its name says. Written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

// ---- Tools and the shop -------------------------------------------------------------

public class ToolTierList : ScriptableObject
{
    [Serializable]
    public class Tier
    {
        public string key;
        public int priceCents;
        public HeldItem prefab;
        public Sprite icon;
    }

    public Tier[] tiers = new Tier[0];
}

public class ShopItemData : ScriptableObject
{
    public string itemName;
    public string tagline;
    public string footnote;
    public Sprite icon;
    public int price;
    public int shippingCents;
    public GameObject spawnPrefab;
    public string[] features;
    public int maxPurchases;
    public bool resetDaily;
}

public class ShopCatalog : ScriptableObject
{
    public string catalogName;
    public bool unlockedFromStart = true;
    public int minDailySales;
    public int maxDailySales;
    public ShopItemData[] items;
}

public class ShopApp : MonoBehaviour
{
    [SerializeField] private ShopCatalog[] catalogs = new ShopCatalog[0];
    [SerializeField] private RectTransform catalogListContainer;

    public readonly List<string> UnlockedCatalogs = new List<string>();

    private void Awake()
    {
        BuildCatalogSidebar();
    }

    /// <summary>One button per catalog down the side of the shop screen.</summary>
    private void BuildCatalogSidebar()
    {
        if (catalogListContainer == null) return;
        foreach (ShopCatalog catalog in catalogs)
        {
            var button = new GameObject(catalog.catalogName, typeof(RectTransform));
            button.transform.SetParent(catalogListContainer, false);
        }
        UpdateCatalogUnlockStates();
    }

    private void UpdateCatalogUnlockStates()
    {
        UnlockedCatalogs.Clear();
        foreach (ShopCatalog catalog in catalogs)
            if (catalog != null && catalog.unlockedFromStart) UnlockedCatalogs.Add(catalog.catalogName);
    }
}

public class ShopStateManager : NetworkBehaviour
{
    [SerializeField] private ShopCatalog[] _catalogs = new ShopCatalog[0];

    public ShopCatalog[] Catalogs => _catalogs;

    private void Awake() { }
}

// ---- Work orders ----------------------------------------------------------------------

public enum WorkOrderVerb { Deliver, Sell, Break, Mine, Find, Survive }

[Serializable]
public class WorkOrderStep
{
    public string descriptionKey;
    public WorkOrderVerb verb;
    public bool filterByResource;
    public ResourceType resource;
    public int amount;
    public int[] amountByCrew;
    public int rewardCents;
    public ShopCatalog[] unlockCatalogs;
    public string unlockNameKey;

    public int SafeAmount => Math.Max(1, amount);
}

public class WorkOrderTrack : ScriptableObject
{
    public WorkOrderStep[] steps = new WorkOrderStep[0];
}

[Serializable]
public class DailyTaskSaveData
{
    public int stepIndex;
    public int stepProgress;
    public int stepTarget;
    public string stepKey;
    public string completedKey;
}

public class DailyTaskManager : NetworkBehaviour
{
    public static DailyTaskManager instance { get; private set; }

    [SerializeField] private WorkOrderTrack _track;
    [SyncVar] private int _stepIndex;
    [SyncVar] private int _progress;
    [SyncVar] private int _stepTarget;

    public readonly List<string> Completed = new List<string>();

    public int StepIndex => _stepIndex;
    public int Progress => _progress;
    public int StepTarget => _stepTarget;
    public WorkOrderStep CurrentStep =>
        _track != null && _stepIndex >= 0 && _stepIndex < _track.steps.Length ? _track.steps[_stepIndex] : null;

    public int Network_stepIndex { get => _stepIndex; set => _stepIndex = value; }
    public int Network_progress { get => _progress; set => _progress = value; }
    public int Network_stepTarget { get => _stepTarget; set => _stepTarget = value; }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Work that counts towards the current order.</summary>
    public void ServerReportResource(WorkOrderVerb verb, ResourceType resource, int amount)
    {
        WorkOrderStep step = CurrentStep;
        if (step == null || step.verb != verb || (step.filterByResource && step.resource != resource)) return;
        _progress = Math.Min(_stepTarget > 0 ? _stepTarget : step.SafeAmount, _progress + amount);
        if (_progress >= (_stepTarget > 0 ? _stepTarget : step.SafeAmount)) CompleteStep(step);
    }

    private void ServerAssignStepTarget()
    {
        WorkOrderStep step = CurrentStep;
        _stepTarget = step != null ? step.SafeAmount : 0;
    }

    /// <summary>Pays the step's reward, unlocks its catalogs and moves to the next step.</summary>
    private void CompleteStep(WorkOrderStep step)
    {
        Completed.Add(step.descriptionKey);
        FinanceManager.instance?.Credit(0, step.rewardCents, "Crew", "Reason_WorkOrder", false);
        if (step.unlockCatalogs != null)
            foreach (ShopCatalog catalog in step.unlockCatalogs) catalog.unlockedFromStart = true;
        _stepIndex++;
        _progress = 0;
        ServerAssignStepTarget();
    }

    public DailyTaskSaveData GetSaveData()
    {
        WorkOrderStep step = CurrentStep;
        WorkOrderStep done = _track != null && _stepIndex > 0 && _stepIndex <= _track.steps.Length ? _track.steps[_stepIndex - 1] : null;
        return new DailyTaskSaveData
        {
            stepIndex = _stepIndex, stepProgress = _progress, stepTarget = _stepTarget,
            stepKey = step?.descriptionKey, completedKey = done?.descriptionKey,
        };
    }

    public void LoadSaveData(DailyTaskSaveData data)
    {
        if (data == null) return;
        int index = _track != null ? Array.FindIndex(_track.steps, s => s.descriptionKey == data.stepKey) : -1;
        _stepIndex = index >= 0 ? index : data.stepIndex;
        _progress = data.stepProgress;
        _stepTarget = data.stepTarget;
    }

    private void OnStepChanged(int oldIndex, int newIndex) { }
    private void OnProgressChanged(int oldValue, int newValue) { }
}
