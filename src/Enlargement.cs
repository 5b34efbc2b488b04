/*
 * Grows the story-mode egg for overtime by writing private fields of scene components through
 * reflection, rebuilding the shell and terrain, and storing the chosen height and seed in a
 * sidecar marker. A resized egg comes from one of two paths. Before EggTerrain.Start,
 * PrepareSavedOvertimeBeforeBuild sees a save whose grid differs from the scene's and applies the
 * marker's height and grid. After a day reset, ApplyMarkerAfterLoad waits for loading to finish
 * and runs ResizeAndRebuild. Static fields on EggEnlargement carry the applied height, seed and
 * target root Y between these paths and the Harmony patches. The salt, restore and claw patches
 * read those fields.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CrackEggstendedPlay
{
    // Overtime egg sizing.
    //
    // An overtime egg is a NORMAL egg that is taller than usual. Every parameter
    // that shapes it is a plain field on the scene components, so enlargement is
    // those fields plus the terrain and shell rebuilds.
    //
    // The egg seed is mixed into WorldSeed.EggSalt(), so the same seed builds
    // the same egg, and two overtime eggs in one run still differ.
    //
    // The size and seed of an overtime egg live in a ".overtime" sidecar file
    // beside the story save, tagged with the save's runId.
    internal static class EggEnlargement
    {
        // State of the mod's overtime egg for the current scene. Cleared by
        // ResetForScene.
        internal static float AppliedHeight;   // 0 = natural size
        internal static int AppliedSeed;       // seed the applied terrain was built with
        internal static float TargetRootY;               // enforced egg-root Y after an overtime resize
        /// <summary>
        /// True once TargetRootY holds a value; the claw Play prefix only moves the egg root when
        /// this is set.
        /// </summary>
        internal static bool HasTargetRoot;

        // Lifted egg root's natural rest Y and half-height, captured once at the
        // first lift, so the target root never compounds across resizes.
        private static float _baseRootY;
        private static float _baseHalf;
        private static bool _baseCaptured;
        /// <summary>
        /// Set once the claw's release height has been raised, so repeated rebuilds in one scene
        /// add ReleaseHeightExtra a single time.
        /// </summary>
        private static bool _releaseHeightApplied;
        /// <summary>
        /// Makes AdjustStand run at most once per scene, since it multiplies scales and would
        /// shrink the pedestal again on every call.
        /// </summary>
        private static bool _standAdjusted;

        // The seed the OVERTIME egg is built with — read by the WorldSeed.EggSalt
        // patch and by ResizeAndRebuild.
        internal static int EggSeed;
        /// <summary>
        /// While false the EggSalt postfix leaves the game's salt untouched; SetSeed turns it on.
        /// </summary>
        internal static bool EggSeedActive;

        /// <summary>
        /// _baseRootY and _baseHalf are not cleared here, but resetting _baseCaptured makes the
        /// next lift capture them afresh.
        /// </summary>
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

        /// <summary>
        /// Also arms the EggSalt patch, so terrain built after this call uses the overtime salt;
        /// call it before any rebuild meant to use this seed.
        /// </summary>
        internal static void SetSeed(int seed)
        {
            EggSeed = seed;
            EggSeedActive = true;
        }

        // Runs before EggTerrain.Start builds the terrain: a saved overtime egg
        // gets its height and terrain grid before the saved snapshot is restored.
        internal static void PrepareSavedOvertimeBeforeBuild()
        {
            string saveRunId;
            // Nothing changes outside story mode or when the save's grid matches the scene's; the
            // runId returned is the save's own, and the marker is checked against it rather than
            // against RunRecord.RunId as ReadMarker does.
            if (!GameMode.IsStory || !SaveNeedsOvertimeBuild(out saveRunId))
                return;

            float height;
            int seed;
            string markerRunId;
            // The marker must name the same run as the save; an empty save runId is rejected even
            // when the marker's runId is also empty.
            if (!ReadMarkerRaw(out height, out seed, out markerRunId) ||
                string.IsNullOrEmpty(saveRunId) || markerRunId != saveRunId)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] overtime save needs a 24 m egg but the marker is missing or belongs to another run.");
                return;
            }

            // FindComponent also reaches inactive objects, which FindAnyObjectByType alone skips.
            EggMeshGenerator meshGen = FindComponent<EggMeshGenerator>();
            EggTerrain terrain = FindComponent<EggTerrain>();
            if (meshGen == null || terrain == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] saved overtime size could not be applied: egg mesh=" +
                    (meshGen != null) + " terrain=" + (terrain != null) + ".");
                return;
            }

            FieldInfo heightField = AccessTools.Field(typeof(EggMeshGenerator), "_height");
            FieldInfo chunksField = AccessTools.Field(typeof(EggTerrain), "numChunks");
            if (heightField == null || chunksField == null)
                return;

            // The seed is set before the terrain builds, so the build's EggSalt call already sees
            // the overtime seed.
            SetSeed(seed);
            float halfHeight = height * 0.5f;
            float current = (float)heightField.GetValue(meshGen);
            // Only a difference over 0.01 m changes the mesh, root and grid; otherwise they are
            // left alone, but the applied height and seed below are still recorded.
            if (Mathf.Abs(halfHeight - current) > 0.01f)
            {
                heightField.SetValue(meshGen, halfHeight);
                Transform root = (meshGen.transform.parent != null)
                    ? meshGen.transform.parent : meshGen.transform;
                // Base values are captured at the first lift only; every later target is measured
                // from them.
                if (!_baseCaptured)
                {
                    _baseCaptured = true;
                    _baseRootY = root.position.y;
                    _baseHalf = current;
                }
                root.position += Vector3.up * (halfHeight - current);
                // Same target rule as in ResizeAndRebuild (base root Y plus half-height minus base
                // half-height), so a later rebuild lands on the same Y.
                TargetRootY = _baseRootY + (halfHeight - _baseHalf);
                HasTargetRoot = true;

                Vector3Int originalChunks = (Vector3Int)chunksField.GetValue(terrain);
                // Mathf.Max keeps the row count from falling when the saved half-height is smaller than
                // the scene's; the grid only grows, as in ResizeAndRebuild.
                int chunksY = Mathf.Max(originalChunks.y, Mathf.CeilToInt(originalChunks.y * halfHeight / current));
                chunksField.SetValue(terrain, new Vector3Int(originalChunks.x, chunksY, originalChunks.z));
            }

            // Recording these lets a later forced ResizeAndRebuild with the same height and seed
            // skip the rebuild and only reapply visuals.
            AppliedHeight = height;
            AppliedSeed = seed;
            EggstendedPlayPlugin.Log?.LogInfo("[Egg] applying saved overtime size before build: " +
                height.ToString("0.###") + " m, seed " + seed + ".");
        }

        /// <summary>
        /// Returns an active instance when one exists, else the first inactive one found, else
        /// null; with several candidates the unsorted search decides which is returned.
        /// </summary>
        private static T FindComponent<T>() where T : Component
        {
            T found = UnityEngine.Object.FindAnyObjectByType<T>();
            if (found != null)
                return found;
            T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (all == null || all.Length == 0)
                return default(T);
            return all[0];
        }

        // A save whose terrain snapshot grid differs from the scene's grid was
        // saved with an overtime egg.
        private static bool SaveNeedsOvertimeBuild(out string runId)
        {
            runId = null;
            try
            {
                // Reads the selected slot's world save directly, ahead of the game's own load.
                string worldPath = SaveSlots.WorldPath(SaveSlots.SelectedSlot);
                if (!File.Exists(worldPath))
                    return false;
                SaveFile.ReadResult saved = SaveFile.ReadPatiently(worldPath, SaveFile.LocalHostId);
                // A missing, unreadable or unparsable save returns false, so no overtime size is
                // applied.
                if (!saved.ok)
                    return false;
                WorldSaveData savedData = JsonUtility.FromJson<WorldSaveData>(saved.json);
                if (savedData == null)
                    return false;
                // runId is filled before the snapshot check so the caller gets it even when the
                // method returns early.
                runId = savedData.runId;

                EggTerrainSnapshot snapshot = savedData.egg?.terrain?.snapshot;
                // A save with no terrain snapshot counts as needing the overtime build; the caller
                // still requires a matching marker before changing anything.
                if (snapshot == null)
                    return true;

                EggTerrain terrain = FindComponent<EggTerrain>();
                FieldInfo chunksField = AccessTools.Field(typeof(EggTerrain), "numChunks");
                // Without the field or the terrain component, the comparison falls back to a fixed
                // 7×10×7 grid.
                Vector3Int live = chunksField != null && terrain != null
                    ? (Vector3Int)chunksField.GetValue(terrain)
                    : new Vector3Int(7, 10, 7);
                // Vector3Int compares component by component, so a difference on any axis counts
                // as a mismatch.
                bool mismatch = snapshot.numChunks != live;
                if (mismatch)
                {
                    EggstendedPlayPlugin.Log?.LogInfo("[Egg] save egg grid " + snapshot.numChunks +
                        " differs from scene " + live + "; overtime size will be applied before build.");
                }
                return mismatch;
            }
            catch (Exception e)
            {
                // Any exception while reading or parsing is logged and treated as no overtime
                // save.
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] couldn't inspect the save for an overtime egg: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same file format as ReadMarker, but hands the marker's runId back instead of checking it
        /// against RunRecord, leaving the caller to compare it with the save's runId.
        /// </summary>
        private static bool ReadMarkerRaw(out float height, out int seed, out string runId)
        {
            height = 0f;
            seed = 0;
            runId = null;
            try
            {
                string markerPath = MarkerPath();
                if (!File.Exists(markerPath))
                    return false;
                string[] lines = File.ReadAllLines(markerPath);
                // Fewer than three lines is treated as no marker; any extra lines are ignored.
                if (lines.Length < 3)
                    return false;
                runId = lines[0];
                // Parsed with the invariant culture to match WriteMarker; a malformed number
                // throws into the catch and returns false, with runId possibly already filled.
                height = float.Parse(lines[1], CultureInfo.InvariantCulture);
                seed = int.Parse(lines[2], CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] couldn't read the overtime marker: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Coroutine that grows the egg to totalHeight metres with the current EggSeed, rebuilds
        /// shell and terrain, then refits claw, vitals and stand. The egg only grows: a height not
        /// above the current one just records the values unless forceRebuild is set, in which case
        /// shell and terrain rebuild at the current size. It yields across the terrain rebuild, so
        /// callers should yield on it.
        /// </summary>
        internal static IEnumerator ResizeAndRebuild(float totalHeight, bool forceRebuild)
        {
            if (!GameMode.IsStory) yield break;
            // A zero or negative height leaves everything unchanged, including AppliedHeight and
            // AppliedSeed.
            if (totalHeight <= 0f) yield break;

            // A forced call matching what is already built, for example after
            // PrepareSavedOvertimeBeforeBuild recorded the saved size and seed, only reapplies
            // shell palette, stand and vitals instead of rebuilding.
            if (forceRebuild &&
                AppliedSeed == EggSeed &&
                Mathf.Abs(AppliedHeight - totalHeight) < 0.01f)
            {
                EggstendedPlayPlugin.Log?.LogInfo("[Egg] already built at " +
                    totalHeight.ToString("0.###") + " m with seed " + EggSeed +
                    "; applying visuals.");
                ApplyLoadedVisuals();
                yield break;
            }

            // EggMeshGenerator._height holds half the egg's height; a totalHeight of 24 writes 12.
            float halfHeight = totalHeight * 0.5f;

            // Unlike the pre-build path, these lookups ignore inactive objects, so a disabled
            // component counts as missing and stops the resize.
            EggMeshGenerator meshGen = UnityEngine.Object.FindAnyObjectByType<EggMeshGenerator>();
            EggTerrain terrain = UnityEngine.Object.FindAnyObjectByType<EggTerrain>();
            EggShellManager shell = UnityEngine.Object.FindAnyObjectByType<EggShellManager>();
            if (meshGen == null || terrain == null || shell == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Egg] missing mesh/terrain/shell; overtime egg stays at its current size.");
                yield break;
            }

            FieldInfo heightField = AccessTools.Field(typeof(EggMeshGenerator), "_height");
            if (heightField == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Egg] EggMeshGenerator._height is missing; enlargement skipped.");
                yield break;
            }
            float current = (float)heightField.GetValue(meshGen);

            // The 0.01 margin keeps float noise from triggering growth; taller decides whether
            // mesh, root and grid grow, while forceRebuild decides whether shell and terrain
            // rebuild anyway.
            bool taller = halfHeight > current + 0.01f;
            if (!taller && !forceRebuild)
            {
                // Records the request as applied even when the egg is larger than asked, so a
                // later forced call with the same height and seed takes the visuals-only path.
                AppliedHeight = totalHeight;
                AppliedSeed = EggSeed;
                EggstendedPlayPlugin.Log?.LogInfo("[Egg] already at " + (current * 2f).ToString("0.###") + " m; no rebuild needed.");
                yield break;
            }

            // ---- Mesh ------------------------------------------------------
            if (taller)
            {
                heightField.SetValue(meshGen, halfHeight);

                // Move the root; if there is no parent the egg IS the root.
                Transform root = (meshGen.transform.parent != null)
                    ? meshGen.transform.parent : meshGen.transform;
                if (!_baseCaptured)
                {
                    _baseCaptured = true;
                    _baseRootY = root.position.y;
                    _baseHalf = current;
                }
                Vector3 before = root.position;
                // The root rises by the half-height gain; growing from half-height 6 to 12 lifts
                // it 6 m.
                root.position = before + Vector3.up * (halfHeight - current);
                // The target is measured from the root Y and half-height captured at the first
                // lift, not from the current position, so repeated resizes don't stack. Example:
                // base root Y 2 and base half 6, grown to half-height 12, gives 2 + (12 - 6) = 8
                // whatever the root was before.
                TargetRootY = _baseRootY + (halfHeight - _baseHalf);
                HasTargetRoot = true;
                EggstendedPlayPlugin.Log?.LogInfo("[Egg] growing to " + totalHeight.ToString("0.###") +
                         " m tall, radius " + meshGen.Radius.ToString("0.###") + " m, " +
                         "root Y " + before.y.ToString("0.###") + " -> " + root.position.y.ToString("0.###") + ".");
            }

            // ---- Terrain ---------------------------------------------------
            // The grid grows in Y with the egg; it never shrinks.
            Vector3Int openingChunks = new Vector3Int(7, 12, 7);
            FieldInfo chunksField = AccessTools.Field(typeof(EggTerrain), "numChunks");
            // If numChunks cannot be found, the rebuild uses the 7×12×7 grid set above instead of
            // one derived from the scene.
            if (chunksField != null)
            {
                Vector3Int originalChunks = (Vector3Int)chunksField.GetValue(terrain);
                // Chunk rows scale with the half-height and round up, but never drop below the original
                // count. Example: 10 rows with the half-height growing from 6 to 12 gives ceil(10 * 12
                // / 6) = 20.
                int chunksY = taller
                    ? Mathf.Max(originalChunks.y, Mathf.CeilToInt(originalChunks.y * halfHeight / current))
                    : originalChunks.y;
                openingChunks = new Vector3Int(originalChunks.x, chunksY, originalChunks.z);
            }

            // ---- Shell rebuild --------------------------------------------
            EggstendedPlayPlugin.Log?.LogInfo("[Egg] rebuilding overtime egg: grid " + openingChunks + ", seed " + EggSeed + ".");
            // Order matters here: made materials are dropped and the overtime shell applied before
            // the shell rebuild, and renderers are refreshed only after the terrain rebuild
            // returns.
            EggPalette.DropMadeMaterials();
            EggPalette.ApplyOvertimeShell(shell);
            shell.RebuildForRecipe(shell.InitialChunkCount, 1f);
            // Yielding the terrain's rebuild coroutine waits for it to finish, so the refresh,
            // claw, vitals and stand steps all see the new terrain.
            yield return terrain.RebuildForRecipe(openingChunks);
            EggPalette.RefreshRenderers(shell);

            // ---- Claw + vitals geometry -----------------------------------
            EggClawIntro claw = UnityEngine.Object.FindAnyObjectByType<EggClawIntro>();
            if (claw != null)
            {
                // Rest is recaptured after the root moved, so the claw's stored rest reflects the
                // lifted egg.
                claw.RecaptureEggRest();
                // The release height is raised by ReleaseHeightExtra once per scene; without the
                // flag every rebuild would stack another increment.
                if (!_releaseHeightApplied)
                {
                    FieldInfo releaseField = AccessTools.Field(typeof(EggClawIntro), "_releaseHeight");
                    if (releaseField != null)
                    {
                        float releaseHeight = (float)releaseField.GetValue(claw);
                        float extraRelease = EggstendedPlayPlugin.ReleaseHeightExtra;
                        releaseField.SetValue(claw, releaseHeight + extraRelease);
                        _releaseHeightApplied = true;
                        EggstendedPlayPlugin.Log?.LogInfo("[Egg] claw release height " +
                            releaseHeight.ToString("0.###") + " -> " +
                            (releaseHeight + extraRelease).ToString("0.###") + " m.");
                    }
                }
            }
            EggVitals vitals = UnityEngine.Object.FindAnyObjectByType<EggVitals>();
            // The vitals recapture the egg centre, which moved with the root.
            if (vitals != null) vitals.RecaptureEggCentre();

            AdjustStand();
            // Applied height and seed are recorded only after every step has run; an early exit
            // above leaves the previous values in place.
            AppliedHeight = totalHeight;
            AppliedSeed = EggSeed;
            EggstendedPlayPlugin.Log?.LogInfo("[Egg] overtime egg ready at " + totalHeight.ToString("0.###") + " m, seed " + EggSeed + ".");
        }

        // Shrinks the pedestal under the grown egg once per scene: the
        // SM_EggStand visual, the stand's cached radius/height, and the UV
        // markers around its rim.
        private static void AdjustStand()
        {
            // The guard is set before any lookup, so a scene with no stand or visual is not
            // retried on later calls.
            if (_standAdjusted) return;
            _standAdjusted = true;

            EggStand stand = UnityEngine.Object.FindAnyObjectByType<EggStand>();
            if (stand == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] no EggStand found; pedestal not rescaled.");
                return;
            }

            float radiusScale = EggstendedPlayPlugin.StandRadiusScale;
            float heightScale = EggstendedPlayPlugin.StandHeightScale;

            Transform parent = stand.transform.parent;
            // The visual is looked up first as a sibling named SM_EggStand, then as any active
            // MeshRenderer whose name contains it, ignoring case; the first hit of that unsorted
            // search wins.
            Transform visual = parent != null ? parent.Find("SM_EggStand") : null;
            if (visual == null)
            {
                foreach (MeshRenderer r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                {
                    if (r != null && r.name.IndexOf("SM_EggStand", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        visual = r.transform;
                        break;
                    }
                }
            }

            if (visual != null)
            {
                Vector3 scale = visual.localScale;
                // X and Z scale by the radius factor and Y by the height factor; a scale of (1, 1,
                // 1) with radius 0.92 and height 0.8 becomes (0.92, 0.8, 0.92).
                Vector3 newScale = new Vector3(scale.x * radiusScale, scale.y * heightScale, scale.z * radiusScale);
                visual.localScale = newScale;
                EggstendedPlayPlugin.Log?.LogInfo("[Egg] pedestal visual SM_EggStand scale " + scale + " -> " + newScale +
                         " (radius " + radiusScale.ToString("0.###") + ", height " + heightScale.ToString("0.###") + ").");
            }
            else
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] SM_EggStand visual not found; pedestal not rescaled.");

            FieldInfo radiusField = AccessTools.Field(typeof(EggStand), "radius");
            float oldStandRadius = 0f;
            if (radiusField != null)
            {
                object value = radiusField.GetValue(stand);
                // The field is rewritten only when it holds a float; otherwise oldStandRadius
                // stays 0 and the UV markers are not moved.
                if (value is float)
                {
                    oldStandRadius = (float)value;
                    radiusField.SetValue(stand, oldStandRadius * radiusScale);
                }
            }

            FieldInfo heightField = AccessTools.Field(typeof(EggStand), "height");
            if (heightField != null)
            {
                object value = heightField.GetValue(stand);
                if (value is float)
                {
                    float oldHeight = (float)value;
                    heightField.SetValue(stand, oldHeight * heightScale);
                }
            }

            // Markers move only when a positive old radius was read, because their rim band is
            // measured from it.
            if (oldStandRadius > 0f)
                AdjustStandUvMarkers(stand, oldStandRadius, radiusScale);
        }

        // Move pedestal UV decals inward with the stand radius. Only markers on
        // the rim (between 0.55 and 1.15 of the old radius, within 3.5 m
        // vertically) are moved.
        private static void AdjustStandUvMarkers(EggStand stand, float oldRadius, float radiusScale)
        {
            Vector3 basePosition = stand.transform.position;
            // An old radius of 5 gives a rim band from 2.75 to 5.75 m horizontally.
            float minR = oldRadius * 0.55f;
            float maxR = oldRadius * 1.15f;
            int moved = 0;
            StringBuilder names = new StringBuilder();
            // Scans every Transform in the scene, inactive ones included, in no set order.
            Transform[] transforms = UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Transform t in transforms)
            {
                if (t == null) continue;

                string nm = t.name;
                // Only names starting with UV_ or Decal Projector, ignoring case, are candidates.
                if (!(nm.StartsWith("UV_", StringComparison.OrdinalIgnoreCase) ||
                      nm.StartsWith("Decal Projector", StringComparison.OrdinalIgnoreCase))) continue;
                Vector3 pos = t.position;
                if (Mathf.Abs(pos.y - basePosition.y) > 3.5f) continue;
                // Y is zeroed so the rim test and the scaling use the horizontal distance from the
                // stand only.
                Vector3 rel = new Vector3(pos.x - basePosition.x, 0f, pos.z - basePosition.z);
                float horizontal = rel.magnitude;
                if (horizontal < minR || horizontal > maxR) continue;

                // A marker's horizontal offset from the stand is multiplied by the radius scale
                // while its Y is kept. Example: with scale 0.92, a
                // marker 5 m out moves to 4.6 m.
                t.position = new Vector3(basePosition.x + rel.x * radiusScale, pos.y,
                                         basePosition.z + rel.z * radiusScale);
                moved++;
                if (names.Length > 0) names.Append(", ");
                names.Append(nm);
            }
            if (moved > 0)
                EggstendedPlayPlugin.Log?.LogInfo("[Egg] moved " + moved + " pedestal UV marker(s) with the crown: " + names + ".");
        }

        /// <summary>
        /// Visuals-only path for an egg already built at the requested size: reapplies the overtime
        /// shell palette, the stand rescale (skipped if already done this scene) and the vitals
        /// centre, without touching mesh, terrain or the claw's release height.
        /// </summary>
        private static void ApplyLoadedVisuals()
        {
            EggShellManager shell = UnityEngine.Object.FindAnyObjectByType<EggShellManager>();
            if (shell != null)
            {
                EggPalette.ApplyOvertimeShell(shell);
                EggPalette.RefreshRenderers(shell);
            }

            AdjustStand();
            EggVitals vitals = UnityEngine.Object.FindAnyObjectByType<EggVitals>();
            if (vitals != null) vitals.RecaptureEggCentre();
        }

        // ---- The on-disk overtime marker ------------------------------------
        //
        // Three lines beside the story save: runId, egg height (metres), egg seed.
        private static string MarkerPath()
        {
            // The marker name follows the selected slot, so each slot keeps its own marker.
            return SaveSlots.WorldPath(SaveSlots.SelectedSlot) + ".overtime";
        }

        internal static void WriteMarker(float height, int seed)
        {
            try
            {
                // A null run id is written as an empty first line, which ReadMarker then matches
                // against a null current run id.
                string rid = RunRecord.RunId ?? "";
                // The "R" round-trip format keeps the height exact when it is parsed back.
                File.WriteAllText(MarkerPath(), rid + "\n" +
                    height.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                    seed.ToString(CultureInfo.InvariantCulture));
                EggstendedPlayPlugin.Verbose("[Egg] overtime marker written.");
            }
            catch (Exception e)
            {
                // Failures are only logged; the caller is not told that no marker was written.
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] couldn't write the overtime marker: " + e.Message);
            }
        }

        /// <summary>
        /// Succeeds only when the first line equals the current RunRecord.RunId, with null read as
        /// empty; another run's marker, a short file or a parse error returns false, and its
        /// outputs should not be used.
        /// </summary>
        internal static bool ReadMarker(out float height, out int seed)
        {
            height = 0f;
            seed = 0;
            try
            {
                string markerPath = MarkerPath();
                if (!File.Exists(markerPath))
                    return false;
                string[] lines = File.ReadAllLines(markerPath);
                if (lines.Length < 3)
                    return false;
                string rid = RunRecord.RunId ?? "";
                if (lines[0] != rid)
                {
                    EggstendedPlayPlugin.Verbose("[Egg] overtime marker belongs to a different run; ignored.");
                    return false;
                }
                height = float.Parse(lines[1], CultureInfo.InvariantCulture);
                seed = int.Parse(lines[2], CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Egg] couldn't read the overtime marker: " + e.Message);
                return false;
            }
        }

        internal static void ApplyMarkerAfterLoad()
        {
            // Without a plugin instance to host the coroutine, nothing happens.
            if (EggstendedPlayPlugin.Instance != null)
                EggstendedPlayPlugin.Instance.StartCoroutine(ApplyMarkerWhenReady());
        }

        private static IEnumerator ApplyMarkerWhenReady()
        {
            // Wait (up to 600 frames) until the save load has finished and the
            // terrain exists.
            for (int i = 0; i < 600; i++)
            {
                // After 600 frames the wait gives up and continues anyway; the marker is still
                // read and the rebuild's own component checks decide what runs.
                if (!SaveManager.LoadInProgress &&
                    SaveManager.Instance != null &&
                    UnityEngine.Object.FindAnyObjectByType<EggTerrain>() != null)
                    break;
                yield return null;
            }
            // One extra frame always passes, even when the loop broke on its first check.
            yield return null;

            float height;
            int seed;
            if (!ReadMarker(out height, out seed)) yield break;
            EggstendedPlayPlugin.Log?.LogInfo("[Egg] overtime marker found (" +
                height.ToString("0.###") + " m, seed " + seed + "); rebuilding after load.");
            // SetSeed comes first so both the terrain salt and the applied-seed comparison see the
            // marker's seed.
            SetSeed(seed);
            // forceRebuild is true so shell and terrain rebuild even at the current size, unless
            // exactly this height and seed were already applied.
            yield return ResizeAndRebuild(height, true);
        }
    }

    /// <summary>
    /// Runs before EggClawIntro.Play so that Play starts from the corrected root and a freshly
    /// captured rest height.
    /// </summary>
    [HarmonyPatch(typeof(EggClawIntro), nameof(EggClawIntro.Play))]
    internal static class EggClawIntroPlayPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EggClawIntro __instance)
        {
            if (__instance == null) return;

            // The delivery lock is begun on every Play, overtime egg or not.
            EggDeliveryLock.Begin("claw play");

            // Put the egg root back at the enforced overtime Y, then recapture
            // the rest height before the claw reads it.
            if (EggEnlargement.HasTargetRoot)
            {
                // Reads the claw's private _eggRoot; if the field is missing or holds no
                // Transform, the root is not moved.
                Transform eggRoot = AccessTools.Field(typeof(EggClawIntro), "_eggRoot")?.GetValue(__instance) as Transform;
                if (eggRoot != null)
                {
                    Vector3 pos = eggRoot.position;
                    if (Mathf.Abs(pos.y - EggEnlargement.TargetRootY) > 0.01f)
                    {
                        EggstendedPlayPlugin.Log?.LogInfo("[Egg] claw play: correcting egg root Y " +
                            pos.y.ToString("0.###") + " -> " + EggEnlargement.TargetRootY.ToString("0.###") + ".");
                        // Only Y is corrected; X and Z stay where they are.
                        eggRoot.position = new Vector3(pos.x, EggEnlargement.TargetRootY, pos.z);
                    }
                }
            }

            // Recapture runs even without a target root, so the claw always reads the root's
            // current Y.
            __instance.RecaptureEggRest();
            FieldInfo f = AccessTools.Field(typeof(EggClawIntro), "_eggRestY");
            if (f != null)
                EggstendedPlayPlugin.Log?.LogInfo("[Egg] claw play: recaptured rest Y " + f.GetValue(__instance) + ".");
        }
    }

    /// <summary>
    /// In story mode with a seed set, the game's return value is discarded and rebuilt from the
    /// salt argument; salt "egg" with seed 42 becomes "egg#overtime42", so different seeds give
    /// different salts.
    /// </summary>
    [HarmonyPatch(typeof(WorldSeed), "EggSalt")]
    internal static class WorldSeedEggSaltPatch
    {
        [HarmonyPostfix]
        private static void Postfix(string salt, ref string __result)
        {
            if (EggEnlargement.EggSeedActive && GameMode.IsStory)
                __result = salt + "#overtime" + EggEnlargement.EggSeed;
        }
    }

    /// <summary>
    /// After the game resets to the start of the day, the marker rebuild starts unless
    /// OvertimeFlow.SuppressMarker is set.
    /// </summary>
    [HarmonyPatch(typeof(BreakManager), "ResetToStartOfDay")]
    internal static class BreakManagerResetToStartOfDayPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!OvertimeFlow.SuppressMarker)
                EggEnlargement.ApplyMarkerAfterLoad();
        }
    }

    // EggTerrain.RestoreSnapshotAsync cannot restore a snapshot whose grid
    // differs from the live terrain. When an overtime marker exists for this
    // run, the restore is skipped and the overtime egg is rebuilt fresh.
    [HarmonyPatch(typeof(EggTerrain), nameof(EggTerrain.RestoreSnapshotAsync))]
    internal static class OvertimeTerrainRestoreFallbackPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EggTerrain __instance, EggTerrainSnapshot snapshot, ref IEnumerator __result)
        {
            // Returning true lets the original restore run; null input, a missing field or a
            // matching grid all pass straight through.
            if (__instance == null || snapshot == null) return true;

            FieldInfo numChunksField = AccessTools.Field(typeof(EggTerrain), "numChunks");
            if (numChunksField == null) return true;
            Vector3Int live = (Vector3Int)numChunksField.GetValue(__instance);
            if (snapshot.numChunks == live) return true;

            float height;
            int seed;
            // Even with mismatched grids, the restore runs unchanged unless a marker for the
            // current run exists.
            if (!EggEnlargement.ReadMarker(out height, out seed)) return true;

            EggstendedPlayPlugin.Log?.LogWarning("[Egg] skipping mismatched terrain restore (" +
                snapshot.numChunks + " vs " + live + "); the overtime egg will rebuild fresh.");
            // An empty coroutine as the result lets any caller yielding on the restore continue at
            // once.
            __result = Empty();
            return false;
        }

        private static IEnumerator Empty()
        {
            yield break;
        }
    }

    /// <summary>
    /// Hooks EggTerrain.Start so the saved overtime height and grid are in place before the terrain
    /// builds.
    /// </summary>
    [HarmonyPatch(typeof(EggTerrain), "Start")]
    internal static class EggTerrainStartOvertimeSizePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            EggEnlargement.PrepareSavedOvertimeBeforeBuild();
        }
    }
}
