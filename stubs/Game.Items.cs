// Stand-in for the game's items: held items and their info attributes, the mining rig, wrench,
// buckets, support spikes, badges and readers, the deposit machine with its pickup trigger, the tank,
// the tool rack's cargo bed, and the deposit machine the level places. Each method does the plain
// thing its name says. Written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ItemAttribute
{
    public string labelKey;
    public string text;
    public float value = -1f;

    public static ItemAttribute Meter(string labelKey, float value, string text) =>
        new ItemAttribute { labelKey = labelKey, value = value, text = text };

    public static ItemAttribute Plain(string text) => new ItemAttribute { text = text };
}

public class HeldItem : NetworkBehaviour
{
    [SerializeField] protected Sprite icon;
    public int maxDurability;
    public string worldInfoKey;
    [SyncVar] protected int _durability;

    public PlayerItemHolder Holder { get; set; }
    public int Durability => _durability;
    public int Network_durability { get => _durability; set => _durability = value; }
    public virtual bool ShowsDurability => maxDurability > 0;
    public virtual Transform InfoAnchor => transform;

    /// <summary>The lines of the world info panel shown when looking at the item.</summary>
    public virtual void GetInfoAttributes(List<ItemAttribute> list)
    {
        if (ShowsDurability)
            list.Add(ItemAttribute.Meter("Attr_Durability", _durability / (float)maxDurability, _durability + "/" + maxDurability));
    }

    /// <summary>The lines of the item panel shown while holding it.</summary>
    public virtual void GetItemAttributes(List<ItemAttribute> list)
    {
        GetInfoAttributes(list);
    }
}

public interface IDepositable { }

public class ResourceData : ScriptableObject
{
    public ResourceType resourceType;
    public int centsPerUnit = 10;
}

public class Bucket : HeldItem, IDepositable
{
    public int CurrentUnits { get; set; }
    public ResourceData ResourceData { get; set; }
}

public enum SwingOutcome { Missed, Hit, Affected }

public class MiningRig : HeldItem
{
    [SyncVar] private bool _done;
    [SyncVar] private bool _planted;
    private float _detachAt;
    private HashSet<int> _spentSpots;
    private bool _floorBitten;
    private float _biteAt;
    private Vector3 _spotSurface;
    private Vector3 _spotNormal;

    public int MaxDurability => maxDurability;
    public bool IsPlanted => _planted;
    public bool IsDone => _done;
    public bool IsBroken => maxDurability > 0 && _durability <= 0;
    public Vector3 PlantedAt { get; private set; }
    public int Detaches { get; private set; }

    public bool Network_done { get => _done; set => _done = value; }

    public void Setup(Scene scene) { _durability = maxDurability; }

    /// <summary>Plants the rig into the egg at the spot.</summary>
    public void ServerPlant(Vector3 spot)
    {
        _planted = true;
        PlantedAt = spot;
        transform.position = spot;
    }

    public bool ServerBinSpot(Vector3 near, out MiningRig owner) { owner = null; return false; }
    public void BuildBin() { }
    public void RebuildHose() { }
    public void AddToBin(int type, int amount, float value) { }
    public void OnDug(float amount, int layer, int type) { }
    public void ServerDig() { }
    public void ServerTakeShell() { }
    public bool FleshUnder(Vector3 from, Vector3 direction, float reach, out Vector3 hit) { hit = default; return false; }
    public void UpdateLegs() { }
    private void Update() { UpdateLegs(); }
    public void ServerFinish() { }
    public void ServerSweepForLeftovers() { }
    public void ServerRegrow() { }
    public void ServerAutoDetach() { }
    public void ServerLeaveTank() { }

    /// <summary>Detaches the rig from the egg; it falls loose where it stood.</summary>
    public void ServerPopOff(bool launch)
    {
        if (!_planted) return;
        _planted = false;
        _detachAt = Time.time;
        Detaches++;
    }

    public void ApplyItemSaveData(Dictionary<string, string> data) { }
}

public class Wrench : HeldItem
{
    [SerializeField] private float conditionPerHit = 0.25f;
    public int Feedbacks { get; private set; }

    /// <summary>A wrench mends a worn item: one with durability below its maximum.</summary>
    public bool WouldAffect(RaycastHit hit)
    {
        HeldItem item = hit.collider != null ? hit.collider.GetComponentInParent<HeldItem>() : null;
        return item != null && item != this && item.maxDurability > 0 && item.Durability < item.maxDurability;
    }

    /// <summary>What the swing did to what it hit; a worn item is sent to the server for repair.</summary>
    public SwingOutcome OnSwingHit(RaycastHit hit)
    {
        if (hit.collider == null) return SwingOutcome.Missed;
        if (!WouldAffect(hit)) return SwingOutcome.Hit;
        CmdRepairHit(hit.collider.GetComponentInParent<HeldItem>().netIdentity, hit.point, null);
        return SwingOutcome.Affected;
    }

    [Command]
    public void CmdRepairHit(NetworkIdentity target, Vector3 hitPoint, NetworkConnectionToClient sender)
    {
        UserCode_CmdRepairHit__NetworkIdentity__Vector3__NetworkConnectionToClient(target, hitPoint, sender);
    }

    public void UserCode_CmdRepairHit__NetworkIdentity__Vector3__NetworkConnectionToClient(
        NetworkIdentity target, Vector3 hitPoint, NetworkConnectionToClient sender)
    {
        HeldItem item = target != null ? target.GetComponent<HeldItem>() : null;
        if (item == null || item.maxDurability <= 0) return;
        item.Network_durability = Mathf.Min(item.maxDurability,
            item.Durability + Mathf.CeilToInt(conditionPerHit * item.maxDurability));
        RpcRepairFeedback(target, item.Durability >= item.maxDurability, item.Durability / (float)item.maxDurability, hitPoint);
    }

    [ClientRpc]
    public void RpcRepairFeedback(NetworkIdentity target, bool repaired, float condition, Vector3 point)
    {
        Feedbacks++;
    }
}

public class IdBadge : HeldItem
{
    public float InsertDuration { get; set; } = 0.6f;
    public BadgeReader InReader { get; private set; }

    public void InsertIntoReader(BadgeReader reader)
    {
        InReader = reader;
        reader?.SetBadge(true);
    }

    public void ReturnFromReader()
    {
        InReader?.SetBadge(false);
        InReader = null;
    }
}

public class PlayerItemHolder : NetworkBehaviour
{
    public IdBadge Badge { get; set; }
}

public abstract class Interactable : MonoBehaviour
{
    public virtual string PromptKey => string.Empty;
    public virtual bool CanInteract(PlayerItemHolder holder) => true;
    public abstract void Interact(PlayerItemHolder holder);
}

public class BadgeReader : NetworkBehaviour
{
    public event Action<bool> OnDisplayStateChanged;

    public bool DisplayOn { get; private set; }
    public bool HasBadgeAuthoritative { get; private set; }

    public void SetDisplayState(bool on)
    {
        DisplayOn = on;
        OnDisplayStateChanged?.Invoke(on);
    }

    /// <summary>A badge goes in or comes out; the machine the reader serves is told.</summary>
    public void SetBadge(bool present)
    {
        if (HasBadgeAuthoritative == present) return;
        HasBadgeAuthoritative = present;
        GetComponentInParent<DepositMachine>()?.ServerOnBadgeChanged(present);
    }
}

public class BadgeReaderInteractable : Interactable
{
    public override void Interact(PlayerItemHolder holder) { }
}

public class DepositMachine : NetworkBehaviour
{
    public static bool AcceptWithoutBadge;

    [SerializeField] private MonoBehaviour detectionTrigger;
    [SerializeField] private BadgeReader badgeReader;

    public readonly List<(ResourceType resource, int payout)> Deposits = new List<(ResourceType, int)>();
    public int Refused { get; private set; }
    private int _depositUnits;

    /// <summary>The belt runs while a badge is in the reader.</summary>
    public bool BeltRunning { get; private set; }

    private void OnEnable() { BeltRunning = badgeReader != null && badgeReader.HasBadgeAuthoritative; }

    public void ServerOnBadgeChanged(bool hasBadge) { BeltRunning = hasBadge; }

    /// <summary>A bucket reached the belt: with a badge in the reader (or the rule waived) it is paid for.</summary>
    public void HandleTriggerEnter(Collider other)
    {
        if (!NetworkServer.active || other == null) return;
        HeldItem item = other.GetComponentInParent<HeldItem>();
        if (!(item is IDepositable) || item.gameObject == null) return;
        if (!AcceptWithoutBadge && (badgeReader == null || !badgeReader.HasBadgeAuthoritative))
        {
            Refused++;
            return;
        }
        int payout = CalculatePayout(item);
        Bucket bucket = item as Bucket;
        _depositUnits = bucket != null ? bucket.CurrentUnits : 0;
        ResourceType resource = bucket?.ResourceData != null ? bucket.ResourceData.resourceType : ResourceType.None;
        AwardDeposit(payout, 0, "Player", resource, bucket?.ResourceData != null, 1f);
        item.gameObject.SetActive(false);
        Destroy(item.gameObject);
    }

    public int CalculatePayout(HeldItem item)
    {
        Bucket bucket = item as Bucket;
        return bucket?.ResourceData != null ? bucket.CurrentUnits * bucket.ResourceData.centsPerUnit : 0;
    }

    public void AwardDeposit(int payout, ulong steamId, string playerName, ResourceType resource, bool resourceKnown, float multiplier)
    {
        Deposits.Add((resource, payout));
        FinanceManager.instance?.Credit(steamId, payout, playerName, "Reason_Deposit", false);
        if (resourceKnown && DailyTaskManager.instance != null)
            DailyTaskManager.instance.ServerReportResource(WorkOrderVerb.Deliver, resource, _depositUnits);
    }
}

public class IncrementalTank : NetworkBehaviour
{
    public void ServerRigLump(MiningRig rig, Vector3 point, int type, float amount) { }
}

public class TerrainSpike : HeldItem
{
    public bool IsEmbedded { get; set; }
    public void ServerComeLoose() { IsEmbedded = false; }
}

public class CartCargoBed : NetworkBehaviour
{
    public readonly List<HeldItem> slots = new List<HeldItem>();
    public int SlotCount => slots.Count;

    public void ServerReleaseSlot(int slot, bool drop)
    {
        if (slot < 0 || slot >= slots.Count || slots[slot] == null) return;
        slots[slot].transform.SetParent(null, true);
        slots[slot] = null;
    }
}

public static partial class StoryLevel
{
    static partial void BuildDeposit()
    {
        var machine = new GameObject("DepositMachine", typeof(NetworkIdentity));
        machine.transform.position = new Vector3(10f, 0f, 0f);
        GameObject trigger = Child(machine.transform, "PickupTrigger", typeof(BoxCollider), typeof(DepositTrigger));
        trigger.transform.localPosition = new Vector3(0f, 0.5f, 1f);
        BoxCollider box = trigger.GetComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(1f, 1f, 1f);
        GameObject reader = Child(machine.transform, "BadgeReader", typeof(NetworkIdentity), typeof(BadgeReader));
        Place<DepositMachine>(machine, deposit =>
        {
            Set(deposit, "detectionTrigger", trigger.GetComponent<DepositTrigger>());
            Set(deposit, "badgeReader", reader.GetComponent<BadgeReader>());
        });

        // The crew's ID badge, which opens the deposit belt.
        PlayerItemHolder holder = Player.Local != null ? Player.Local.GetComponent<PlayerItemHolder>() : null;
        if (holder != null) holder.Badge = Child(holder.transform, "IdBadge", typeof(IdBadge)).GetComponent<IdBadge>();
    }
}

/// <summary>The belt entrance's trigger.</summary>
public class DepositTrigger : MonoBehaviour { }
