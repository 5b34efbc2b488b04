using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CrackEggstendedPlay;

// Watches the end-of-game credits. Once the credits content is visible, holding
// Space or the gamepad's south button skips them; the ending menu taking over
// also ends the watch.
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
        if (_done || _ui == null)
            return;

        // For 0.75 s after Init nothing is read, so a button still held from play cannot start the
        // count.
        if (Time.unscaledTime < _startedAt + 0.75f)
            return;

        if (!EndUi.ContentActive(_ui))
        {
            // Zero means not yet waiting; while content stays hidden this logs once per 10 s.
            if (_waitingSince <= 0f)
                _waitingSince = Time.unscaledTime;
            else if (Time.unscaledTime - _waitingSince > 10f)
            {
                EggstendedPlayPlugin.Log?.LogInfo(
                    "[Overtime] still waiting for the credits content to become active.");
                _waitingSince = Time.unscaledTime;
            }

            // The hold must be continuous while visible; a hidden frame restarts it.
            _held = 0f;
            return;
        }

        // The skip only becomes available once the credits are actually visible.
        if (!_loggedVisible)
        {
            _loggedVisible = true;
            EndUi.SetSkipPromptActive(_ui, true);
            EggstendedPlayPlugin.Log?.LogInfo(
                "[Overtime] credits content is visible; skip is armed.");
        }

        // If the ending menu has taken over, the watcher is done.
        CanvasGroup menu = EndUi.Menu(_ui);
        // The menu has taken over once it is active and either blocks raycasts or is nearly
        // opaque.
        if (menu != null && menu.gameObject.activeInHierarchy &&
            (menu.blocksRaycasts || menu.alpha > 0.99f))
        {
            Finish("ending menu");
            return;
        }

        bool holding = false;
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard.spaceKey.isPressed)
            holding = true;
        Gamepad gamepad = Gamepad.current;
        if (gamepad != null && gamepad.buttonSouth.isPressed)
            holding = true;

        if (holding)
        {
            // Unscaled time, so a zero timeScale cannot stall the hold.
            _held += Time.unscaledDeltaTime;
            if (_held >= EggstendedPlayPlugin.CreditsSkipHoldSeconds.Value)
                Skip();
        }
        else
            _held = 0f;
    }

    private void Skip()
    {
        EggstendedPlayPlugin.Log?.LogInfo(
            "[Overtime] credits skipped by the local player.");
        EndUi.StopCinematics();
        EndUi.HideCompletely(_ui);
        Finish("skipped");
    }

    private void Finish(string why)
    {
        // Only the first of skip or menu takeover runs the teardown; Destroy removes just this
        // component.
        if (_done)
            return;
        _done = true;

        EggstendedPlayPlugin.Log?.LogInfo("[Overtime] credits finished (" + why + ").");

        EndUi.DisableMenu(_ui);

        EndUi.ShowBlackout();
        EndUi.CloseEyes();

        // Only the host reports the end of the credits.
        if (NetworkServer.active)
            OvertimeFlow.ServerCreditsDone();

        Destroy(this);
    }
}
