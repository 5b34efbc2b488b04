using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// The end screen, hidden until the run has actually ended.
    ///
    /// GameEndUI is never deactivated by the game: its group is just alpha 0 and its raycasts
    /// off. So the menu has to be turned off from outside or it covers the whole ending, and
    /// the credit roll has to wait for the ending cinematic rather than running under it.
    /// </summary>
    internal static class EndUi
    {
        /// <summary>
        /// Keyed per end-screen instance. Captured also records instances where no roll was found,
        /// so CaptureRoll reads each instance at most once.
        /// </summary>
        private static readonly Dictionary<GameEndUI, Vector2> RollRest = new Dictionary<GameEndUI, Vector2>();
        private static readonly HashSet<GameEndUI> Captured = new HashSet<GameEndUI>();

        // -- Menu and skip prompt -----------------------------------------

        /// <summary>GameEndUI's (private) menu CanvasGroup, read via reflection.</summary>
        internal static CanvasGroup Menu(GameEndUI ui) => Field<CanvasGroup>(ui, "menu");

        /// <summary>
        /// activeInHierarchy, so this is false whenever a parent is inactive, even if `content`
        /// itself is active.
        /// </summary>
        internal static bool ContentActive(GameEndUI ui)
        {
            var content = Field<GameObject>(ui, "content");
            return content != null && content.activeInHierarchy;
        }

        internal static void EnsureSkipPrompt(GameEndUI ui)
        {
            if (ui == null) return;
            var old = FindSkipPrompt(ui);
            if (old != null)
            {
                // Destroy only takes effect at the end of the frame. Renaming first keeps
                // FindSkipPrompt from returning the old prompt until then.
                old.name = old.name + "_Old";
                UnityEngine.Object.Destroy(old.gameObject);
            }

            // Only the font is borrowed from an existing label; the colour is fixed.
            var source = Field<TMP_Text>(ui, "speedrunText") ?? Field<TMP_Text>(ui, "endingLabel");

            // A custom TMP object needs a RectTransform, never the legacy UI Text component.
            var go = new GameObject("EggstendedSkipPrompt",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(Canvas));
            var rect = (RectTransform)go.transform;
            // worldPositionStays false keeps the local layout values that PlacePrompt sets.
            rect.SetParent(ui.transform, false);
            PlacePrompt(rect);
            var canvas = go.GetComponent<Canvas>();
            // Its own sorting lets it draw over sibling canvases. 30000 is the same order the
            // blackout layer uses.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            go.transform.SetAsLastSibling();

            var text = go.GetComponent<TextMeshProUGUI>();
            // With neither label found, the TextMeshPro default font stays.
            if (source != null) text.font = source.font;
            text.text = "HOLD SPACE TO SKIP";
            text.fontSize = 20;
            text.color = new Color(1f, 1f, 1f, 0.72f);
            text.alignment = TextAlignmentOptions.Center;
            // The prompt never takes clicks.
            text.raycastTarget = false;
            // Built hidden; SetSkipPromptActive shows it.
            go.SetActive(false);

            EggstendedPlayPlugin.Verbose("[Overtime] skip prompt added to the credits.");
        }

        internal static void SetSkipPromptActive(GameEndUI ui, bool active)
        {
            var prompt = FindSkipPrompt(ui);
            if (prompt != null)
            {
                prompt.gameObject.SetActive(active);
                // Moved last on every show, so it draws after siblings added since it was built.
                if (active) prompt.SetAsLastSibling();
            }
        }

        private static Transform FindSkipPrompt(GameEndUI ui)
        {
            if (ui == null) return null;
            // Inactive children are included, because the prompt is inactive most of the time. The
            // first name match wins.
            var transforms = ui.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
                if (transforms[i] != null && transforms[i].name == "EggstendedSkipPrompt") return transforms[i];
            return null;
        }

        private static void PlacePrompt(RectTransform rect)
        {
            // Bottom centre: a 700 by 40 box whose lower edge sits 36 units above the screen's
            // bottom edge.
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 36f);
            rect.sizeDelta = new Vector2(700f, 40f);
        }

        /// <summary>The roll's resting place, read once before the first hide moves it.</summary>
        internal static void CaptureRoll(GameEndUI ui)
        {
            // Must run before HideCompletely, which is what moves the roll. A later call for the
            // same instance does nothing.
            if (ui == null || Captured.Contains(ui)) return;
            var roll = Field<RectTransform>(ui, "roll");
            if (roll != null) RollRest[ui] = roll.anchoredPosition;
            Captured.Add(ui);
        }

        /// <summary>
        /// Only input is switched off here; alpha and active state stay as they are. HideCompletely
        /// does both.
        /// </summary>
        internal static void DisableMenu(GameEndUI ui)
        {
            var menu = Menu(ui);
            if (menu != null)
            {
                menu.blocksRaycasts = false;
                menu.interactable = false;
            }
        }

        // -- The run's gap --------------------------------------------------

        /// <summary>
        /// Takes every part of the ending's presentation off screen, so the run can end unseen:
        /// the content, the group, the menu, the credit roll, the timelapse panel and the skip prompt.
        /// </summary>
        internal static void HideCompletely(GameEndUI ui)
        {
            if (ui == null) return;

            // Stops the credit roll and the other end-screen routines, so none of them fade
            // themselves back in while the eyes are shut.
            ui.StopAllCoroutines();
            SetSkipPromptActive(ui, false);

            // The whole group: what makes the screen opaque during the gap.
            var content = Field<GameObject>(ui, "content");
            // The game itself never deactivates this, so it is done here as well as zeroing the
            // group's alpha.
            if (content != null) content.SetActive(false);
            var group = Field<CanvasGroup>(ui, "group");
            if (group != null)
            {
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
            }

            // The menu: deactivated and dark.
            var menu = Field<CanvasGroup>(ui, "menu");
            if (menu != null)
            {
                menu.alpha = 0f;
                menu.blocksRaycasts = false;
                menu.interactable = false;
                menu.gameObject.SetActive(false);
            }

            var roll = Field<RectTransform>(ui, "roll");
            if (roll != null) roll.gameObject.SetActive(false);

            // A finished run's timelapse panel would otherwise be the first thing the next run sees.
            var timelapse = Field<CanvasGroup>(ui, "timelapsePanel");
            if (timelapse != null)
            {
                timelapse.alpha = 0f;
                timelapse.blocksRaycasts = false;
                timelapse.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Empties the end screen for the next run: removes the previous run's stat rows, puts the
        /// roll back at its resting place, and clears the flags the end screen keeps.
        /// </summary>
        internal static void ResetForNextRun(GameEndUI ui)
        {
            if (ui == null) return;

            // Hiding first also stops the end screen's coroutines, so none of them run while the
            // fields below are reset.
            HideCompletely(ui);

            var statsParent = Field<Transform>(ui, "statsParent");
            if (statsParent != null)
                for (int i = statsParent.childCount - 1; i >= 0; i--)
                    Object.Destroy(statsParent.GetChild(i).gameObject);

            var roll = Field<RectTransform>(ui, "roll");
            // Only restored if CaptureRoll recorded this instance; otherwise the roll stays where
            // it is.
            if (roll != null && RollRest.TryGetValue(ui, out var rest))
                roll.anchoredPosition = rest;

            var rollGroup = Field<CanvasGroup>(ui, "_rollGroup");
            if (rollGroup != null) rollGroup.alpha = 0f;

            SetField(ui, "_playing", false);
            SetField(ui, "_timelapseStarted", false);
            SetField(ui, "_timelapseDone", false);
            SetField(ui, "_newBest", false);
            // Boxed as an int, so `_rank` must be an int field or SetValue throws.
            SetField(ui, "_rank", 0);
            SetField(ui, "_names", null);
            SetField(ui, "_values", null);

            var rankState = AccessTools.Field(typeof(GameEndUI), "_rankState");
            // The enum value whose underlying number is 0.
            if (rankState != null)
                rankState.SetValue(ui, System.Enum.ToObject(rankState.FieldType, 0));
        }

        /// <summary>
        /// Brings the level back during the gap: end screen cleared, controls given back, cutscenes
        /// and ending music stopped, props reset, eyes opened. Called when the eyes open.
        /// </summary>
        internal static void Wake()
        {
            var ui = Object.FindAnyObjectByType<GameEndUI>();
            if (ui != null) ResetForNextRun(ui);

            // The escape menu can be open at the exact moment the run ends.
            var menu = Object.FindAnyObjectByType<GameMenu>();
            // Closed here, otherwise it would stay open over the next run.
            if (menu != null && menu.IsOpen) menu.Close();

            var local = Player.Local;
            if (local != null)
            {
                EggstendedPlayPlugin.Instance.StartCoroutine(EnsureAwakeFallback(local));
            }
            else if (EggstendedPlayPlugin.Instance != null)
            {
                // Player.Local may not be set yet. Retry rather than silently leaving input disabled.
                EggstendedPlayPlugin.Log?.LogWarning("[Overtime] no local Player yet; retrying wake.");
                EggstendedPlayPlugin.Instance.StartCoroutine(WakeWhenPlayerExists());
            }

            // Any cutscene that is mid-play would fire its events into the gap.
            StopCinematics();
            StopEndingMusic();

            BreakManager.instance?.EndGasVisual();

            // Gateways that had opened are opened again for the next run.
            ReopenLabGateways();

            // Only the client half; the server props are reset through ResetServer.
            EndingProps.ResetClients();

            // Gameplay cursor: locked and hidden.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            var eyelids = EyelidUI.Instance;
            // The overlay comes off 1.2 s of real time after this call starts the eyelids opening.
            if (eyelids != null) eyelids.Open(1.5f);

            // Lift the overlay once the eyes are visibly open.
            if (EggstendedPlayPlugin.Instance != null)
                EggstendedPlayPlugin.Instance.StartCoroutine(HideBlackoutAfter(1.2f));
        }

        /// <summary>
        /// Makes a missed wake visible instead of leaving the player frozen with no explanation.
        /// Waits a while for the player to be awake on their own and then restores input; if they
        /// never are, forces them awake.
        /// </summary>
        private static IEnumerator EnsureAwakeFallback(Player local)
        {
            // If this field is missing, only IsAsleep and IsRagdolled decide whether the player is
            // awake.
            var asleep = AccessTools.Field(typeof(Player), "_asleepStanding");

            // Counted in frames, not seconds: 180 frames is about 3 s at 60 fps, and longer at
            // lower frame rates.
            for (int i = 0; i < 180; i++)
            {
                yield return null;
                // Player.Local is re-read each frame in case it changes, falling back to the
                // player passed in.
                var currentPlayer = Player.Local ?? local;
                if (currentPlayer == null) continue;

                // The cast requires `_asleepStanding` to be a bool field.
                bool asleepStanding = asleep != null && (bool)asleep.GetValue(currentPlayer);
                if (!currentPlayer.IsAsleep && !asleepStanding && !currentPlayer.IsRagdolled)
                {
                    currentPlayer.RestoreGameplayInput();
                    yield break;
                }
            }

            var player = Player.Local ?? local;
            if (player == null) yield break;

            EggstendedPlayPlugin.Log?.LogWarning(
                "[Overtime] wake routine did not clear; forcing the local player awake.");
            // Forced path: the standing-asleep flag is cleared and the ragdoll recovered before
            // input is restored.
            asleep?.SetValue(player, false);
            if (player.IsRagdolled) player.RecoverFromLocalRagdoll();
            player.RestoreGameplayInput();
        }

        /// <summary>
        /// Fades out the music the ending started, through MusicDirector's private EnterSleep.
        /// </summary>
        private static void StopEndingMusic()
        {
            var music = MusicDirector.Instance;
            if (music == null) return;

            // Invoked with no arguments, so EnterSleep must take none. If it is not found, the
            // music keeps playing and nothing is logged.
            var enterSleep = AccessTools.Method(typeof(MusicDirector), "EnterSleep");
            if (enterSleep != null)
            {
                enterSleep.Invoke(music, null);
                EggstendedPlayPlugin.Verbose("[Overtime] ending music faded out.");
            }
        }

        private static IEnumerator WakeWhenPlayerExists()
        {
            // 300 frames, about 5 s at 60 fps. After that only an error is logged and input is not
            // restored.
            for (int i = 0; i < 300; i++)
            {
                yield return null;
                var player = Player.Local;
                if (player != null)
                {
                    // Input is then restored through the same fallback as the normal path.
                    EggstendedPlayPlugin.Instance.StartCoroutine(EnsureAwakeFallback(player));
                    yield break;
                }
            }
            EggstendedPlayPlugin.Log?.LogError(
                "[Overtime] local Player never appeared; input may still be disabled.");
        }

        /// <summary>
        /// Closes both eyelids over the end, so the reset is never seen.
        /// </summary>
        internal static void CloseEyes()
        {
            var eyelids = EyelidUI.Instance;
            if (eyelids != null) eyelids.Close(1f);
        }

        private static GameObject _blackout;

        /// <summary>
        /// A full-screen black layer above every UI canvas, shown once the eyes close. The eyelids
        /// only cover the view; covering the screen means the reset, the wake and the music all
        /// happen with nothing on screen to see them.
        /// </summary>
        internal static void ShowBlackout()
        {
            // Built once and kept across scene loads; ResetBlackout is the only way to get a fresh
            // one.
            if (_blackout == null)
            {
                _blackout = new GameObject("EggstendedBlackout",
                    typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(_blackout);

                var canvas = _blackout.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 30000;

                var panel = new GameObject("Black", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                panel.transform.SetParent(_blackout.transform, false);
                var rect = (RectTransform)panel.transform;
                // Anchors from 0 to 1 with zero offsets stretch the panel to the whole screen at
                // any resolution.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                var image = panel.GetComponent<Image>();
                image.color = Color.black;
                // With the GraphicRaycaster, clicks stop here and never reach UI underneath.
                image.raycastTarget = true;
            }

            _blackout.SetActive(true);

            // Input off while the screen is black. Input is only restored at Wake.
            var local = Player.Local;
            // With no local player, or input not ready, input is left as it is.
            if (local != null && local.IsInputReady) local.GameplayInput.Disable();
        }

        internal static void HideBlackout()
        {
            if (_blackout != null) _blackout.SetActive(false);
        }

        /// <summary>
        /// Destroys the blackout layer, so the next ShowBlackout builds a fresh one.
        /// </summary>
        internal static void ResetBlackout()
        {
            if (_blackout != null)
            {
                UnityEngine.Object.Destroy(_blackout);
                // Destroy is deferred; clearing the reference now lets the next ShowBlackout build
                // a new layer straight away.
                _blackout = null;
            }
        }

        private static IEnumerator HideBlackoutAfter(float seconds)
        {
            // Real time, so the wait does not depend on the game's time scale.
            yield return new WaitForSecondsRealtime(seconds);
            // Does nothing if ResetBlackout ran during the wait. If ShowBlackout ran again, this
            // hides that layer.
            HideBlackout();
        }

        internal static void ReopenLabGateways()
        {
            var gateways = UnityEngine.Object.FindObjectsByType<LabGateway>(FindObjectsSortMode.None);
            foreach (var gateway in gateways)
            {
                // Only gateways that had opened are opened again; the rest stay closed.
                if (gateway != null && gateway.HasOpened) gateway.Open();
            }
        }

        internal static void StopCinematics()
        {
            var sequences = UnityEngine.Object.FindObjectsByType<CinematicSequence>(FindObjectsSortMode.None);
            for (int i = 0; i < sequences.Length; i++)
            {
                if (sequences[i] != null && sequences[i].IsPlaying) sequences[i].Stop();
            }
        }

        private static T Field<T>(GameEndUI ui, string name) where T : class
        {
            if (ui == null) return null;
            // Looked up on GameEndUI itself, not on a runtime subtype. A missing field warns on
            // every call; a wrong type returns null without a warning.
            var f = AccessTools.Field(typeof(GameEndUI), name);
            if (f == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning($"[Overtime] GameEndUI field '{name}' not found.");
                return null;
            }
            return f.GetValue(ui) as T;
        }

        /// <summary>Sets a (private) field by name, warning rather than throwing if it is missing.</summary>
        private static void SetField(object target, string name, object value)
        {
            // Target must not be null, and a value of the wrong type makes SetValue throw.
            var f = AccessTools.Field(target.GetType(), name);
            if (f == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning($"[Overtime] field '{name}' not found on {target.GetType().Name}.");
                return;
            }
            f.SetValue(target, value);
        }
    }
}
