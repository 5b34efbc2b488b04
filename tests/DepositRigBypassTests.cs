/*
 * Drives the deposit machine's belt reach and badge grace, the bought mining rig's wear and wrench
 * repair, the overtime reset's rig detach, and the desk card reader that sells a containment
 * bypass, all in a freshly loaded level. The static lookups search the scene on every access, so
 * they always see the objects of the latest Game.NewLevel. Tests that change a config entry or a
 * static flag put it back in a finally block, because the other classes in the same collection
 * later run in the same loaded game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The shared collection stops xUnit from running these tests in parallel with the egg and
    /// ending tests, which drive the same scene and config.
    /// </summary>
    [Collection("Game")]
    public sealed class DepositRigBypassTests
    {

        private static DepositMachine Machine => UnityEngine.Object.FindAnyObjectByType<DepositMachine>();
        /// <summary>
        /// The pickup area is the BoxCollider on the machine's DepositTrigger child, and its size
        /// is what the reach tests read.
        /// </summary>
        private static BoxCollider PickupTrigger => Machine.GetComponentInChildren<DepositTrigger>().GetComponent<BoxCollider>();
        private static PlayerItemHolder Holder => Player.Local.GetComponent<PlayerItemHolder>();
        private static CreatureWarningDirector Director => CreatureWarningDirector.instance;

        // The machine's OnEnable grows its trigger; a bucket beside the game's own box is taken.
        [Fact]
        public void BeltReachGrowsTheTriggerAndTakesABucketBesideIt()
        {
            Game.NewLevel();
            // Read before any badge goes in, so the 3 by 1 by 3 size comes from loading the level
            // alone.
            Assert.Equal((3f, 1f, 3f), (PickupTrigger.size.x, PickupTrigger.size.y, PickupTrigger.size.z));
            Holder.Badge.InsertIntoReader(Machine.GetComponentInChildren<BadgeReader>());
            // The reach-off test drops at this same point and nothing is taken there, so the Bone
            // deposit here can only come through the grown trigger.
            Bucket bucket = Game.DropBucket(ResourceType.Bone, 5, new Vector3(11.2f, 0.5f, 1f));
            Assert.Equal(ResourceType.Bone, Machine.Deposits.Single().resource);
            // The == comparison uses Unity's overloaded equality, which also treats a destroyed
            // object as null even while the C# reference still exists.
            Assert.True(bucket == null);
        }

        [Fact]
        public void BeltReachOffLeavesTheTriggerAlone()
        {
            ConfigEntry<bool> pickup = Game.Config<bool>("BeltPickupEnabled");
            try
            {
                // Only the load runs with the entry off. The finally turns it back on even if
                // NewLevel throws, and the checks below show the trigger keeps the size chosen at
                // load.
                pickup.Value = false;
                Game.NewLevel();
            }
            finally { pickup.Value = true; }
            Assert.Equal(1f, PickupTrigger.size.x);
            // A single MonoBehaviour on the trigger object means that turning reach off also adds
            // no component there.
            Assert.Single(PickupTrigger.GetComponents<MonoBehaviour>());
            Holder.Badge.InsertIntoReader(Machine.GetComponentInChildren<BadgeReader>());
            Game.DropBucket(ResourceType.Bone, 5, new Vector3(11.2f, 0.5f, 1f));
            Assert.Empty(Machine.Deposits);
        }

        // Deposits go on for BadgeGraceSeconds (30) after the badge comes out, then stop.
        [Fact]
        public void BadgeGraceKeepsTheBeltOpenThenCloses()
        {
            Game.NewLevel();
            Holder.Badge.InsertIntoReader(Machine.GetComponentInChildren<BadgeReader>());
            // Returning the badge stops the belt at once, so the first bucket below is accepted
            // only because of the grace window.
            Holder.Badge.ReturnFromReader();
            Assert.False(Machine.BeltRunning);
            Game.DropBucket(ResourceType.Bone, 5, new Vector3(10f, 0.5f, 1f));
            Assert.Single(Machine.Deposits);
            Assert.Equal(0, Machine.Refused);
            // Run advances past the 30 s of grace. The same drop is then refused, leaving one
            // deposit and a Refused count above zero.
            Engine.Run(30f, 0.5f);
            Game.DropBucket(ResourceType.Bone, 5, new Vector3(10f, 0.5f, 1f));
            Assert.Single(Machine.Deposits);
            Assert.True(Machine.Refused > 0);
        }

        [Fact]
        public void NoGraceForAMachineThatNeverHadABadge()
        {
            Game.NewLevel();
            // A badge-out event with no earlier badge-in must not open the grace window, so the
            // drop is refused straight away.
            Machine.ServerOnBadgeChanged(false);
            Game.DropBucket(ResourceType.Bone, 5, new Vector3(10f, 0.5f, 1f));
            Assert.Empty(Machine.Deposits);
            Assert.True(Machine.Refused > 0);
        }

        /// <summary>
        /// The overtime catalog sells the rig tier's prefab, fitted by the shop; a bought rig is a copy
        /// of it, with a body to hit.
        /// </summary>
        private static MiningRig BuyRig()
        {
            // Traverse reads the shop's non-public catalogs field by name. Each Single throws if
            // the catalog or the rig item is missing or duplicated, which fails the test at the
            // lookup.
            ShopCatalog overtime = Traverse.Create(UnityEngine.Object.FindAnyObjectByType<ShopApp>()).Field("catalogs").GetValue<ShopCatalog[]>()
                .Single(c => c.catalogName == "Shop_Catalog_Overtime");
            GameObject prefab = overtime.items.Single(i => i.name == "ShopItem_Overtime_rig").spawnPrefab;
            MiningRig rig = UnityEngine.Object.Instantiate(prefab).GetComponent<MiningRig>();
            // The RaycastHit in the wear test takes its collider from this BoxCollider.
            rig.gameObject.AddComponent<BoxCollider>();
            return rig;
        }

        // A bought rig, planted and working, wears over RepairSeconds (30 here), breaks down,
        // and four wrench hits bring it back.
        [Fact]
        public void RigWearsOutBreaksDownAndIsWrenchedBack()
        {
            Game.NewLevel();
            ConfigEntry<float> seconds = Game.Config<float>("RigRepairSeconds");
            float before = seconds.Value;
            // With 30 s of life, the 15 s run below should leave about half. The 45 to 55 range
            // allows for the step size, and the old value goes back in the finally.
            seconds.Value = 30f;
            try
            {
                MiningRig rig = BuyRig();
                rig.Setup(SceneManager.GetActiveScene());
                rig.ServerPlant(new Vector3(0f, 2f, 3f));
                // This sets IncrementalScene.WorkStarted, which the finally clears again.
                BreakManager.instance.StartWork();
                Engine.Run(15f, 0.5f);
                Assert.InRange(rig.Durability, 45, 55);
                Assert.False(rig.IsDone);
                // 15 + 16 = 31 s, which is past the 30 s, so durability reaches 0 and the rig
                // reports IsDone.
                Engine.Run(16f, 0.5f);
                Assert.Equal((0, true), (rig.Durability, rig.IsDone));
                // The repair waypoint key is built from the rig's network id, so each rig gets its
                // own waypoint.
                Assert.Contains("rig_repair_" + rig.netId, HudWaypoints.Shown.Keys);
                var info = new List<ItemAttribute>();
                rig.GetInfoAttributes(info);
                // A broken rig shows its condition at 0%. A second line, with no label key and
                // value -1, tells the player to use a wrench.
                Assert.Equal(new[] { ("Attr_Condition", 0f, "0%"), (null, -1f, "Broken: use a wrench") },
                    info.Select(a => (a.labelKey, a.value, a.text)));

                Wrench wrench = new GameObject("Wrench", typeof(NetworkIdentity), typeof(Wrench)).GetComponent<Wrench>();
                var hit = new RaycastHit { collider = rig.GetComponent<Collider>(), point = rig.transform.position };
                Assert.True(wrench.WouldAffect(hit));
                // The first three hits count as Affected yet leave durability at 0. Only the
                // fourth brings it to 100, so repair goes by hit count rather than adding
                // durability per hit.
                for (int i = 0; i < 3; i++)
                    Assert.Equal(SwingOutcome.Affected, wrench.OnSwingHit(hit));
                Assert.Equal((0, true), (rig.Durability, rig.IsDone));
                Assert.Equal(SwingOutcome.Affected, wrench.OnSwingHit(hit));
                Assert.Equal((100, false), (rig.Durability, rig.IsDone));
                Assert.Equal(4, wrench.Feedbacks);
                Assert.DoesNotContain("rig_repair_" + rig.netId, HudWaypoints.Shown.Keys);
                info.Clear();
                rig.GetInfoAttributes(info);
                Assert.Equal("100%", info.Single().text);
                // Once the rig is repaired, a further swing still hits but no longer affects it.
                Assert.Equal(SwingOutcome.Hit, wrench.OnSwingHit(hit));
            }
            finally
            {
                seconds.Value = before;
                // StartWork above set this flag, and it is cleared so the next test starts before
                // work.
                IncrementalScene.WorkStarted = false;
            }
        }

        // The overtime reset takes the planted rigs off the egg with the game's own detach.
        [Fact]
        public void OvertimeResetDetachesPlantedRigs()
        {
            // An empty save slot of its own, as the reset saves and loads the world.
            using var slot = new PrivateSlot();
            Game.NewLevel();
            MiningRig rig = BuyRig();
            rig.ServerPlant(new Vector3(0f, 2f, 3f));
            Game.Toss();
            // The planted rig comes off once through its own detach, and the reset logs the count.
            Assert.Equal((false, 1), (rig.IsPlanted, rig.Detaches));
            Assert.True(Game.Logged("[Rig] detached 1 planted rig(s)."));
        }

        /// <summary>
        /// Assert.Single returns the one Interactable in the scene and fails if there are none or
        /// several, so the level must hold exactly this reader.
        /// </summary>
        private static Interactable Reader => Assert.Single(UnityEngine.Object.FindObjectsByType<Interactable>(FindObjectsSortMode.None));
        private static string Label => Reader.GetComponentInChildren<TMP_Text>().text;

        /// <summary>
        /// One unit behind the station is close enough for the reader. The refusal test shows that
        /// the default position is too far.
        /// </summary>
        private static void StandAtStation() =>
            Player.Local.transform.position = UnityEngine.Object.FindAnyObjectByType<ComputerStation>().transform.position + Vector3.back;

        // The reader on the calming desk sells the solve, dearer each time.
        [Fact]
        public void BypassReaderOnTheDeskSellsTheSolve()
        {
            Game.NewLevel();
            Assert.Equal("PuzzleBypassReader", Reader.name);
            Bounds desk = UnityEngine.Object.FindAnyObjectByType<ComputerStation>().GetComponentsInChildren<Renderer>().First(r => r.name == "Desk").bounds;
            Vector3 at = Reader.transform.position;
            // The reader sits inside the desk's x and z bounds and at most 0.1 above its top.
            Assert.True(desk.min.x < at.x && at.x < desk.max.x && desk.min.z < at.z && at.z < desk.max.z);
            Assert.InRange(at.y - desk.max.y, 0f, 0.1f);
            Assert.Equal("AUTO-SEDATE\nIDLE", Label);

            StandAtStation();
            int balance = FinanceManager.instance.BalanceCents;
            Director.ServerStartWarning();
            // A short run lets the label switch from IDLE to the first price.
            Host.Run(0.3f);
            Assert.Equal("AUTO-SEDATE\n$50", Label);
            Reader.Interact(Holder);
            Assert.Equal("Containment bypassed.", Tips.Notices.Last());
            Assert.Equal("PURCHASED", Label);
            // The first solve costs 5000 cents ($50), ends the warning and counts one solve this
            // cycle.
            Assert.Equal((balance - 5000, false, 1), (FinanceManager.instance.BalanceCents, Director.WarningActive, Director.SolvesThisCycle));

            Director.ServerStartWarning();
            Host.Run(4.5f);
            // The second price is $150, so after both solves the balance is 5000 + 15000 = 20000
            // cents lower.
            Assert.Equal("AUTO-SEDATE\n$150", Label);
            Reader.Interact(Holder);
            Assert.Equal(balance - 20000, FinanceManager.instance.BalanceCents);
        }

        [Fact]
        public void BypassRefusesWithoutWarningWhenFarAndWhenShort()
        {
            Game.NewLevel();
            // The refusals come in this order: no warning, then distance, then funds. Each one is
            // tried with the earlier conditions already met.
            Reader.Interact(Holder);
            Assert.Equal("No active containment to bypass.", Tips.Notices.Last());
            Director.ServerStartWarning();
            Reader.Interact(Holder);
            Assert.Equal("Get closer to the card reader.", Tips.Notices.Last());
            StandAtStation();
            // 4999 cents is one cent short of the $50 first price.
            FinanceManager.instance.BalanceCents = 4999;
            Reader.Interact(Holder);
            Assert.Equal("Not enough money for the bypass.", Tips.Notices.Last());
            // A refusal takes no money and leaves the warning active.
            Assert.Equal((4999, true), (FinanceManager.instance.BalanceCents, Director.WarningActive));
        }
    }
}
