/*
 * Tests the overtime shop: four extra catalogs appended to every shop on wake, the unlock console
 * command, the overtime work-order steps, and the config switch that turns all of it off. Most
 * tests start with Game.NewLevel for a fresh scene, and they read private game fields by name
 * through Harmony's Traverse. Tests that change shared state (catalog flags, the ShopEnabled
 * config, a save slot) undo it in finally blocks or a using scope, so later tests see the default
 * setup again.
 */
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public sealed class ShopTests
    {
        /// <summary>
        /// Order matters: tests compare this sequence with the catalogs appended after the game's
        /// own six.
        /// </summary>
        private static readonly string[] Overtime =
            { "Shop_Catalog_Overtime", "Shop_Catalog_Overtime2", "Shop_Catalog_Overtime3", "Shop_Catalog_Lifetime" };

        /// <summary>
        /// The field is looked up by its string name, so a renamed game field shows up only when
        /// the test runs.
        /// </summary>
        private static T Get<T>(object target, string field) => Traverse.Create(target).Field(field).GetValue<T>();

        private static ShopCatalog[] Catalogs(ShopApp app) => Get<ShopCatalog[]>(app, "catalogs");

        /// <summary>The deposit machine, with a badge in its reader.</summary>
        private static DepositMachine BadgedMachine()
        {
            // The later deposit tests drop buckets onto this machine's belt, so its reader must
            // hold a badge before any drop.
            var machine = Object.FindAnyObjectByType<DepositMachine>();
            Get<BadgeReader>(machine, "badgeReader").SetBadge(true);
            return machine;
        }

        /// <summary>A point on the deposit machine's belt.</summary>
        private static readonly Vector3 Belt = new Vector3(10f, 0.5f, 1f);

        // The level's shop and shop state wake with the four locked overtime catalogs.
        [Fact]
        public void ShopAwakeAppendsFourLockedCatalogsAndScrollsTheSidebar()
        {
            Game.NewLevel();
            var app = Object.FindAnyObjectByType<ShopApp>();
            ShopCatalog[] catalogs = Catalogs(app);
            // Ten is the game's six catalogs plus the four overtime ones, which Skip(6) then
            // isolates.
            Assert.Equal(10, catalogs.Length);
            Assert.Equal(Overtime, catalogs.Skip(6).Select(c => c.catalogName));
            Assert.All(catalogs.Skip(6), c => Assert.False(c.unlockedFromStart));
            Assert.Empty(app.UnlockedCatalogs.Intersect(Overtime));
            // The state manager must hold the same extended catalog list, not the game's original
            // six.
            Assert.Equal(catalogs, Object.FindAnyObjectByType<ShopStateManager>().Catalogs);

            ToolTierList tiers = Resources.Load<ToolTierList>("Incremental/ToolTiers");
            ShopItemData rig = catalogs[6].items.Single(i => i.name == "ShopItem_Overtime_rig");
            // A rig costs twice its tier price, so a tier priceCents of 500 gives a price of 1000.
            Assert.Equal(2 * tiers.tiers.Single(t => t.key == "rig").priceCents, rig.price);
            Assert.NotNull(rig.spawnPrefab.GetComponent<MiningRig>());
            // Index 9 is the fourth appended catalog, Shop_Catalog_Lifetime.
            ShopItemData dynamite = catalogs[9].items.Single(i => i.name == "ShopItem_Overtime_dynamite3");
            Assert.Equal(2, dynamite.maxPurchases);
            Assert.True(dynamite.resetDaily);

            var list = Get<RectTransform>(app, "catalogListContainer");
            ScrollRect scroll = list.parent.GetComponent<ScrollRect>();
            Assert.Same(list, scroll.content);
            // A width delta of zero and ten children show the sidebar list sits inside a
            // ScrollRect and holds one button per catalog; button 6, the first overtime one, stays
            // disabled while locked.
            Assert.Equal(0f, list.sizeDelta.x);
            Assert.Equal(10, list.childCount);
            Assert.False(list.GetChild(6).GetComponent<Button>().interactable);
        }

        // EGG UNLOCK SHOP opens the overtime catalogs in every shop.
        [Fact]
        public void UnlockShopCommandUnlocksTheCatalogsInEveryShop()
        {
            Game.NewLevel();
            // A second shop is created at run time, so the command must reach more than the
            // level's own shop; created empty, it wakes with only the four overtime catalogs.
            var second = new GameObject("ShopApp2", typeof(ShopApp)).GetComponent<ShopApp>();
            var first = Object.FindObjectsByType<ShopApp>(FindObjectsSortMode.None).Single(a => a != second);
            // DOUBLESHIFT is typed before the EGG command, as in the disabled-shop test.
            Game.Type("DOUBLESHIFT");
            try
            {
                Assert.Contains("OVERTIME catalog unlocked.", Game.Type("EGG UNLOCK SHOP"));
                Assert.Equal(Overtime, second.UnlockedCatalogs);
                Assert.Equal(7, first.UnlockedCatalogs.Count);
                // Button 9, the Lifetime catalog, becomes clickable in the level's shop as well.
                Assert.True(Get<RectTransform>(first, "catalogListContainer").GetChild(9).GetComponent<Button>().interactable);
            }
            finally
            {
                // Clears the flag the unlock set, so later tests that expect locked overtime
                // catalogs are not affected.
                foreach (ShopCatalog c in Catalogs(second)) c.unlockedFromStart = false;
            }
        }

        // The overtime hatch starts the orders; belt deposits fill them; a save and a load keep them.
        [Fact]
        public void HatchBeginsWorkOrdersThatDepositsFillAndLoadsKeep()
        {
            // The toss and the save write a slot of this test's own.
            using var slot = new PrivateSlot();
            Game.NewLevel();
            Game.NewLevel();
            var tasks = DailyTaskManager.instance;
            string[] keys = Get<WorkOrderTrack>(tasks, "_track").steps.Select(s => s.descriptionKey).ToArray();
            // The extended track has 11 steps, each with a distinct key, since saves name the
            // current step by its key.
            Assert.Equal(11, keys.Length);
            Assert.Equal(keys.Length, keys.Distinct().Count());

            Game.Toss();
            // The toss replaces the task manager, so the instance is fetched again.
            tasks = DailyTaskManager.instance;
            Assert.NotEqual("WorkOrder_OvertimeShells", tasks.CurrentStep?.descriptionKey);
            BreakManager.instance.StartWork();
            // The overtime order begins only when work starts through the break manager, not on
            // the toss.
            Assert.Equal("WorkOrder_OvertimeShells", tasks.CurrentStep.descriptionKey);
            Assert.Equal(100, tasks.StepTarget);

            // The game's own Deliver report is skipped, so the bucket counts once.
            DepositMachine machine = BadgedMachine();
            Game.DropBucket(ResourceType.Shell, 60, Belt);
            // Progress is the bucket's unit count, 60, and not double that.
            Assert.Equal(60, tasks.Progress);
            Game.DropBucket(ResourceType.Shell, 60, Belt);
            Assert.Contains("WorkOrder_OvertimeShells", tasks.Completed);
            // The second 60 brings the total to 120, past the target of 100, so the step completes
            // and the next starts from zero.
            Assert.Equal("WorkOrder_OvertimeTissue", tasks.CurrentStep.descriptionKey);
            Game.DropBucket(ResourceType.Meat, 30, Belt);
            Assert.Equal(30, tasks.Progress);
            // A paying item that is no bucket brings no units; the last bucket is not counted again.
            machine.CalculatePayout(Object.FindAnyObjectByType<TerrainSpike>());
            machine.AwardDeposit(50, 0, "Player", ResourceType.Meat, true, 1f);
            // Progress stays at 30, the Meat bucket from before.
            Assert.Equal(30, tasks.Progress);

            SaveManager.Instance.Save();
            Game.NewLevel();
            SaveManager.Instance.LoadCheckpoint();
            // Running the host for half a second lets the loaded checkpoint take effect before the
            // manager is fetched again.
            Host.Run(0.5f);
            tasks = DailyTaskManager.instance;
            Assert.Equal("WorkOrder_OvertimeTissue", tasks.CurrentStep.descriptionKey);
            Assert.Equal(30, tasks.Progress);
            Assert.Equal(100, tasks.StepTarget);
        }

        // A shop that already holds a catalog of the same name gets only the others.
        [Fact]
        public void ShopWithACatalogAlreadyPresentGetsOnlyTheMissingOnes()
        {
            Game.NewLevel();
            var go = new GameObject("ShopApp2");
            // The object starts inactive so the catalogs field can be set before ShopApp wakes on
            // activation.
            go.SetActive(false);
            ShopApp app = go.AddComponent<ShopApp>();
            var own = ScriptableObject.CreateInstance<ShopCatalog>();
            own.catalogName = "Shop_Catalog_Overtime2";
            Traverse.Create(app).Field("catalogs").SetValue(new[] { own });
            go.SetActive(true);
            ShopCatalog[] catalogs = Catalogs(app);
            // Four, not five: the shop's own Overtime2 is kept, and only the three missing
            // catalogs are added.
            Assert.Equal(4, catalogs.Length);
            Assert.Same(own, catalogs.Single(c => c.catalogName == "Shop_Catalog_Overtime2"));
        }

        // [Shop] Enabled = false: the game's six catalogs, and EGG UNLOCK SHOP refuses.
        [Fact]
        public void DisabledShopKeepsTheGamesSixCatalogs()
        {
            var enabled = Game.Config<bool>("ShopEnabled");
            // The config value is shared by every test, so the finally block restores it and
            // builds a new level with the shop enabled.
            enabled.Value = false;
            try
            {
                Game.NewLevel();
                Assert.Equal(6, Catalogs(Object.FindAnyObjectByType<ShopApp>()).Length);
                Assert.Equal(6, Object.FindAnyObjectByType<ShopStateManager>().Catalogs.Length);
                Game.Type("DOUBLESHIFT");
                Assert.Contains("OVERTIME catalog is disabled in the config.", Game.Type("EGG UNLOCK SHOP"));
            }
            finally
            {
                enabled.Value = true;
                Game.NewLevel();
            }
        }

        // A save on an overtime step loaded before the steps are in the track is applied once they are.
        [Fact]
        public void SavedStepNotInTheTrackYetIsRestoredAfterInstall()
        {
            Game.NewLevel();
            WorkOrderTrack track = Get<WorkOrderTrack>(DailyTaskManager.instance, "_track");
            // The track is cut to three steps, so the saved index 4 and key
            // WorkOrder_OvertimeTissue point past its end.
            track.steps = track.steps.Take(3).ToArray();
            DailyTaskManager.instance.LoadSaveData(new DailyTaskSaveData
                { stepIndex = 4, stepProgress = 40, stepTarget = 100, stepKey = "WorkOrder_OvertimeTissue" });
            Assert.True(Game.Logged("saved step 'WorkOrder_OvertimeTissue' is not in the current track yet"));
            // The unmatched save is held back, not applied to a wrong step, so no step is current.
            Assert.Null(DailyTaskManager.instance.CurrentStep);

            Game.NewLevel();
            var tasks = DailyTaskManager.instance;
            // The same track object is refilled to 11 steps in place, and the held-back save is
            // then applied by key, restoring progress 40.
            Assert.Equal(11, track.steps.Length);
            Assert.Equal("WorkOrder_OvertimeTissue", tasks.CurrentStep.descriptionKey);
            Assert.Equal(40, tasks.Progress);
        }

        // A deposit of another resource is paid but leaves the overtime order where it was.
        [Fact]
        public void DepositOfAnotherResourceLeavesTheOrder()
        {
            Game.NewLevel();
            var tasks = DailyTaskManager.instance;
            tasks.LoadSaveData(new DailyTaskSaveData { stepIndex = 3, stepProgress = 10, stepTarget = 100, stepKey = "WorkOrder_OvertimeShells" });
            DepositMachine machine = BadgedMachine();
            Game.DropBucket(ResourceType.Bone, 40, Belt);
            // The Bone deposit is still recorded, but the Shells order keeps its loaded progress
            // of 10.
            Assert.Equal(ResourceType.Bone, machine.Deposits.Last().resource);
            Assert.Equal("WorkOrder_OvertimeShells", tasks.CurrentStep.descriptionKey);
            Assert.Equal(10, tasks.Progress);
        }
    }
}
