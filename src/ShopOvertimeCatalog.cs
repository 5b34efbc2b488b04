/*
 * Builds four extra shop catalogs from the game's incremental tool tier list, caches them, and
 * adds them to the shop app and shop state through Harmony patches on their Awake methods.
 * EnsureAll loads the tier asset, turns named tiers into shop items (registering each prefab with
 * Mirror's client prefab table), and drops catalogs whose items all failed to resolve. The
 * catalogs start locked; ForceUnlock sets their unlock flag and reruns the shop's private unlock
 * pass on each ShopApp it finds. A third patch wraps the catalog sidebar in a vertical ScrollRect
 * after it is built, so the added buttons still fit. When the config switch is off, EnsureAll and
 * ForceUnlock return early and nothing is added.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// Extra shop catalogs built from the incremental tool tiers.
    /// </summary>
    internal static class ShopOvertimeCatalog
    {
        /// <summary>
        /// These keys become each catalog's catalogName, which HasCatalog compares to avoid adding
        /// the same catalog twice.
        /// </summary>
        internal const string OvertimeKey = "Shop_Catalog_Overtime";
        internal const string Overtime2Key = "Shop_Catalog_Overtime2";
        internal const string Overtime3Key = "Shop_Catalog_Overtime3";
        internal const string LifetimeKey = "Shop_Catalog_Lifetime";

        /// <summary>
        /// Cached result of EnsureAll. It stays null until at least one catalog builds, so a failed
        /// attempt is retried on the next call. The same instances go into both the ShopApp and
        /// ShopStateManager arrays, so a flag changed here is seen through both.
        /// </summary>
        private static ShopCatalog[] _catalogs;
        /// <summary>
        /// Name-to-sprite index built on the first FindSprite call; when several sprites share a
        /// name, the first one found is kept.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;
        /// <summary>
        /// Keeps the catalog summary from being logged more than once.
        /// </summary>
        private static bool _logged;

        internal static ShopCatalog[] All => _catalogs;
        /// <summary>
        /// The first surviving catalog: Overtime when any of its tiers exist, otherwise whichever
        /// catalog comes first after the nulls are removed.
        /// </summary>
        internal static ShopCatalog Catalog => _catalogs != null && _catalogs.Length > 0 ? _catalogs[0] : null;

        /// <summary>
        /// A config entry that is still null counts as enabled.
        /// </summary>
        internal static bool Enabled => EggstendedPlayPlugin.ShopEnabled == null
            || EggstendedPlayPlugin.ShopEnabled.Value;

        internal static ShopCatalog[] EnsureAll()
        {
            if (!Enabled)
                return null;
            if (_catalogs != null)
                return _catalogs;

            // If the asset or its tier array is missing, this returns null without caching, so the
            // load is tried again on the next call.
            var tiers = Resources.Load<ToolTierList>("Incremental/ToolTiers");
            if (tiers == null || tiers.tiers == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Shop] Incremental/ToolTiers not found; Overtime catalogs skipped.");
                return null;
            }

            var list = new List<ShopCatalog>(4);

            // A tier missing from the list gives a null item, and Build filters it out, so a
            // catalog can end up with fewer than its listed items.
            list.Add(Build("Overtime", OvertimeKey, new[]
            {
                TierItem(tiers, "thumper2",  "Item_Thumper_Tier2_Name",  "Icon_Thumper_Tier2"),
                TierItem(tiers, "grab1",     "Item_Grab_Tier1_Name",     "Icon_Grab_Tier1"),
                RigItem(tiers, "rig",        "Item_MiningRig_Name",      "Icon_MiningRig_Tier1"),
            }));
            list.Add(Build("Overtime2", Overtime2Key, new[]
            {
                TierItem(tiers, "thumper3",  "Item_Thumper_Tier3_Name",  "Icon_Thumper_Tier3"),
                TierItem(tiers, "grab2",     "Item_Grab_Tier2_Name",     "Icon_Grab_Tier2"),
                RigItem(tiers, "rig2",       "Item_MiningRig2_Name",     "Icon_MiningRig_Tier2"),
            }));
            list.Add(Build("Overtime3", Overtime3Key, new[]
            {
                TierItem(tiers, "wrecker1",  "Item_Wrecker_Tier1_Name",  "Icon_Wrecker_Tier1"),
                TierItem(tiers, "melter1",   "Item_Melter_Tier1_Name",   "Icon_Melter_Tier1"),
                RigItem(tiers, "rig3",       "Item_MiningRig3_Name",     "Icon_MiningRig_Tier3"),
            }));
            list.Add(Build("Lifetime", LifetimeKey, new[]
            {
                TierItem(tiers, "wrecker2",           "Item_Wrecker_Tier2_Name",          "Icon_Wrecker_Tier2"),
                TierItem(tiers, "melter2",            "Item_Melter_Tier2_Name",           "Icon_Melter_Tier2"),
                TierItem(tiers, "dynamitelauncher",   "Item_DynamiteLauncher_Name",       "Icon_DynamiteLauncher_Tier1"),
                BulkItem(tiers, "dynamite3",          "Item_Dynamite_Tier3_Name",         "Icon_Dynamite_Tier3", 2),
            }));

            // Build returns null for a catalog with no surviving items; removing those means every
            // cached entry is non-null.
            list.RemoveAll(catalog => catalog == null);
            if (list.Count == 0)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Shop] no Overtime tiers found; catalogs skipped.");
                return null;
            }

            _catalogs = list.ToArray();
            if (!_logged)
            {
                _logged = true;
                for (int c = 0; c < _catalogs.Length; c++)
                {
                    // Prices are held in cents and divided by 100 for the log, so 12345 prints as
                    // $123.45.
                    var items = _catalogs[c].items ?? Array.Empty<ShopItemData>();
                    var names = new List<string>(items.Length);
                    for (int i = 0; i < items.Length; i++)
                        names.Add(
                            items[i].itemName
                            + $" ${items[i].price / 100f:0.00} "
                            + "icon=" + (items[i].icon != null
                                ? items[i].icon.name
                                : "MISSING"));
                    EggstendedPlayPlugin.Log?.LogInfo(
                        "[Shop] " + _catalogs[c].catalogName + " created: "
                        + string.Join(", ", names) + ".");
                }
            }
            return _catalogs;
        }

        /// <summary>
        /// Filters out null items and returns null if none remain, so the caller can drop the whole
        /// catalog.
        /// </summary>
        private static ShopCatalog Build(string name, string key, params ShopItemData[] items)
        {
            var kept = new List<ShopItemData>(items.Length);
            for (int i = 0; i < items.Length; i++)
                if (items[i] != null)
                    kept.Add(items[i]);
            if (kept.Count == 0)
                return null;

            var catalog = ScriptableObject.CreateInstance<ShopCatalog>();
            catalog.name = "ShopCatalog_" + name;
            catalog.catalogName = key;
            catalog.unlockedFromStart = false;          // the activation gate
            catalog.minDailySales = 1;
            catalog.maxDailySales = 1;
            catalog.items = kept.ToArray();
            return catalog;
        }

        private static ShopItemData TierItem(ToolTierList tiers, string tierKey,
            string nameKey, string iconName)
        {
            var tier = FindTier(tiers, tierKey);
            if (tier == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Shop] " + tierKey + " missing from ToolTiers.");
                return null;
            }
            // Registration happens while the item is built, so the prefab is already in Mirror's
            // client prefab table whenever the item is used.
            EnsurePrefabRegistered(tier);
            // Only prefabs that are a MiningRig get the extra EnsureStoryPrefab step.
            if (tier.prefab is MiningRig story)
                StoryMiningRig.EnsureStoryPrefab(story);
            return MakeItem(tier, nameKey, iconName);
        }

        private static ShopItemData RigItem(ToolTierList tiers, string tierKey,
            string nameKey, string iconName)
        {
            var item = TierItem(tiers, tierKey, nameKey, iconName);
            // Rig items cost twice the tier price: a tier priced at 5000 cents sells for 10000.
            if (item != null)
                item.price *= 2;
            return item;
        }

        private static ShopItemData BulkItem(ToolTierList tiers, string tierKey,
            string nameKey, string iconName, int perDay)
        {
            var item = TierItem(tiers, tierKey, nameKey, iconName);
            // Mathf.Max keeps the limit at one or more: perDay 2 gives 2, and 0 or a negative
            // value gives 1.
            if (item != null)
                item.maxPurchases = Mathf.Max(1, perDay);
            return item;
        }

        private static ToolTierList.Tier FindTier(ToolTierList tiers, string key)
        {
            // Linear search returning the first tier whose key matches exactly (ordinal,
            // case-sensitive). EnsureAll has already checked that tiers.tiers is not null.
            for (int i = 0; i < tiers.tiers.Length; i++)
            {
                var tier = tiers.tiers[i];
                if (tier != null && string.Equals(tier.key, key, StringComparison.Ordinal))
                    return tier;
            }
            return null;
        }

        private static ShopItemData MakeItem(ToolTierList.Tier tier,
            string nameKey, string iconName)
        {
            // Each call creates a new ShopItemData, so the price and limit changes made by RigItem
            // and BulkItem touch only this item and never the tier.
            var item = ScriptableObject.CreateInstance<ShopItemData>();
            item.name = "ShopItem_Overtime_" + tier.key;
            item.itemName = nameKey;                // localized at display time
            item.tagline = string.Empty;
            item.footnote = string.Empty;
            item.icon = Icon(tier, iconName);
            item.price = tier.priceCents;
            item.shippingCents = 0;
            // A tier without a prefab gives an item with a null spawnPrefab.
            item.spawnPrefab = tier.prefab != null ? tier.prefab.gameObject : null;
            item.features = Array.Empty<string>();
            // Each item defaults to one purchase that resets daily; BulkItem raises maxPurchases
            // after this returns.
            item.maxPurchases = 1;
            item.resetDaily = true;
            return item;
        }

        /// <summary>Activation: make the gate pass, then refresh the shop's own
        /// unlock pass (UpdateCatalogUnlockStates is private; called through reflection).</summary>
        internal static bool ForceUnlock()
        {
            if (!Enabled)
            {
                EggstendedPlayPlugin.Log?.LogInfo(
                    "[Shop] Overtime catalogs are disabled in the config.");
                return false;
            }
            // This can build the catalogs here if nothing has built them yet.
            var catalogs = EnsureAll();
            if (catalogs == null || catalogs.Length == 0)
                return false;
            // These are the cached instances already placed in the shop arrays, so setting the
            // flag here changes what those arrays hold.
            for (int c = 0; c < catalogs.Length; c++)
                catalogs[c].unlockedFromStart = true;

            // If the method is not found, update is null and the Invoke below does nothing, but
            // the catalogs stay flagged and true is still returned.
            var update = AccessTools.Method(typeof(ShopApp), "UpdateCatalogUnlockStates");
            var shops = UnityEngine.Object.FindObjectsByType<ShopApp>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < shops.Length; i++)
            {
                if (shops[i] == null)
                    continue;
                // Errors are caught per shop, so a failure on one ShopApp does not stop the
                // refresh of the others.
                try { update?.Invoke(shops[i], null); }
                catch (Exception e)
                {
                    EggstendedPlayPlugin.Log?.LogWarning(
                        "[Shop] unlock refresh failed: " + e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Prefer the tier prefab's own icon, then a loaded sprite with the
        /// given icon name, finally tier.icon.
        /// </summary>
        private static Sprite Icon(ToolTierList.Tier tier, string iconName)
        {
            // Sources are tried in order: the prefab's own icon, then a loaded sprite named
            // iconName, and last tier.icon, which may itself be null.
            var prefabIcon = PrefabIcon(tier);
            if (prefabIcon != null)
                return prefabIcon;

            var sprite = FindSprite(iconName);
            return sprite != null ? sprite : tier.icon;
        }

        private static Sprite PrefabIcon(ToolTierList.Tier tier)
        {
            if (tier == null || tier.prefab == null)
                return null;
            // Reads HeldItem's non-public "icon" field straight from the tier prefab.
            return AccessTools.FieldRefAccess<HeldItem, Sprite>("icon")(tier.prefab);
        }

        private static Sprite FindSprite(string iconName)
        {
            if (string.IsNullOrEmpty(iconName))
                return null;
            if (_sprites == null)
            {
                _sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
                // FindObjectsOfTypeAll returns the sprites loaded at this moment. The index is
                // never rebuilt, so sprites loaded later are not found.
                foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (sprite != null && !_sprites.ContainsKey(sprite.name))
                        _sprites[sprite.name] = sprite;
                }
            }
            return _sprites.TryGetValue(iconName, out var hit) ? hit : null;
        }

        private static void EnsurePrefabRegistered(ToolTierList.Tier tier)
        {
            // A tier without a prefab has nothing to register, and an identity-less prefab is only
            // logged.
            if (tier.prefab == null)
                return;
            var identity = tier.prefab.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Shop] " + tier.key + " has no NetworkIdentity.");
                return;
            }
            // Prefabs are keyed by assetId, and the check stops a prefab from being registered
            // twice when several items or shop instances share it.
            if (!NetworkClient.prefabs.ContainsKey(identity.assetId))
                NetworkClient.RegisterPrefab(tier.prefab.gameObject);
        }

        /// <summary>
        /// Matches by catalogName rather than by reference, so a catalog with the same key is never
        /// added again.
        /// </summary>
        private static bool HasCatalog(ShopCatalog[] catalogs, string catalogName)
        {
            if (catalogs == null)
                return false;
            for (int i = 0; i < catalogs.Length; i++)
            {
                if (catalogs[i] != null && catalogs[i].catalogName == catalogName)
                    return true;
            }
            return false;
        }

        internal static void AddCatalogToShopApp(ShopApp app)
        {
            // Reads ShopApp's non-public catalogs array; a null value is treated as empty.
            var field = AccessTools.Field(typeof(ShopApp), "catalogs");
            var current = (field?.GetValue(app) as ShopCatalog[]) ?? Array.Empty<ShopCatalog>();
            var created = EnsureAll();
            if (created == null)
                return;
            // The new catalogs go after the existing ones, so the game's own catalogs keep their
            // order.
            var list = new List<ShopCatalog>(current);
            bool added = false;
            for (int i = 0; i < created.Length; i++)
            {
                if (created[i] != null && !HasCatalog(current, created[i].catalogName))
                {
                    list.Add(created[i]);
                    added = true;
                }
            }
            // The array is written back only when something was added, so calling this again
            // leaves the field unchanged.
            if (added)
                field.SetValue(app, list.ToArray());
        }

        internal static void AddCatalogToState(ShopStateManager state)
        {
            // Same merge as AddCatalogToShopApp, applied to ShopStateManager's non-public
            // _catalogs array.
            var field = AccessTools.Field(typeof(ShopStateManager), "_catalogs");
            var current = (field?.GetValue(state) as ShopCatalog[]) ?? Array.Empty<ShopCatalog>();
            var created = EnsureAll();
            if (created == null)
                return;
            var list = new List<ShopCatalog>(current);
            bool added = false;
            for (int i = 0; i < created.Length; i++)
            {
                if (created[i] != null && !HasCatalog(current, created[i].catalogName))
                {
                    list.Add(created[i]);
                    added = true;
                }
            }
            if (added)
                field.SetValue(state, list.ToArray());
        }

        // Extra sidebar buttons can outgrow the panel; wrap the list in a scrollable viewport.
        internal static void MakeScrollable(ShopApp app)
        {
            // Any exception during the rebuild is logged as a warning instead of being thrown to
            // BuildCatalogSidebar's caller.
            try
            {
                var container = AccessTools.Field(typeof(ShopApp), "catalogListContainer")?
                    .GetValue(app) as RectTransform;
                // Once the ScrollRect exists on the viewport, the viewport is the container's
                // parent, so a second call returns here and the wrap is done only once.
                if (container == null
                    || container.parent == null
                    || container.parent.GetComponent<ScrollRect>() != null)
                    return;
                var parent = container.parent as RectTransform;
                if (parent == null)
                    return;

                // The viewport copies the container's old rect so it takes the list's place in the
                // layout, and RectMask2D clips the buttons that scroll outside it.
                var viewportObj = new GameObject("CatalogScrollViewport",
                    typeof(RectTransform), typeof(RectMask2D));
                var viewport = viewportObj.GetComponent<RectTransform>();
                viewport.SetParent(parent, false);
                viewport.anchorMin = container.anchorMin;
                viewport.anchorMax = container.anchorMax;
                viewport.pivot = container.pivot;
                viewport.anchoredPosition = container.anchoredPosition;
                viewport.sizeDelta = container.sizeDelta;

                // The container is pinned to the viewport's top edge and stretched across its
                // width, so it grows downward from the top.
                container.SetParent(viewport, false);
                container.anchorMin = new Vector2(0f, 1f);
                container.anchorMax = new Vector2(1f, 1f);
                container.pivot = new Vector2(0.5f, 1f);
                container.anchoredPosition = Vector2.zero;
                // With stretched anchors the width offset adds to the viewport's width; zero makes
                // the list exactly as wide as the viewport.
                container.sizeDelta = new Vector2(0f, container.sizeDelta.y);

                // The layout group stacks the buttons, and the ContentSizeFitter sets the
                // container's height to fit them; without that height the ScrollRect would have
                // nothing to scroll.
                if (container.GetComponent<VerticalLayoutGroup>() == null)
                {
                    var layout = container.gameObject.AddComponent<VerticalLayoutGroup>();
                    layout.childControlHeight = true;
                    layout.childControlWidth = true;
                    layout.childForceExpandHeight = false;
                    layout.childForceExpandWidth = true;
                }
                if (container.GetComponent<ContentSizeFitter>() == null)
                    container.gameObject.AddComponent<ContentSizeFitter>()
                        .verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                // Scrolls vertically only, and Clamped stops the content at its ends with no
                // elastic overshoot.
                var scroll = viewportObj.AddComponent<ScrollRect>();
                scroll.viewport = viewport;
                scroll.content = container;
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 30f;
                scroll.inertia = true;
                scroll.decelerationRate = 0.135f;

                EggstendedPlayPlugin.Log?.LogInfo(
                    "[Shop] catalog sidebar is scrollable.");
            }
            catch (Exception e)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Shop] catalog scroll setup failed: " + e.Message);
            }
        }
    }

    /// <summary>Add the Overtime catalogs before Awake runs.</summary>
    [HarmonyPatch(typeof(ShopApp), "Awake")]
    internal static class ShopAppAwakeOvertimePatch
    {
        /// <summary>
        /// As a prefix, this runs before ShopApp.Awake, so Awake already sees the extended catalogs
        /// array.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ShopApp __instance)
        {
            ShopOvertimeCatalog.AddCatalogToShopApp(__instance);
        }
    }

    /// <summary>
    /// Add the Overtime catalogs to the shop state after its Awake.
    /// </summary>
    [HarmonyPatch(typeof(ShopStateManager), "Awake")]
    internal static class ShopStateManagerAwakeOvertimePatch
    {
        /// <summary>
        /// Runs after ShopStateManager.Awake, merging the catalogs into the _catalogs array after
        /// Awake has run.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ShopStateManager __instance)
        {
            ShopOvertimeCatalog.AddCatalogToState(__instance);
        }
    }

    /// <summary>Make the catalog sidebar scrollable once it is built.</summary>
    [HarmonyPatch(typeof(ShopApp), "BuildCatalogSidebar")]
    internal static class ShopAppBuildSidebarPatch
    {
        /// <summary>
        /// Runs after BuildCatalogSidebar so the container it wraps already holds the catalog
        /// buttons.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ShopApp __instance)
        {
            ShopOvertimeCatalog.MakeScrollable(__instance);
        }
    }
}
