using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// Enlarges the story-mode egg for overtime, then rebuilds its terrain and shell.
    /// </summary>
    internal static class EggEnlargement
    {
        internal static float AppliedHeight;
        internal static int AppliedSeed;
        /// <summary>Target root Y for the completed overtime egg, re-applied when the intro plays.</summary>
        internal static float TargetRootY;
        internal static bool HasTargetRoot;

        /// <summary>Root Y and half-height captured before the first enlargement.</summary>
        private static float _baseRootY;
        private static float _baseHalf;
        private static bool _baseCaptured;

        /// <summary>One-shot guards for the claw release height and pedestal adjustments.</summary>
        private static bool _releaseHeightApplied;
        private static bool _standAdjusted;

        internal static int EggSeed;
        internal static bool EggSeedActive;

        internal static void ResetForScene()
        {
            AppliedHeight = 0f;
            AppliedSeed = 0;
            EggSeed = 0;
            EggSeedActive = false;
            _releaseHeightApplied = false;
            _standAdjusted = false;
            _baseCaptured = false;
            HasTargetRoot = false;
            TargetRootY = 0f;
        }

        internal static void SetSeed(int seed)
        {
            EggSeed = seed;
            EggSeedActive = true;
        }

        // ------------------------------------------------------------------
        // The rebuild.
        //
        // Sets the egg generator's half-height, lifts the egg root by the added half-height,
        // rebuilds shell and terrain, then recaptures the claw and vitals anchors.
        // ------------------------------------------------------------------

        internal static IEnumerator ResizeAndRebuild(float totalHeight, bool forceRebuild)
        {
            // Only story runs are enlarged; a zero or negative height does nothing.
            if (!GameMode.IsStory || totalHeight <= 0f) yield break;
            // Only forced rebuilds are deduplicated. The same seed and a height within 0.01 m mean
            // this egg is already built, so a repeated marker doesn't rebuild it twice.
            if (forceRebuild && AppliedSeed == EggSeed
                && Mathf.Abs(AppliedHeight - totalHeight) < 0.01f)
            {
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Egg] already rebuilt at {totalHeight:0.###} m with seed {EggSeed}; skipping duplicate message.");
                yield break;
            }
            var half = totalHeight * 0.5f;

            var gen     = Object.FindAnyObjectByType<EggMeshGenerator>();
            var terrain = Object.FindAnyObjectByType<EggTerrain>();
            var shell   = Object.FindAnyObjectByType<EggShellManager>();
            if (gen == null || terrain == null || shell == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Egg] missing mesh/terrain/shell; overtime egg stays at its current size.");
                yield break;
            }

            var heightField = AccessTools.Field(typeof(EggMeshGenerator), "_height");
            if (heightField == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Egg] EggMeshGenerator._height is missing; enlargement skipped.");
                yield break;
            }
            // The unboxing cast requires the field to hold a float.
            float baseHalf = (float)heightField.GetValue(gen);

            // A 0.01 tolerance keeps float noise from counting as growth. A shrink is never
            // applied; without growth the egg is only rebuilt at its current size when forced.
            bool growing = half > baseHalf + 0.01f;
            if (!growing && !forceRebuild)
            {
                // Egg is already at least this size: record and stop.
                AppliedHeight = totalHeight;
                AppliedSeed = EggSeed;
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Egg] already at {baseHalf * 2f:0.###} m; no rebuild needed.");
                yield break;
            }

            if (growing)
            {
                heightField.SetValue(gen, half);

                // The mesh's parent is moved when it has one, so everything under it rises with
                // the egg.
                Transform growRoot = gen.transform.parent != null ? gen.transform.parent : gen.transform;
                // Captured once per scene, since ResetForScene clears the flag. The base stays the
                // pre-overtime egg across several growths.
                if (!_baseCaptured)
                {
                    _baseCaptured = true;
                    _baseRootY = growRoot.position.y;
                    _baseHalf = baseHalf;
                }

                // Lift the root by the added half-height and remember where it should end up.
                Vector3 r = growRoot.position;
                growRoot.position = r + Vector3.up * (half - baseHalf);

                // The target is measured from the root and half-height captured before the first
                // growth, so later growths don't compound. Example: base root Y 0 and half 1.5;
                // growing to 4 m gives half 2 and target 0.5; growing again to 5 m gives target
                // 1.0, while the root itself is lifted 0.5 from wherever it currently sits.
                TargetRootY = _baseRootY + (half - _baseHalf);
                HasTargetRoot = true;
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Egg] growing to {totalHeight:0.###} m tall, radius {gen.Radius:0.###} m, " +
                    $"root Y {r.y:0.###} -> {growRoot.position.y:0.###}.");
            }

            // 7x12x7 by default; grow the height chunk count with the egg.
            var numChunks = new Vector3Int(7, 12, 7);
            var numChunksField = AccessTools.Field(typeof(EggTerrain), "numChunks");
            if (numChunksField != null)
            {
                var cur = (Vector3Int)numChunksField.GetValue(terrain);
                // Height chunks scale with the half-height ratio and never shrink. Example: 12
                // chunks with half 1.5 growing to 2 gives ceil(16) = 16.
                int newY = growing
                    ? Mathf.Max(cur.y, Mathf.CeilToInt(cur.y * half / baseHalf))
                    : cur.y;
                numChunks = new Vector3Int(cur.x, newY, cur.z);
            }

            EggstendedPlayPlugin.Log?.LogInfo($"[Egg] rebuilding overtime egg: grid {numChunks}, seed {EggSeed}.");
            // Order matters here. Resetting the palette destroys the previous themed materials and
            // clears its applied-shell guard, so the shell is recoloured again before the shell
            // and terrain are rebuilt. Renderers are refreshed only after the terrain rebuild has
            // finished.
            EggPalette.ResetForScene();
            EggPalette.ApplyOvertimeShell(shell);
            shell.RebuildForRecipe(shell.InitialChunkCount, 1f);
            yield return terrain.RebuildForRecipe(numChunks);
            EggPalette.RefreshRenderers(shell);

            // The claw's rest anchor must be recaptured after the root moved.
            var intro = Object.FindAnyObjectByType<EggClawIntro>();
            if (intro != null)
            {
                intro.RecaptureEggRest();
                // Raised at most once per scene, so repeated rebuilds don't stack the extra
                // height.
                if (!_releaseHeightApplied)
                {
                    var releaseField = AccessTools.Field(typeof(EggClawIntro), "_releaseHeight");
                    if (releaseField != null)
                    {
                        float r0 = (float)releaseField.GetValue(intro);
                        // Falls back to 1 m when the config entry isn't bound.
                        float extra = EggstendedPlayPlugin.EggReleaseHeightExtra?.Value ?? 1f;
                        releaseField.SetValue(intro, r0 + extra);
                        _releaseHeightApplied = true;
                        EggstendedPlayPlugin.Log?.LogInfo(
                            $"[Egg] claw release height {r0:0.###} -> {r0 + extra:0.###} m.");
                    }
                }
            }
            var vitals = Object.FindAnyObjectByType<EggVitals>();
            if (vitals != null)
                vitals.RecaptureEggCentre();

            AdjustStand();

            // Recorded only after a full rebuild, so an early exit never marks this height and
            // seed as done.
            AppliedHeight = totalHeight;
            AppliedSeed = EggSeed;
            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Egg] overtime egg ready at {totalHeight:0.###} m, seed {EggSeed}.");
        }

        private static void AdjustStand()
        {
            // The flag is set before the lookup, so a missing stand is not searched for again on
            // later rebuilds in this scene.
            if (_standAdjusted) return;
            _standAdjusted = true;

            var stand = Object.FindAnyObjectByType<EggStand>();
            if (stand == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] no EggStand found; pedestal not rescaled.");
                return;
            }

            // Slightly narrower pedestal so the wider egg reads like a natural support, not a coaster.
            var radiusScale = EggstendedPlayPlugin.EggStandRadiusScale?.Value ?? 0.92f;
            var heightScale = EggstendedPlayPlugin.EggStandHeightScale?.Value ?? 1f;

            // The visible pedestal is the "SM_EggStand" object, a child of the stand's parent;
            // scale it in place alongside the EggStand component's own radius/height fields.
            var eggRootTransform = stand.transform.parent;
            Transform pedestalVisual = eggRootTransform != null
                ? eggRootTransform.Find("SM_EggStand") : null;
            if (pedestalVisual == null)
            {
                // Fallback in case the object is renamed/re-parented in a future version of the game.
                foreach (var mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                    if (mr != null && mr.name.IndexOf("SM_EggStand", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    { pedestalVisual = mr.transform; break; }
            }
            if (pedestalVisual != null)
            {
                var scale = pedestalVisual.localScale;
                var newScale = new Vector3(scale.x * radiusScale, scale.y * heightScale, scale.z * radiusScale);
                pedestalVisual.localScale = newScale;
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Egg] pedestal visual SM_EggStand scale {scale} -> {newScale} " +
                    $"(radius {radiusScale:0.###}, height {heightScale:0.###}).");
            }
            else
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] SM_EggStand visual not found; pedestal not rescaled.");

            var radiusField = AccessTools.Field(typeof(EggStand), "radius");
            // The pattern match skips a field that isn't a float, leaving the stand's value
            // untouched.
            if (radiusField != null && radiusField.GetValue(stand) is float r)
                radiusField.SetValue(stand, r * radiusScale);

            var heightField = AccessTools.Field(typeof(EggStand), "height");
            if (heightField != null && heightField.GetValue(stand) is float h)
                heightField.SetValue(stand, h * heightScale);
        }

        // ------------------------------------------------------------------
        // Save marker.
        //
        // A small sidecar next to the selected slot's world save records the run id, the final
        // height and the seed, so a resumed game of the same run can rebuild the same egg.
        // ------------------------------------------------------------------

        private static string MarkerPath() =>
            SaveSlots.WorldPath(SaveSlots.SelectedSlot) + ".overtime";

        internal static void WriteMarker(float height, int seed)
        {
            try
            {
                // A null run id is written as empty, and ReadMarker compares it the same way.
                var run = RunRecord.RunId ?? "";
                // The marker has three lines: run id, height and seed. "R" with the invariant
                // culture makes the height round-trip exactly and parse the same on any locale,
                // e.g. "4.5", never "4,5".
                System.IO.File.WriteAllText(MarkerPath(),
                    run + "\n" +
                    height.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                    seed.ToString(System.Globalization.CultureInfo.InvariantCulture));
                EggstendedPlayPlugin.Verbose("[Egg] overtime marker written.");
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed; the run carries on without a marker.
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] couldn't write the overtime marker: " + ex.Message);
            }
        }

        internal static bool ReadMarker(out float height, out int seed)
        {
            height = 0f; seed = 0;
            try
            {
                var p = MarkerPath();
                if (!System.IO.File.Exists(p)) return false;
                var lines = System.IO.File.ReadAllLines(p);
                // A marker with fewer than three lines counts as absent.
                if (lines.Length < 3) return false;

                // The marker is only valid for the run that wrote it.
                var run = RunRecord.RunId ?? "";
                if (lines[0] != run)
                {
                    EggstendedPlayPlugin.Verbose("[Egg] overtime marker belongs to a different run; ignored.");
                    return false;
                }
                // If the seed fails to parse, height is already set when false is returned.
                // Callers must go by the return value only.
                height = float.Parse(lines[1], System.Globalization.CultureInfo.InvariantCulture);
                seed = int.Parse(lines[2], System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (System.Exception ex)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] couldn't read the overtime marker: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// After a story load finishes, rebuild the egg if a marker says the run continued into
        /// overtime. Without a marker the egg stays at normal size.
        /// </summary>
        internal static void ApplyMarkerAfterLoad()
        {
            // Without a plugin instance to host the coroutine, the marker is not applied.
            if (EggstendedPlayPlugin.Instance != null)
                EggstendedPlayPlugin.Instance.StartCoroutine(ApplyMarkerWhenReady());
        }

        private static IEnumerator ApplyMarkerWhenReady()
        {
            // Wait (up to 600 frames) for the load to finish and the terrain to exist, then one more frame.
            for (int i = 0; i < 600; i++)
            {
                // The wait is capped at 600 frames. After that the marker is applied anyway,
                // whatever the load state.
                if (!SaveManager.LoadInProgress && SaveManager.Instance != null
                    && Object.FindAnyObjectByType<EggTerrain>() != null) break;
                yield return null;
            }
            yield return null;

            if (!ReadMarker(out float height, out int seed)) yield break;

            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Egg] overtime marker found ({height:0.###} m, seed {seed}); rebuilding after load.");
            // The seed is set before the rebuild. That way the duplicate check compares against it
            // and the egg salt patch rerolls with it.
            SetSeed(seed);
            yield return ResizeAndRebuild(height, true);
        }
    }

    /// <summary>
    /// Claw intro: anchor at the rebuilt mesh's current root.
    /// </summary>
    [HarmonyPatch(typeof(EggClawIntro), "Play")]
    internal static class EggClawIntroPlayPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EggClawIntro __instance)
        {
            if (__instance == null) return;

            // Re-apply the target root Y at intro start, in case the root was moved after the rebuild.
            if (EggEnlargement.HasTargetRoot &&
                AccessTools.Field(typeof(EggClawIntro), "_eggRoot")?.GetValue(__instance) is Transform root &&
                root != null)
            {
                var p = root.position;
                // Positions within 0.01 m of the target are left alone.
                if (Mathf.Abs(p.y - EggEnlargement.TargetRootY) > 0.01f)
                {
                    EggstendedPlayPlugin.Log?.LogInfo(
                        $"[Egg] claw play: correcting egg root Y {p.y:0.###} -> {EggEnlargement.TargetRootY:0.###}.");
                    root.position = new Vector3(p.x, EggEnlargement.TargetRootY, p.z);
                }
            }

            // Recaptured after any root correction, so the claw rests at the corrected height.
            __instance.RecaptureEggRest();
            var restField = AccessTools.Field(typeof(EggClawIntro), "_eggRestY");
            if (restField != null)
                EggstendedPlayPlugin.Log?.LogInfo($"[Egg] claw play: recaptured rest Y {restField.GetValue(__instance)}.");
        }
    }

    /// <summary>
    /// Reroll the egg salt once an overtime seed is active, and only in story mode.
    /// </summary>
    [HarmonyPatch(typeof(WorldSeed), "EggSalt")]
    internal static class WorldSeedEggSaltPatch
    {
        [HarmonyPostfix]
        private static void Postfix(string salt, ref string __result)
        {
            // The salt changes only while a seed is active, and ResetForScene clears that.
            // Different seeds give different salts, e.g. seed 7 turns "egg" into "egg#overtime7".
            if (EggEnlargement.EggSeedActive && GameMode.IsStory)
                __result = salt + "#overtime" + EggEnlargement.EggSeed;
        }
    }

    /// <summary>
    /// If a resumed save was written after overtime started, put the egg back to its grown size
    /// once the load has finished. The rebuild is chained off ResetToStartOfDay.
    /// </summary>
    [HarmonyPatch(typeof(BreakManager), "ResetToStartOfDay")]
    internal static class BreakManagerResetToStartOfDayPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Skipped while the overtime flow suppresses the marker.
            if (!OvertimeFlow.SuppressMarker)
                EggEnlargement.ApplyMarkerAfterLoad();
        }
    }
}
