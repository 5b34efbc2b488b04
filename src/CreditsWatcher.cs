/*
 * Watches the end-of-game credits each frame and ends them either when the ending menu appears or
 * when the local player holds Space or the gamepad south button long enough. Init must run after
 * the component is added; until then _ui is null and Update does nothing. Finish runs once: it
 * disables the menu, blacks out the screen, reports completion to OvertimeFlow when this instance
 * is the server, and removes the component.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay
{
    internal sealed class CreditsWatcher : MonoBehaviour
    {
        private GameEndUI _ui;
        private float _startedAt;
        private float _held;
        private bool _done;
        private bool _loggedVisible;
        private float _waitingSince;

        internal void Init(GameEndUI ui)
        {
            _ui = ui;
            _startedAt = Time.unscaledTime;
            _held = 0f;
            _done = false;
            _loggedVisible = false;
            _waitingSince = 0f;
        }

        private void Update()
        {
            if (_done || _ui == null) return;
            // Ignores the first 0.75 s after Init; unscaled time keeps a paused or slowed
            // timescale from stalling the watcher.
            if (Time.unscaledTime < _startedAt + 0.75f) return;

            if (!EndUi.ContentActive(_ui))
            {
                // A value of 0 means not yet waiting; while the content stays inactive, a log line
                // is written about every 10 s and hold progress resets.
                if (_waitingSince <= 0f) _waitingSince = Time.unscaledTime;
                else if (Time.unscaledTime - _waitingSince > 10f)
                {
                    EggstendedPlayPlugin.Log?.LogInfo("[Overtime] still waiting for the credits content to become active.");
                    _waitingSince = Time.unscaledTime;
                }
                _held = 0f;
                return;
            }

            if (!_loggedVisible)
            {
                _loggedVisible = true;
                EndUi.SetSkipPromptActive(_ui, true);
                EggstendedPlayPlugin.Log?.LogInfo("[Overtime] credits content is visible; skip is armed.");
            }

            CanvasGroup menu = EndUi.Menu(_ui);
            // The menu counts as shown once it is active and either takes raycasts or is nearly
            // opaque; reaching it ends the watch without a skip.
            if (menu != null && menu.gameObject.activeInHierarchy && (menu.blocksRaycasts || menu.alpha > 0.99f))
            {
                Finish("ending menu");
                return;
            }

            bool held = false;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && keyboard.spaceKey.isPressed) held = true;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            if (pad != null && pad.buttonSouth.isPressed) held = true;

            if (held)
            {
                // Hold time accumulates only over consecutive frames; releasing both inputs resets
                // it, so with a 2 s setting, two separate 1 s holds never skip.
                _held += Time.unscaledDeltaTime;
                if (_held >= EggstendedPlayPlugin.CreditsSkipHoldSeconds) Skip();
            }
            else
            {
                _held = 0f;
            }
        }

        private void Skip()
        {
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] credits skipped by the local player.");
            EndUi.StopCinematics();
            EndUi.HideCompletely(_ui);
            Finish("skipped");
        }

        private void Finish(string why)
        {
            // Guards against a second call from the menu check and a skip.
            if (_done) return;
            _done = true;
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] credits finished (" + why + ").");

            EndUi.DisableMenu(_ui);
            EndUi.ShowBlackout();
            EndUi.CloseEyes();

            if (NetworkServer.active) OvertimeFlow.ServerCreditsDone();
            // Destroys only this component, not its GameObject.
            Destroy(this);
        }
    }
}
