using HarmonyLib;
using UnityEngine;

namespace CrackEggstendedPlay;

/// <summary>
/// Grows the deposit's pickup triggers by a configured distance per side so
/// held items riding the conveyor reach them, and adds a server-side sensor
/// that feeds items inside the grown area to the vanilla trigger handler.
/// </summary>
internal static class DepositBeltReach {
    private const float DefaultBadgeGraceSeconds = 30f;
    /// <summary>
    /// Resolved once by field name; if the game has no such field this stays null, so Apply returns
    /// early and HasBadge always reports false.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? TriggerField =
        AccessTools.Field(typeof(DepositMachine), "detectionTrigger");
    private static readonly System.Reflection.FieldInfo? BadgeReaderField =
        AccessTools.Field(typeof(DepositMachine), "badgeReader");
    /// <summary>
    /// Keyed by Unity instance ID; each value is a Time.time expiry. An entry leaves only when a
    /// badge is seen or an expired entry is checked.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> GraceUntil = new();
    /// <summary>
    /// A machine with no entry reads as "had no badge", so its first no-badge notification never
    /// starts a grace window.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, bool> LastBadge = new();

    internal static void Apply(DepositMachine? machine) {
        if (machine == null) {
            return;
        }
        // The setting promises zero touch when pickup is off: never create a
        // sensor or resize a detection collider.
        if (EggstendedPlayPlugin.BeltPickupEnabled != null
            && !EggstendedPlayPlugin.BeltPickupEnabled.Value) {
            return;
        }
        float extra = EggstendedPlayPlugin.BeltReachExtra != null
            ? EggstendedPlayPlugin.BeltReachExtra.Value : 0f;
        if (extra <= 0f) {
            return;
        }
        // The explicit null comparison uses Unity's overloaded equality, which also rejects a
        // destroyed component that the pattern test lets through.
        if (TriggerField?.GetValue(machine) is not MonoBehaviour controller || controller == null) {
            return;
        }
        // OnEnable can run more than once for the same machine; grow once.
        if (controller.GetComponent<DepositBeltReachMarker>() != null) {
            return;
        }
        // Passing true includes inactive children, so triggers that are switched off grow too.
        var colliders = controller.GetComponentsInChildren<Collider>(true);
        int resized = 0;
        for (int i = 0; i < colliders.Length; i++) {
            Collider trigger = colliders[i];
            if (trigger == null || !trigger.isTrigger) {
                continue;
            }
            // Growth is specified in world meters; divide through the
            // collider's scale in case a variant is scaled differently.
            Vector3 scale = trigger.transform.lossyScale;
            // The 0.01 floor avoids dividing by zero, and Abs handles mirrored negative scale.
            // With extra 0.5 m and scale.x 2, size.x grows by 2 * 0.5 / 2 = 0.5 local units, which
            // is 1 m in the world, 0.5 m per side.
            float sx = Mathf.Max(0.01f, Mathf.Abs(scale.x));
            float sz = Mathf.Max(0.01f, Mathf.Abs(scale.z));
            switch (trigger) {
                case BoxCollider box:
                    // Box size is the full width, so the growth is doubled. Height (y) is never
                    // changed.
                    box.size += new Vector3(2f * extra / sx, 0f, 2f * extra / sz);
                    resized++;
                    break;
                case SphereCollider sphere:
                    // The larger horizontal scale is used, so the growth reaches at least extra on
                    // the wider axis. Scale.y is not considered.
                    sphere.radius += extra / Mathf.Max(sx, sz);
                    resized++;
                    break;
                case CapsuleCollider capsule:
                    capsule.radius += extra / Mathf.Max(sx, sz);
                    resized++;
                    break;
            }
        }
        // No marker is added on this path, so the next OnEnable tries again.
        if (resized == 0) {
            EggstendedPlayPlugin.Log?.LogWarning("[Deposit] no resizable pickup trigger found; belt reach unchanged.");
            return;
        }
        controller.gameObject.AddComponent<DepositBeltReachMarker>();
        // The magnet reads the first Collider on this same object as its scan area.
        if (controller.GetComponent<DepositBeltMagnet>() == null) {
            controller.gameObject.AddComponent<DepositBeltMagnet>();
        }
        EggstendedPlayPlugin.Log?.LogInfo(
            $"[Deposit] conveyor pickup reach +{extra:0.##} m per side ({resized} trigger collider(s)).");
    }

    /// <summary>
    /// ServerOnBadgeChanged has already applied the reader's new
    /// HasBadgeAuthoritative by the time this runs, so a true-to-false edge is
    /// a removal. A removal starts the grace window during which pickup stays
    /// active; a badge being present clears it.
    /// </summary>
    internal static void OnBadgeChanged(DepositMachine? machine) {
        if (machine == null) {
            return;
        }
        int id = machine.GetInstanceID();
        bool hasBadge = HasBadge(machine);
        LastBadge.TryGetValue(id, out bool had);
        LastBadge[id] = hasBadge;
        if (hasBadge) {
            GraceUntil.Remove(id);
            return;
        }
        float grace = GraceSeconds();
        // A window starts only on a true-to-false edge. Repeated no-badge notifications leave any
        // running window's expiry unchanged.
        if (had && grace > 0f) {
            // For example, Time.time 100 with 30 s of grace keeps pickup active until 130.
            GraceUntil[id] = Time.time + grace;
            EggstendedPlayPlugin.Log?.LogInfo($"[Deposit] badge removed; pickup remains active for {grace:0} s.");
        }
    }

    internal static bool HasBadge(DepositMachine machine) {
        return BadgeReaderField?.GetValue(machine) is BadgeReader reader
            && reader != null
            && reader.HasBadgeAuthoritative;
    }

    private static float GraceSeconds() {
        // When the config entry is missing the default of 30 s applies. A negative value clamps to
        // 0, which turns grace off.
        return EggstendedPlayPlugin.BadgeGraceSeconds == null
            ? DefaultBadgeGraceSeconds
            : Mathf.Max(0f, EggstendedPlayPlugin.BadgeGraceSeconds.Value);
    }

    internal static bool BadgeGraceActive(DepositMachine? machine) {
        // A grace of 0 ends every open window at once, even though its entry is still stored.
        if (machine == null || GraceSeconds() <= 0f) {
            return false;
        }
        int id = machine.GetInstanceID();
        if (!GraceUntil.TryGetValue(id, out float until)) {
            return false;
        }
        if (Time.time < until) {
            return true;
        }
        // Expired entries are removed lazily, on the first check after they lapse.
        GraceUntil.Remove(id);
        return false;
    }
}

internal sealed class DepositBeltReachMarker : MonoBehaviour {
}

/// <summary>
/// Server-authoritative pickup sensor. Every tenth of a second it looks for
/// depositable held items around the grown trigger and hands each one to the
/// machine's vanilla trigger handler, honoring the badge grace window.
/// </summary>
internal sealed class DepositBeltMagnet : MonoBehaviour {
    /// <summary>
    /// Static and shared by every magnet; it is looked up again in each Awake.
    /// </summary>
    private static System.Reflection.MethodInfo? _handleTrigger;
    /// <summary>
    /// One buffer is shared by all magnets and read fully before the next query. Any hits beyond 32
    /// are not seen on that scan.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[32];
    private DepositMachine? _machine;
    private Collider? _trigger;
    private float _nextScan;

    private void Awake() {
        _machine = GetComponentInParent<DepositMachine>();
        _trigger = GetComponent<Collider>();
        _handleTrigger = AccessTools.Method(typeof(DepositMachine), "HandleTriggerEnter");
    }

    private void Update() {
        // Runs on the server only, because pickup and crediting are server-side.
        if (!Mirror.NetworkServer.active || _machine == null
            || _trigger == null || _handleTrigger == null || Time.time < _nextScan) {
            return;
        }
        _nextScan = Time.time + 0.1f;

        Bounds bounds = _trigger.bounds;
        // Covers the larger horizontal half-extent plus 0.10 m. For extents x 1.5 and z 0.8 the
        // radius is 1.6 m.
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.10f;
        // ~0 queries every layer, and Collide includes trigger colliders.
        int count = Physics.OverlapSphereNonAlloc(bounds.center, radius, Hits, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++) {
            Collider? collider = Hits[i];
            if (collider == null || collider.GetComponentInParent<HeldItem>() is not IDepositable) {
                continue;
            }
            // The flag is static. It is saved and restored so that a value set by outer code
            // survives this call.
            bool previous = DepositMachine.AcceptWithoutBadge;
            bool grace = !DepositBeltReach.HasBadge(_machine) && DepositBeltReach.BadgeGraceActive(_machine);
            if (grace) {
                DepositMachine.AcceptWithoutBadge = true;
            }
            try {
                // The vanilla handler owns holder ownership, item shrink, and
                // splitting one visual bundle into credited grid cells.
                _handleTrigger!.Invoke(_machine, new object[] { collider });
            } finally {
                DepositMachine.AcceptWithoutBadge = previous;
            }
        }
    }
}

/// <summary>
/// Expands the pickup trigger when the deposit machine is enabled, provided
/// the feature switch is on.
/// </summary>
[HarmonyPatch(typeof(DepositMachine), "OnEnable")]
internal static class DepositBeltReachPatch {
    [HarmonyPostfix]
    private static void Postfix(DepositMachine __instance) {
        DepositBeltReach.Apply(__instance);
    }
}

[HarmonyPatch(typeof(DepositMachine), "ServerOnBadgeChanged")]
internal static class DepositBadgeGracePatch {
    [HarmonyPostfix]
    private static void Postfix(DepositMachine __instance) {
        DepositBeltReach.OnBadgeChanged(__instance);
    }
}

[HarmonyPatch(typeof(DepositMachine), "HandleTriggerEnter")]
internal static class DepositBadgeGraceTriggerPatch {
    [HarmonyPrefix]
    private static bool Prefix(DepositMachine __instance, out bool __state) {
        // __state carries the prior flag to the postfix, which always puts it back.
        __state = DepositMachine.AcceptWithoutBadge;
        if (Mirror.NetworkServer.active && __instance != null
            && DepositBeltReach.BadgeGraceActive(__instance)
            && !DepositBeltReach.HasBadge(__instance)) {
            DepositMachine.AcceptWithoutBadge = true;
        }
        // Returning true always lets the vanilla handler run.
        return true;
    }

    [HarmonyPostfix]
    private static void Postfix(bool __state) {
        DepositMachine.AcceptWithoutBadge = __state;
    }
}
