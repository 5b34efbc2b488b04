/*
 * Drives the plug-in through the game's console and network layer with xUnit. It checks four
 * things: that loading a level logs the egg's self-check and wires up its message handler, that
 * DOUBLESHIFT unlocks the EGG commands, that state-changing commands need the host, and how
 * agitation rises and caps. The Game collection shares one fixture among these tests and keeps
 * them from running in parallel. The constructor starts a new level before each test.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public sealed class ConsoleTests
    {
        private readonly Game _game;

        public ConsoleTests(Game game)
        {
            _game = game;
            Game.NewLevel();
        }

        // The level loads and frames run; the plug-in logs the egg and listens for its messages.
        [Fact]
        public void SceneLoadLogsTheEggAndRegistersTheClientHandlers()
        {
            Assert.Contains(Game.Log, l => l.StartsWith("[SelfCheck] egg: halfHeight=6 totalHeight=12 radius=4") && l.Contains("chunks=(7, 10, 7)"));
            Type blackout = Game.Plugin.GetType("CrackEggstendedPlay.OvertimeBlackoutMessage");
            // The message type lives in the plug-in's assembly, so its id comes from the generic
            // GetId called by reflection. The bytes received are only that id, and handling them
            // should show the blackout object.
            var id = (ushort)typeof(NetworkMessages).GetMethod("GetId").MakeGenericMethod(blackout).Invoke(null, null);
            NetworkClient.Receive(BitConverter.GetBytes(id));
            Assert.True(GameObject.Find("EggstendedBlackout").activeSelf);
        }

        // EGG goes to the game until DOUBLESHIFT; then the EGG commands answer.
        [Fact]
        public void DoubleshiftUnlocksTheEggCommands()
        {
            Assert.Contains("Unknown command: EGG HELP", _game.LockedEggHelp);
            Assert.Contains("DOUBLESHIFT accepted. Type EGG HELP.", Game.Type("DOUBLESHIFT"));
            Assert.Contains(Game.Type("EGG"), l => l.StartsWith("EGG TOSS"));
            Assert.Contains(Game.Type("EGG HELP"), l => l.StartsWith("EGG AGITATE [PCT]"));
            var status = Game.Type("EGG STATUS");
            Assert.Contains(status, l => l.StartsWith("palette:    random"));
            Assert.Contains(status, l => l.StartsWith("active:     "));
            Assert.Contains(status, l => l.StartsWith("decal:      "));
            Assert.Contains("agitation:  0%", status);
            Assert.Contains("Unknown EGG command: FOO", Game.Type("EGG FOO"));
        }

        // A client that is not the host may look but not change anything.
        [Fact]
        public void StateChangingCommandsNeedTheHost()
        {
            Game.Type("DOUBLESHIFT");
            // Shutting the server down leaves this side a plain client, so changes are refused
            // while STATUS still answers.
            NetworkServer.Shutdown();
            Assert.Contains("Not the host.", Game.Type("EGG AGITATE"));
            Assert.Contains("Not the host.", Game.Type("EGG SHELL ALIEN"));
            Assert.Contains(Game.Type("EGG STATUS"), l => l.StartsWith("agitation:"));
        }

        // Agitation rises by a share of the maximum, 20 % by default, capped at the maximum.
        [Fact]
        public void AgitateRaisesAgitationByAShareOfTheMaximum()
        {
            Game.Type("DOUBLESHIFT");
            // 30 adds 30% of the maximum to 0. No argument then adds the default 20%, giving 50%.
            // 250 would reach 300% and is capped at 100%.
            Assert.Contains("Agitation -> 30%.", Game.Type("EGG AGITATE 30"));
            Assert.Contains("Agitation -> 50%.", Game.Type("EGG AGITATE"));
            Assert.Contains("Agitation -> 100%.", Game.Type("EGG AGITATE 250"));
            Assert.Equal(AgitationManager.instance.MaxAgitation, AgitationManager.instance.Agitation);
            UnityEngine.Object.Destroy(AgitationManager.instance.gameObject);
            // The frame lets the destroy take effect before the command looks for the manager
            // again.
            Engine.Frame();
            Assert.Contains("No AgitationManager in this scene.", Game.Type("EGG AGITATE"));
        }
    }
}
