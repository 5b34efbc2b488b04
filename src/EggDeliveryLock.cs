/*
 * Holds world events while the egg is delivered. Begin sets the shared Active flag and starts a
 * realtime timeout coroutine, and Release, ResetForScene or the timeout clears it. Each of these
 * bumps a generation counter so that an older coroutine waking later does nothing. Harmony
 * prefixes skip EventDirector.Update and the hat delivery while Active, and a postfix on Finish
 * releases the lock only when the intro's cargo is the egg root.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CrackEggstendedPlay;

/// <summary>
/// While the egg is being delivered, the event director and the party hat
/// delivery are held until the delivery finishes or a timeout passes.
/// </summary>
internal static class EggDeliveryLock {
    private const float MaxSeconds = 120f;
    private static int _generation;

    internal static bool Active { get; private set; }

    internal static void Begin(string reason) {
        bool wasActive = Active;
        Active = true;
        // A repeated Begin makes the earlier coroutine's generation stale, so only the newest
        // timeout can clear. For example, calls at 0 s and 60 s time out at 180 s.
        int generation = ++_generation;
        if (EggstendedPlayPlugin.Instance != null) {
            // Without the plugin instance no timeout runs, so only Release or ResetForScene clears
            // the flag.
            EggstendedPlayPlugin.Instance.StartCoroutine(ClearAfter(generation, MaxSeconds));
        }
        if (!wasActive) {
            EggstendedPlayPlugin.Log?.LogInfo($"[Egg] delivery interlock engaged ({reason}); world events held.");
        }
    }

    internal static void Release(string reason) {
        if (!Active) {
            return;
        }
        Active = false;
        _generation++;
        EggstendedPlayPlugin.Log?.LogInfo($"[Egg] delivery interlock released ({reason}).");
    }

    internal static void ResetForScene() {
        Active = false;
        _generation++;
    }

    private static IEnumerator ClearAfter(int generation, float seconds) {
        // A realtime wait, so pausing or time scale does not stretch the timeout.
        yield return new WaitForSecondsRealtime(seconds);
        if (!Active || generation != _generation) {
            yield break;
        }
        Active = false;
        _generation++;
        EggstendedPlayPlugin.Log?
            .LogWarning($"[Egg] delivery interlock timed out after {seconds:0} s; world events resumed.");
    }
}

[HarmonyPatch(typeof(EventDirector), "Update")]
internal static class EventDirectorUpdateDuringDeliveryPatch {
    [HarmonyPrefix]
    private static bool Prefix() {
        // Returning false skips the director's whole Update on every frame while the lock is held.
        return !EggDeliveryLock.Active;
    }
}

[HarmonyPatch(typeof(EggClawIntro), "PlayHatDelivery")]
internal static class EggClawIntroHatDeliveryPatch {
    [HarmonyPrefix]
    private static bool Prefix() {
        if (!EggDeliveryLock.Active) {
            return true;
        }
        EggstendedPlayPlugin.Log?.LogWarning("[Egg] suppressed the party hat delivery while the egg is being placed.");
        return false;
    }
}

[HarmonyPatch(typeof(EggClawIntro), "Finish")]
internal static class EggClawIntroFinishPatch {
    [HarmonyPostfix]
    private static void Postfix(EggClawIntro __instance) {
        if (__instance == null) {
            return;
        }
        var cargoField = AccessTools.Field(typeof(EggClawIntro), "_cargo");
        var eggRootField = AccessTools.Field(typeof(EggClawIntro), "_eggRoot");
        // Other cargo leaves the lock engaged until the timeout.
        if (cargoField?.GetValue(__instance) is Transform cargo
            && eggRootField?.GetValue(__instance) is Transform eggRoot
            && eggRoot != null
            && cargo == eggRoot) {
            EggDeliveryLock.Release("egg delivery finished");
        }
    }
}
