// Stand-in for the game's tool tiers, shop and daily work orders: tool tiers in Resources, shop
// catalogs and items, the shop app and its state, work-order tracks, steps and the task manager,
// and the shop screen and task manager the level places.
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
            var button = new GameObject(catalog.catalogName, typeof(RectTransform), typeof(UnityEngine.UI.Button));
            button.transform.SetParent(catalogListContainer, false);
        }
        UpdateCatalogUnlockStates();
    }

    /// <summary>A catalog's button can be pressed once the catalog is unlocked.</summary>
    private void UpdateCatalogUnlockStates()
    {
        UnlockedCatalogs.Clear();
        foreach (ShopCatalog catalog in catalogs)
            if (catalog != null && catalog.unlockedFromStart) UnlockedCatalogs.Add(catalog.catalogName);
        if (catalogListContainer == null) return;
        for (int i = 0; i < catalogListContainer.childCount; i++)
        {
            var button = catalogListContainer.GetChild(i).GetComponent<UnityEngine.UI.Button>();
            if (button != null) button.interactable = UnlockedCatalogs.Contains(button.name);
        }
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

    /// <summary>The server gives a fresh day's order its target.</summary>
    private void Start()
    {
        if (NetworkServer.active && _stepTarget <= 0) ServerAssignStepTarget();
    }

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

// ---- The shop and the orders in the level --------------------------------------------

public static partial class StoryLevel
{
    /// <summary>The game's own work-order track, in the order the orders come.</summary>
    public const string TrackPath = "Tasks/StoryTrack";

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterShopAssets()
    {
        var tiers = ScriptableObject.CreateInstance<ToolTierList>();
        tiers.name = "ToolTiers";
        uint assetId = 0x5100;
        ToolTierList.Tier Tier(string key, int priceCents, Type kind)
        {
            GameObject prefab = Engine.Prefab("Tool_" + key, typeof(NetworkIdentity), kind);
            prefab.GetComponent<NetworkIdentity>().assetId = ++assetId;
            HeldItem item = (HeldItem)prefab.GetComponent(kind);
            Set(item, "icon", new Sprite { name = "Icon_" + key });
            return new ToolTierList.Tier { key = key, priceCents = priceCents, prefab = item };
        }
        tiers.tiers = new[]
        {
            Tier("thumper2", 30000, typeof(HeldItem)), Tier("thumper3", 60000, typeof(HeldItem)),
            Tier("grab1", 20000, typeof(HeldItem)), Tier("grab2", 45000, typeof(HeldItem)),
            Tier("rig", 50000, typeof(MiningRig)), Tier("rig2", 90000, typeof(MiningRig)), Tier("rig3", 150000, typeof(MiningRig)),
            Tier("wrecker1", 80000, typeof(HeldItem)), Tier("wrecker2", 160000, typeof(HeldItem)),
            Tier("melter1", 70000, typeof(HeldItem)), Tier("melter2", 140000, typeof(HeldItem)),
            Tier("dynamitelauncher", 120000, typeof(HeldItem)), Tier("dynamite3", 5000, typeof(HeldItem)),
        };
        Resources.Add("Incremental/ToolTiers", tiers);

        var track = ScriptableObject.CreateInstance<WorkOrderTrack>();
        track.name = "StoryTrack";
        track.steps = new[]
        {
            new WorkOrderStep { descriptionKey = "WorkOrder_Shells", verb = WorkOrderVerb.Deliver, filterByResource = true, resource = ResourceType.Shell, amount = 20, rewardCents = 10000 },
            new WorkOrderStep { descriptionKey = "WorkOrder_Tissue", verb = WorkOrderVerb.Deliver, filterByResource = true, resource = ResourceType.Meat, amount = 20, rewardCents = 15000 },
            new WorkOrderStep { descriptionKey = "WorkOrder_Bone", verb = WorkOrderVerb.Sell, filterByResource = true, resource = ResourceType.Bone, amount = 50000, rewardCents = 30000 },
        };
        Resources.Add(TrackPath, track);
    }

    /// <summary>The game's six catalogs, each with one item; the first three are open from the start.</summary>
    private static ShopCatalog[] GameCatalogs()
    {
        string[] names = { "Basics", "Tools", "Supplies", "Mining", "Demolition", "Vehicles" };
        var catalogs = new ShopCatalog[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var item = ScriptableObject.CreateInstance<ShopItemData>();
            item.name = "ShopItem_" + names[i];
            item.itemName = "Item_" + names[i] + "_Name";
            item.price = 5000 * (i + 1);
            item.maxPurchases = 1;
            catalogs[i] = ScriptableObject.CreateInstance<ShopCatalog>();
            catalogs[i].name = "ShopCatalog_" + names[i];
            catalogs[i].catalogName = "Shop_Catalog_" + names[i];
            catalogs[i].unlockedFromStart = i < 3;
            catalogs[i].minDailySales = 1;
            catalogs[i].maxDailySales = 3;
            catalogs[i].items = new[] { item };
        }
        return catalogs;
    }

    static partial void BuildShop()
    {
        ShopCatalog[] catalogs = GameCatalogs();

        var screen = new GameObject("ShopScreen", typeof(RectTransform), typeof(Canvas));
        GameObject sidebar = Child(screen.transform, "Sidebar", typeof(RectTransform));
        GameObject list = Child(sidebar.transform, "CatalogList", typeof(RectTransform));
        Place<ShopApp>(screen, app =>
        {
            Set(app, "catalogs", catalogs);
            Set(app, "catalogListContainer", list.GetComponent<RectTransform>());
        });
        Place<ShopStateManager>(new GameObject("ShopState", typeof(NetworkIdentity)), state => Set(state, "_catalogs", catalogs));
        Place<DailyTaskManager>(new GameObject("DailyTaskManager", typeof(NetworkIdentity)),
            tasks => Set(tasks, "_track", Resources.Load<WorkOrderTrack>(TrackPath)));
    }
}
