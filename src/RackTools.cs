/*
 * Releases every tool slot on tool-rack cargo beds; it runs only on the host and returns how many
 * slots it released. It first calls a ServerDropRackTools method found by reflection on another
 * plugin's type and returns its integer result. If that type or method is missing or the call
 * throws, it scans every CartCargoBed whose own or ancestor name contains "ToolRack" and releases
 * each slot.
 */
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay
{
    internal static class RackTools
    {
        internal static int ServerDropAllRackTools()
        {
            // Clients get 0 and release nothing.
            if (!NetworkServer.active)
            {
                return 0;
            }

            System.Type rackPlugin = HarmonyLib.AccessTools.TypeByName("CrackToolRack.ToolRackPlugin");
            if (rackPlugin != null)
            {
                System.Reflection.MethodInfo helper = HarmonyLib.AccessTools.Method(rackPlugin, "ServerDropRackTools");
                if (helper != null)
                {
                    try
                    {
                        // A result that is not an int counts as 0 dropped.
                        int dropped = helper.Invoke(null, null) is int count ? count : 0;
                        EggstendedPlayPlugin.Log?.LogInfo($"[Overtime] Tool Rack dropped {dropped} slot(s).");
                        return dropped;
                    }
                    catch (System.Exception ex)
                    {
                        EggstendedPlayPlugin.Log?.LogWarning($"[Overtime] Tool Rack helper failed, using fallback: {ex.Message}");
                    }
                }
            }

            int racks = 0;
            int released = 0;

            foreach (CartCargoBed bed in Object.FindObjectsByType<CartCargoBed>(FindObjectsSortMode.None))
            {
                if (bed == null || !LooksLikeRack(bed.transform))
                {
                    continue;
                }
                racks++;
                // Counts every slot index it releases, whether or not that slot held a tool; for
                // example, two racks of 4 slots report 8.
                for (int slot = 0; slot < bed.SlotCount; slot++)
                {
                    bed.ServerReleaseSlot(slot, true);
                    released++;
                }
            }

            if (racks > 0)
            {
                EggstendedPlayPlugin.Log?.LogInfo($"[Overtime] released {released} tool slot(s) across {racks} rack bed(s).");
            }
            else
            {
                EggstendedPlayPlugin.Verbose("[Overtime] no Tool Rack beds found to release.");
            }

            return released;
        }

        /// <summary>
        /// Walks from transform up to the root; for example, a bed under "Cart/ToolRack_A" matches
        /// through its parent's name.
        /// </summary>
        private static bool LooksLikeRack(Transform transform)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current.name.IndexOf("ToolRack", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
