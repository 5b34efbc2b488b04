/*
 * Connects the game's end-of-game and menu flow to OvertimeFlow and the end-screen helpers through
 * Harmony hooks. The server's end-game call and the start of work are passed on to OvertimeFlow.
 * Each time GameEndUI plays, the roll is captured, a skip prompt is ensured and a CreditsWatcher
 * is bound to it. While the server is active and the game is over, both menu-exit methods are
 * cancelled and routed to OvertimeFlow.ServerExitToMenuPressed. Each client connection that
 * reports ready is handed to OvertimeFlow.SendEggCatchUp.
 */
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrackEggstendedPlay
{
    [HarmonyPatch(typeof(GameEndController), "ServerEndGame")]
    internal static class GameEndControllerServerEndGamePatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameEnding ending)
        {
            OvertimeFlow.OnServerEndGame(ending);
        }
    }

    [HarmonyPatch(typeof(BreakManager), "StartWork")]
    internal static class BreakManagerStartWorkPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            OvertimeFlow.OnStartWork();
        }
    }

    [HarmonyPatch(typeof(GameEndUI), "Play")]
    internal static class GameEndUIPlayPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameEndUI __instance)
        {
            if (__instance == null)
            {
                return;
            }

            EndUi.CaptureRoll(__instance);
            EndUi.EnsureSkipPrompt(__instance);
            // GetComponent comes first, so repeated Play calls reuse one watcher instead of
            // stacking components. Init still runs every time, which rebinds the watcher to this
            // instance.
            CreditsWatcher watcher = __instance.GetComponent<CreditsWatcher>();
            if (watcher == null)
            {
                watcher = __instance.gameObject.AddComponent<CreditsWatcher>();
            }

            watcher.Init(__instance);
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] credits watcher attached to GameEndUI.");
        }
    }

    [HarmonyPatch(typeof(GameManager), "BackToMenu")]
    internal static class GameManagerBackToMenuPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // The exit is intercepted only on the server after game over. Returning false skips
            // the game's own BackToMenu, so OvertimeFlow decides what happens next. Clients, and
            // exits during play, run the original unchanged.
            if (NetworkServer.active && GameEndController.IsGameOver)
            {
                OvertimeFlow.ServerExitToMenuPressed();
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "OnServerReady")]
    internal static class MyNetworkManagerOnServerReadyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(NetworkConnectionToClient conn)
        {
            OvertimeFlow.SendEggCatchUp(conn);
        }
    }

    /// <summary>
    /// The one-string overload is named explicitly so the patch binds to that signature. It applies
    /// the same host-after-game-over interception as the BackToMenu patch.
    /// </summary>
    [HarmonyPatch(typeof(MyNetworkManager), "ReturnToMenu", new[] { typeof(string) })]
    internal static class MyNetworkManagerReturnToMenuPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (NetworkServer.active && GameEndController.IsGameOver)
            {
                OvertimeFlow.ServerExitToMenuPressed();
                return false;
            }

            return true;
        }
    }
}
