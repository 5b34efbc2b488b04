/*
 * Supplies display text for the added overtime content, plus a card-reader interactable for paying
 * to bypass an active containment warning. The localization postfix replaces the game's result for
 * a fixed set of keys and leaves every other key as the game returned it. The bypass prompt and
 * the reader label both take their price from PuzzleBypassFlow, keyed on the warning director's
 * SolvesThisCycle, and fall back to idle text when no warning is active. PuzzleBypassReader sends
 * a PuzzleBypassMessage when used, plays the holder's badge into a BadgeReader proxy and keeps
 * that proxy's display switched on. The toolbox hint waypoint is frozen while EndingProps
 * suppresses it, and a probe logs the first few reader destructions.
 */
using System;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// The overload is picked by its (string, System.Random, string) signature. As a postfix it
    /// runs after the game's lookup, so a matching key overwrites whatever the game produced,
    /// including any fallback for a key it does not know.
    /// </summary>
    [HarmonyPatch(typeof(LocalizationManager), "GetText", new[] { typeof(string), typeof(System.Random), typeof(string) })]
    internal static class LocalizationOvertimePatch
    {
        [HarmonyPostfix]
        private static void Postfix(string key, ref string __result)
        {
            if (key == "PA_OvertimeApproved")
            {
                __result = "OVERTIME APPLICATION APPROVED";
                return;
            }

            if (key == "Shop_Catalog_Overtime")
            {
                __result = "OVERTIME";
                return;
            }

            if (key == "Shop_Catalog_Overtime2")
            {
                __result = "OVERTIME²";
                return;
            }

            if (key == "Shop_Catalog_Overtime3")
            {
                __result = "OVERTIME³";
                return;
            }

            if (key == "Shop_Catalog_Lifetime")
            {
                __result = "LIFETIME";
                return;
            }

            if (key == "Info_MiningRig")
            {
                __result = "Wrench-serviceable mining rig";
                return;
            }

            if (key == "WorkOrder_OvertimeShells")
            {
                __result = "Deposit 100 egg shells";
                return;
            }

            if (key == "WorkOrder_OvertimeTissue")
            {
                __result = "Deposit 100 tissue";
                return;
            }

            if (key == "WorkOrder_Overtime2Bone")
            {
                __result = "Deposit $3,250 of bone";
                return;
            }

            if (key == "WorkOrder_Overtime2Grubs")
            {
                __result = "Shred 12 parasites";
                return;
            }

            if (key == "WorkOrder_Overtime3Calcium")
            {
                __result = "Shred $7,000 of calcium";
                return;
            }

            if (key == "WorkOrder_Overtime3Crystals")
            {
                __result = "Find 60 crystal deposits";
                return;
            }

            if (key == "WorkOrder_LifetimeGold")
            {
                __result = "Deposit $1,450 of gold";
                return;
            }

            if (key == "WorkOrder_LifetimeBreach")
            {
                __result = "Breach the containment plating";
                return;
            }

            // This key is relabelled only after game over, which is the same state in which the
            // menu-exit patches reroute leaving.
            if (key == "Menu_LeaveGame" && GameEndController.IsGameOver)
            {
                __result = "RETURN TO WORK";
                return;
            }

            if (key == "Prompt_PuzzleBypass")
            {
                CreatureWarningDirector director = CreatureWarningDirector.instance;
                if (director != null && director.WarningActive)
                {
                    // The price is in cents and shown as whole dollars by integer division. For
                    // example, 12,345 cents displays as $123, and any cents are dropped.
                    int cents = PuzzleBypassFlow.PriceCentsForStep(director.SolvesThisCycle);
                    __result = string.Format("BYPASS CONTAINMENT — ${0}", cents / 100);
                }
                else
                {
                    __result = "BYPASS CONTAINMENT";
                }

                return;
            }

            if (key == "Reason_PuzzleBypass")
            {
                __result = "Containment bypass";
                return;
            }

            if (key == "Tip_PuzzleBypass_Ok")
            {
                __result = "Containment bypassed.";
                return;
            }

            if (key == "Tip_PuzzleBypass_NoWarning")
            {
                __result = "No active containment to bypass.";
                return;
            }

            if (key == "Tip_PuzzleBypass_Funds")
            {
                __result = "Not enough money for the bypass.";
                return;
            }

            if (key == "Tip_PuzzleBypass_Far")
            {
                __result = "Get closer to the card reader.";
            }
        }
    }

    [HarmonyPatch(typeof(ToolboxHintWaypoint), "Update")]
    internal static class ToolboxHintWaypointUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returning false skips the waypoint's Update entirely while suppression is on, so the
            // waypoint stays as it was last updated.
            return !EndingProps.ToolboxHintSuppressed;
        }
    }

    /// <summary>
    /// _readerProxy is the BadgeReader whose display this class holds on. _insertedBadge and
    /// _badgeReturnAt track a badge waiting to be returned, in scaled time. _boughtUntil ends the
    /// purchased label, in unscaled time. _nextRefresh throttles label updates, and _syncingDisplay
    /// guards against re-entry.
    /// </summary>
    internal sealed class PuzzleBypassReader : Interactable
    {
        private TMP_Text _label;
        private BadgeReader _readerProxy;
        private IdBadge _insertedBadge;
        private float _badgeReturnAt;
        private float _boughtUntil;
        private float _nextRefresh;
        private bool _syncingDisplay;

        /// <summary>
        /// Must be called before use. Without it _label stays null, so Refresh does nothing, and
        /// the proxy's display is never held on. The handler is subscribed before SetDisplayState,
        /// so a change raised by that call is already observed.
        /// </summary>
        internal void Init(TMP_Text label, BadgeReader readerProxy)
        {
            _label = label;
            _readerProxy = readerProxy;
            if (_readerProxy != null)
            {
                _readerProxy.OnDisplayStateChanged += OnDisplayToggled;
                _readerProxy.SetDisplayState(true);
            }

            Refresh(true);
        }

        /// <summary>
        /// Unsubscribing stops the proxy from calling into this reader after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_readerProxy != null)
            {
                _readerProxy.OnDisplayStateChanged -= OnDisplayToggled;
            }
        }

        /// <summary>
        /// Any attempt to switch the proxy display off is undone at once. The flag is set before
        /// SetDisplayState(true) because that call may raise this event again; the nested call then
        /// returns immediately instead of recursing. The finally block clears the flag even if
        /// Refresh throws.
        /// </summary>
        private void OnDisplayToggled(bool on)
        {
            if (_syncingDisplay || _readerProxy == null)
            {
                return;
            }

            _syncingDisplay = true;
            try
            {
                if (!on)
                {
                    _readerProxy.SetDisplayState(true);
                }

                Refresh(true);
            }
            finally
            {
                _syncingDisplay = false;
            }
        }

        public override string PromptKey
        {
            get { return "Prompt_PuzzleBypass"; }
        }

        /// <summary>
        /// Only the active warning is checked here. Price, funds and distance are not checked at
        /// this point.
        /// </summary>
        public override bool CanInteract(PlayerItemHolder holder)
        {
            CreatureWarningDirector director = CreatureWarningDirector.instance;
            return director != null && director.WarningActive;
        }

        public override void Interact(PlayerItemHolder holder)
        {
            // The message is sent as a default value with no fields set, and only while a client
            // connection is active. The badge animation below runs whether or not it was sent.
            if (NetworkClient.active)
            {
                NetworkClient.Send(default(PuzzleBypassMessage));
            }

            IdBadge badge = holder != null ? holder.Badge : null;
            if (badge != null && _readerProxy != null)
            {
                _insertedBadge = badge;
                badge.InsertIntoReader(_readerProxy);
                // The return time is in scaled time and is never sooner than 1.4 s. For example,
                // an InsertDuration of 1 s gives max(1.4, 1.8) = 1.8 s, while 0.3 s gives 1.4 s.
                _badgeReturnAt = Time.time + Mathf.Max(1.4f, badge.InsertDuration + 0.8f);
            }
        }

        /// <summary>
        /// Shows PURCHASED for 4 s of unscaled time. With a proxy, the redraw is left to
        /// SetDisplayState and the next throttled Update. Without one, the label is refreshed
        /// directly.
        /// </summary>
        internal void ShowPurchased()
        {
            _boughtUntil = Time.unscaledTime + 4f;
            if (_readerProxy != null)
            {
                _readerProxy.SetDisplayState(true);
            }
            else
            {
                Refresh(true);
            }
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            // The badge return is checked every frame, before the throttle below, so it is not
            // delayed by up to 0.2 s.
            if (_badgeReturnAt > 0f && Time.time >= _badgeReturnAt)
            {
                _badgeReturnAt = 0f;
                if (_insertedBadge != null)
                {
                    _insertedBadge.ReturnFromReader();
                    _insertedBadge = null;
                }
            }

            if (now < _nextRefresh)
            {
                return;
            }

            // The label refreshes at most every 0.2 s of unscaled time, so it keeps updating when
            // timeScale is zero.
            _nextRefresh = now + 0.2f;
            // An expired purchase window is reset to zero, so the "> 0" test treats it as inactive
            // until ShowPurchased runs again.
            if (_boughtUntil > 0f && now >= _boughtUntil)
            {
                _boughtUntil = 0f;
            }

            Refresh(false);
        }

        private void Refresh(bool force)
        {
            if (_label == null)
            {
                return;
            }

            CreatureWarningDirector director = CreatureWarningDirector.instance;
            bool recent = _boughtUntil > Time.unscaledTime;
            bool warning = director != null && director.WarningActive;
            string next;
            // Priority order: a recent purchase beats an active warning, and an active warning
            // beats idle.
            if (recent)
            {
                next = "PURCHASED";
            }
            else if (warning)
            {
                int cents = PuzzleBypassFlow.PriceCentsForStep(director.SolvesThisCycle);
                // "N0" adds thousands separators in the current culture. For example, 150,000
                // cents prints as "1,500" under an English culture.
                next = "AUTO-SEDATE\n$" + (cents / 100).ToString("N0");
            }
            else
            {
                next = "AUTO-SEDATE\nIDLE";
            }

            // Text is reassigned only when it differs, unless forced. The colour, by contrast, is
            // set on every refresh.
            if (force || _label.text != next)
            {
                _label.text = next;
            }

            _label.color = recent ? new Color(0.75f, 1f, 0.8f) : Color.white;
        }
    }

    /// <summary>
    /// A diagnostic component. The counter is static, so all probes share it and only the first
    /// three destructions are logged in total.
    /// </summary>
    internal sealed class PuzzleBypassReaderProbe : MonoBehaviour
    {
        private static int _reports;

        private void OnDestroy()
        {
            if (_reports >= 3)
            {
                return;
            }

            _reports++;
            // this != null uses Unity's overloaded equality, which treats a destroyed object as
            // null. In that case the position is replaced with "?".
            EggstendedPlayPlugin.Log?.LogWarning("[Bypass] reader destroyed at " + (this != null ? transform.position.ToString() : "?") + "\n" + Environment.StackTrace);
        }
    }
}
