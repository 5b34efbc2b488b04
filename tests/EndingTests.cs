/*
 * Follows the path from a game ending into overtime. It covers the credits watch and its
 * Space-hold skip, the world reset that rewrites the save and the egg, and EGG TOSS as another way
 * into the same reset. It also covers the host leaving at game over, and the hatch delivery with
 * its lock on world events. Each test loads a fresh level in a private save slot. The tests wait
 * for the reset with long Host.Run calls and check it through the log lines it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// <summary>The ending, the reset into overtime, the hatch and the delivery lock, on a save slot of their own.</summary>
    [Collection("Game")]
    public sealed class EndingTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own slot, because the reset writes the world save and its .overtime
        /// marker beside it.
        /// </summary>
        private readonly PrivateSlot _slot = new PrivateSlot();

        public EndingTests()
        {
            Game.NewLevel();
        }

        public void Dispose()
        {
            // Releases Space in case a test failed inside HoldSpace before it let go.
            Keyboard.current.spaceKey.isPressed = false;
            _slot.Dispose();
        }

        private static T One<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        private static float EggHalfHeight => One<EggMeshGenerator>().HalfHeight;

        /// <summary>
        /// Holds Space while the host runs, then lets go.
        /// </summary>
        private static void HoldSpace(float seconds)
        {
            Keyboard.current.spaceKey.isPressed = true;
            Host.Run(seconds);
            Keyboard.current.spaceKey.isPressed = false;
        }

        /// <summary>EGG TOSS, unlocked first; returns what the console printed, with the reset just begun.</summary>
        private static List<string> StartToss()
        {
            // EGG TOSS needs DOUBLESHIFT first, and only the toss's output is returned.
            Game.Type("DOUBLESHIFT");
            return Game.Type("EGG TOSS");
        }

        // The run ends, the player holds Space over the credits, and the world resets into overtime.
        [Fact]
        public void HoldingSpaceSkipsTheCreditsAndResetsTheWorldIntoOvertime()
        {
            var cart = new VehicleSaveData { name = "Cart", position = new Vector3(30f, 0f, 0f) };
            // The world save holds parts the reset must drop, plus a cart at x = 30.
            SaveFile.Write(_slot.World, JsonUtility.ToJson(new WorldSaveData
            {
                runId = RunRecord.RunId, scaffold = new ScaffoldSaveData { pieces = { Vector3.one } },
                pickups = new List<PickupSaveData> { new PickupSaveData { kind = "Bucket" } },
                removedDepositIndices = new List<int> { 2 }, vehicles = new List<VehicleSaveData> { cart },
            }), SaveFile.LocalHostId);
            // The baseline save for the selected slot has the cart at (1, 0, 0), and the reset
            // takes its vehicles from here.
            SaveFile.Write(SaveSlots.BaselinePath(SaveSlots.SelectedSlot), JsonUtility.ToJson(new WorldSaveData
            {
                vehicles = new List<VehicleSaveData> { new VehicleSaveData { name = "Cart", position = Vector3.right } },
            }), SaveFile.LocalHostId);
            // Smashed doors, a cooked oven, an open box and a moved player give the reset things
            // to put back.
            foreach (ExitDoor door in UnityEngine.Object.FindObjectsByType<ExitDoor>(FindObjectsSortMode.None)) door.ServerSmash();
            One<CoopOven>().ServerCook();
            One<ChickenBox>().ServerOpen();
            Player.Local.transform.position = new Vector3(30f, 0f, 30f);

            One<GameEndController>().ServerEndGame(GameEnding.Cooked);
            Assert.True(GameEndController.IsGameOver);
            // Gives the credits time to start before the hold.
            Host.Run(2.2f);
            // 1.3 s is past the 1.2 s the skip needs.
            HoldSpace(1.3f);
            Assert.True(Game.Logged("[Overtime] credits skipped by the local player."));
            // Gives the reset time to run to its end.
            Host.Run(8f);

            Assert.True(Game.Logged("[Overtime] world reset complete; waiting for the hatch."));
            var saved = JsonUtility.FromJson<WorldSaveData>(File.ReadAllText(_slot.World));
            Assert.Equal(RunRecord.RunId, saved.runId);
            // The rewritten save keeps the run id but drops the egg, scaffold, pickups and removed
            // deposits. Its one vehicle sits at the baseline position.
            Assert.True(saved.egg == null && saved.scaffold == null && saved.pickups == null && saved.removedDepositIndices == null);
            Assert.Equal(Vector3.right, Assert.Single(saved.vehicles).position);
            Assert.Equal(12f, EggHalfHeight);
            Assert.Null(One<CartCargoBed>().slots.Single());
            Assert.False(One<TerrainSpike>().IsEmbedded);
            // The marker's first two lines are the run id and the egg size in metres. The third
            // line is the suffix added to the egg salt.
            string[] marker = File.ReadAllLines(_slot.World + ".overtime");
            Assert.Equal(new[] { RunRecord.RunId, "24" }, marker.Take(2));
            // For a third line of 7, EggSalt("egg") must return egg#overtime7.
            Assert.Equal("egg#overtime" + marker[2], WorldSeed.EggSalt("egg"));
            Assert.False(GameEndController.IsGameOver);
            Assert.False(BreakManager.instance.Clock.Frozen);
            Assert.All(UnityEngine.Object.FindObjectsByType<ExitDoor>(FindObjectsSortMode.None), d => Assert.False(d.Network_open));
            Assert.True(One<CoopOven>().Accepts);
            Assert.Equal(ChickenBoxState.Closed, One<ChickenBox>().Network_state);
            Assert.False(Player.Local.IsAsleep);
            // The player is back at (0, 0, -12), awake, with gameplay input on.
            Assert.Equal(new Vector3(0f, 0f, -12f), Player.Local.transform.position);
            Assert.True(Player.Local.GameplayInput.enabled);
            // The blackout is gone and the eyelids are open.
            Assert.Null(GameObject.Find("EggstendedBlackout"));
            Assert.True(EyelidUI.Instance.IsOpen);
            Assert.False(HudWaypoints.Shown.ContainsKey("toolbox"));
            // The toolbox waypoint is hidden and its hint is marked as seen.
            Assert.Contains("Hint_ToolboxRefill", Tips.Seen);
        }

        // EGG TOSS runs the same reset without an ending; a second toss is refused while it runs.
        [Fact]
        public void EggTossResetsWithoutAnEndingAndRefusesASecondToss()
        {
            Assert.Contains("Egg tossed: resetting the world and rebuilding the egg.", StartToss());
            // The second toss comes while the first reset is still running and is refused.
            Assert.Contains("A reset is already running.", Game.Type("EGG TOSS"));
            Host.Run(8f);
            Assert.True(Game.Logged("[Overtime] world reset complete; waiting for the hatch."));
            Assert.Equal(12f, EggHalfHeight);
            // The toss also writes the overtime marker.
            Assert.True(File.Exists(_slot.World + ".overtime"));
        }

        // Leaving at game over on the host starts the reset instead of the menu.
        [Fact]
        public void LeavingAtGameOverReturnsToWork()
        {
            Assert.Equal("LEAVE GAME", LocalizationManager.Get("Menu_LeaveGame"));
            One<GameEndController>().ServerEndGame(GameEnding.Escaped);
            // At game over on the host, the leave button reads RETURN TO WORK.
            Assert.Equal("RETURN TO WORK", LocalizationManager.Get("Menu_LeaveGame"));
            // Both exit paths are intercepted: BackToMenu here, and ReturnToMenu after the next
            // ending.
            GameManager.instance.BackToMenu();
            Host.Run(8f);
            Assert.True(Game.Logged("[Overtime] world reset complete; waiting for the hatch."));

            One<GameEndController>().ServerEndGame(GameEnding.Eaten);
            ((MyNetworkManager)Mirror.NetworkManager.singleton).ReturnToMenu("left the game");
            Host.Run(8f);
            // There are two interceptions and two finished resets. A null LastMenuReason shows the
            // menu return never went through, and the label is back to LEAVE GAME.
            Assert.Equal(2, Game.Log.Count(l => l.Contains("exit-to-menu intercepted")));
            Assert.Equal(2, Game.Log.Count(l => l.Contains("world reset complete")));
            Assert.Null(((MyNetworkManager)Mirror.NetworkManager.singleton).LastMenuReason);
            Assert.NotNull(GameManager.instance);
            Assert.Equal("LEAVE GAME", LocalizationManager.Get("Menu_LeaveGame"));
        }

        // The hatch opens on a pending overtime.
        [Fact]
        public void StartWorkWithOvertimePendingPlaysTheDelivery()
        {
            // Leaves overtime pending for StartWork.
            Game.Toss();
            BreakManager work = BreakManager.instance;
            EggClawIntro claw = One<EggClawIntro>();
            work.StartWork();
            // Touchdown is scheduled at now plus the claw's lead time, compared to 3 decimal
            // places.
            Assert.Equal(GameTime.Now + claw.SecondsUntilTouchdown, work.Network_eggTouchdownTime, 3);
            Assert.True(work.Clock.Running && !work.Clock.Frozen);
            Assert.True(Game.Logged("[Egg] delivery interlock engaged (overtime hatch)"));
            // The PA speaks the begin line before the approval.
            Assert.Equal(new[] { "OVERTIME BEGINS NOW", "OVERTIME APPLICATION APPROVED" }, PADirector.instance.Spoken);
            Assert.True(claw.Playing);
            // The first overtime work order is the shells order.
            Assert.Equal("WorkOrder_OvertimeShells", DailyTaskManager.instance.CurrentStep.descriptionKey);
        }

        // The delivery lock holds world events and the hat, and lets go on finish, scene load or timeout.
        [Fact]
        public void DeliveryLockHoldsEventsUntilTheEggIsDelivered()
        {
            EventDirector director = One<EventDirector>();
            EggClawIntro claw = One<EggClawIntro>();
            // Playing the claw intro engages the lock.
            BreakManager.instance.RpcPlayClawIntro();
            int ticks = director.Ticks;
            Host.Run(0.5f);
            claw.PlayHatDelivery();
            // Over 0.5 s the director does not tick and the hat is not delivered.
            Assert.Equal(ticks, director.Ticks);
            Assert.Equal(0, claw.HatDeliveries);
            // Finish releases the lock. After that the director ticks and the hat arrives once.
            claw.Finish();
            Assert.True(Game.Logged("[Egg] delivery interlock released (egg delivery finished)."));
            Host.Run(0.5f);
            claw.PlayHatDelivery();
            Assert.True(director.Ticks > ticks);
            Assert.Equal(1, claw.HatDeliveries);

            claw.Play();
            // 121 s is past the 120 s timeout.
            Engine.Run(121f, 0.5f);
            Assert.True(Game.Logged("[Egg] delivery interlock timed out after 120 s; world events resumed."));

            One<EggClawIntro>().Play();
            // Loading a new level also releases a lock held from the old one, so the new director
            // ticks.
            Game.NewLevel();
            Assert.True(One<EventDirector>().Ticks > 0);
        }

        // The plug-in's keys read in English, and the toolbox hint stays quiet after the wake.
        [Fact]
        public void PluginTextsReadInEnglishAndTheToolboxHintStaysQuiet()
        {
            var texts = new Dictionary<string, string>
            {
                ["PA_OvertimeApproved"] = "OVERTIME APPLICATION APPROVED", ["Shop_Catalog_Overtime"] = "OVERTIME",
                ["Shop_Catalog_Overtime2"] = "OVERTIME²", ["Shop_Catalog_Overtime3"] = "OVERTIME³",
                ["Shop_Catalog_Lifetime"] = "LIFETIME", ["Info_MiningRig"] = "Wrench-serviceable mining rig",
                ["WorkOrder_OvertimeShells"] = "Deposit 100 egg shells", ["WorkOrder_OvertimeTissue"] = "Deposit 100 tissue",
                ["WorkOrder_Overtime2Bone"] = "Deposit $3,250 of bone", ["WorkOrder_Overtime2Grubs"] = "Shred 12 parasites",
                ["WorkOrder_Overtime3Calcium"] = "Shred $7,000 of calcium", ["WorkOrder_Overtime3Crystals"] = "Find 60 crystal deposits",
                ["WorkOrder_LifetimeGold"] = "Deposit $1,450 of gold", ["WorkOrder_LifetimeBreach"] = "Breach the containment plating",
                ["Prompt_PuzzleBypass"] = "BYPASS CONTAINMENT", ["Reason_PuzzleBypass"] = "Containment bypass",
                ["Tip_PuzzleBypass_Ok"] = "Containment bypassed.", ["Tip_PuzzleBypass_NoWarning"] = "No active containment to bypass.",
                ["Tip_PuzzleBypass_Funds"] = "Not enough money for the bypass.", ["Tip_PuzzleBypass_Far"] = "Get closer to the card reader.",
            };
            // Each key is passed as its own fallback, so a missing key returns its name and fails
            // the comparison.
            foreach (KeyValuePair<string, string> text in texts)
                Assert.Equal(text.Value, LocalizationManager.GetText(text.Key, null, text.Key));

            Game.Toss();
            ToolboxHintWaypoint hint = UnityEngine.Object.FindObjectsByType<ToolboxHintWaypoint>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();
            // Even when enabled by hand after the toss, the hint must not update or show the
            // waypoint.
            hint.enabled = true;
            int updates = hint.Updates;
            Host.Run(0.5f);
            Assert.Equal(updates, hint.Updates);
            Assert.False(HudWaypoints.Shown.ContainsKey("toolbox"));
        }

        // An ending that comes while a reset runs queues nothing more.
        [Fact]
        public void AnEndingDuringAResetQueuesNoSecondReset()
        {
            StartToss();
            One<GameEndController>().ServerEndGame(GameEnding.Eaten);
            // Runs for over ten minutes. The ending must not queue a second reset, and the log
            // must show exactly one start and no fallback.
            Engine.Run(601f, 1f);
            Assert.False(Game.Logged("ending Eaten seen"));
            Assert.False(Game.Logged("starting the reset on the fallback timer"));
            Assert.Equal(1, Game.Log.Count(l => l.Contains("[Overtime] starting world reset.")));
            Assert.False(GameEndController.IsGameOver);
        }

        // A blocked save aborts the reset before anything is written, lifts the blackout and frees the next toss.
        [Fact]
        public void ABlockedSaveAbortsTheReset()
        {
            // A non-null reason blocks saving.
            SaveManager.Instance.SaveBlockedReason = "a player is in the vents";
            StartToss();
            Host.Run(4f);
            Assert.True(Game.Logged("[Overtime] saving is blocked: a player is in the vents; reset aborted."));
            // The reset aborts before writing: there is no world file and the egg is still at
            // half-height 6.
            Assert.False(File.Exists(_slot.World));
            Assert.Equal(6f, EggHalfHeight);
            // The abort sends the wake, so the blackout comes off.
            Host.Run(1.5f);
            Assert.Null(GameObject.Find("EggstendedBlackout"));
            SaveManager.Instance.SaveBlockedReason = null;
            // Clearing the reason frees the next toss, which runs to completion.
            Assert.Contains("Egg tossed: resetting the world and rebuilding the egg.", Game.Type("EGG TOSS"));
            Host.Run(8f);
            Assert.True(Game.Logged("[Overtime] world reset complete; waiting for the hatch."));
        }

        // A hold let go before 1.2 s skips nothing; the ending menu then ends the watch and the reset follows.
        [Fact]
        public void AReleasedHoldDoesNotSkipAndTheEndingMenuEndsTheWatch()
        {
            One<GameEndController>().ServerEndGame(GameEnding.Cooked);
            Host.Run(2.2f);
            // Two 0.8 s holds with a 0.1 s gap are each under 1.2 s, and the held time does not
            // add up across the release.
            HoldSpace(0.8f);
            Host.Run(0.1f);
            HoldSpace(0.8f);
            Assert.False(Game.Logged("credits skipped"));
            // With no skip, the credits run until the ending menu ends the watch.
            Host.Run(13f);
            Assert.True(Game.Logged("[Overtime] credits finished (ending menu)."));
            Host.Run(8f);
            Assert.True(Game.Logged("[Overtime] world reset complete; waiting for the hatch."));
        }

        // With nothing pending, the hatch is only the game's own start of work.
        [Fact]
        public void StartWorkWithNothingPendingPlaysNoDelivery()
        {
            // StartWork still sets WorkStarted, but no PA line or claw delivery follows.
            BreakManager.instance.StartWork();
            Assert.True(IncrementalScene.WorkStarted);
            Assert.Empty(PADirector.instance.Spoken);
            Assert.False(One<EggClawIntro>().Playing);
            // With nothing pending, no touchdown time is set and no lock is logged.
            Assert.Equal(0d, BreakManager.instance.Network_eggTouchdownTime);
            Assert.False(Game.Logged("delivery interlock engaged"));
        }
    }
}
