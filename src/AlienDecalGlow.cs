/*
 * Adds a glowing overlay to the egg shell when the palette is alien or phoenix. ApplyForPalette
 * checks the palette and the current decal texture, lazily builds one shared material from a
 * shader in a platform-specific asset bundle, sets the glow color and rebuilds the overlays. Each
 * overlay is a child GameObject that shares a shell renderer's mesh, scaled slightly outward, and
 * draws it with that material. All overlays sit in the static Layers list so Clear can destroy
 * them. A Harmony postfix on EnableBucketRendering adds overlays for bucket renderers that appear
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace CrackEggstendedPlay
{
    internal static class AlienDecalGlow
    {
        /// <summary>
        /// Joined with "_" and the platform suffix from BundleSuffix to form the bundle file name
        /// next to the plugin assembly, e.g. "alienglow_windows".
        /// </summary>
        private const string BundleBase = "alienglow";
        /// <summary>
        /// Asset name tried first; if the bundle has no shader by this name, LoadShader falls back
        /// to the first shader in the bundle.
        /// </summary>
        private const string ShaderName = "AlienGlow";
        /// <summary>
        /// Assigned as the rendering layer mask of every overlay renderer.
        /// </summary>
        private const int ShellRenderingLayer = 2;
        /// <summary>
        /// Local scale of each overlay, so the copied mesh sits 0.2% outside the source around its
        /// pivot instead of coinciding with the shell's surface.
        /// </summary>
        private const float MeshOffsetScale = 1.002f;

        /// <summary>
        /// Every overlay made by AddLayer; Clear destroys and empties it, and FindLayer searches it
        /// so one renderer never gets two overlays.
        /// </summary>
        private static readonly List<GameObject> Layers = new List<GameObject>();
        private static Material _material;
        private static Shader _shader;
        private static AssetBundle _bundle;
        /// <summary>
        /// Set on the first LoadShader call whether or not loading succeeds, so a missing or broken
        /// bundle is tried only once per process and later calls return the cached, possibly null,
        /// _shader.
        /// </summary>
        private static bool _loadAttempted;
        private static Texture2D _texture;
        /// <summary>
        /// True while overlays are wanted; OnBucketsEnabled adds bucket overlays only when this is
        /// set.
        /// </summary>
        private static bool _active;

        /// <summary>
        /// Palette names are compared case-insensitively, so "Alien" or "PHOENIX" also turn the
        /// glow on; any other palette, a missing decal texture or an unavailable shader clears the
        /// existing overlays instead.
        /// </summary>
        internal static void ApplyForPalette(string palette, EggShellManager shell)
        {
            bool wantsAlien = string.Equals(palette, "alien", StringComparison.OrdinalIgnoreCase);
            bool wantsPhoenix = string.Equals(palette, "phoenix", StringComparison.OrdinalIgnoreCase);
            if (!wantsAlien && !wantsPhoenix)
            {
                Clear();
                return;
            }

            Texture2D tex = EggDecals.ActiveTexture;
            if (tex == null)
            {
                Clear();
                return;
            }

            if (!EnsureMaterial(tex))
            {
                Clear();
                return;
            }

            // Phoenix gets a red-orange glow and alien a violet one; the color lives on the shared
            // material, so it changes every existing overlay at once.
            if (wantsPhoenix)
            {
                _material.SetColor("_GlowColor", new Color(1f, 0.08f, 0.04f, 1f));
            }
            else
            {
                _material.SetColor("_GlowColor", new Color(0.72f, 0.55f, 1f, 1f));
            }
            _active = true;
            Rebuild(shell);
        }

        /// <summary>
        /// Stores the texture and, once a material exists, points it there; a null texture sets
        /// _EggTextureAmount to 0 but leaves the overlays in place. Before any material exists, the
        /// texture is only stored.
        /// </summary>
        internal static void RefreshTexture(Texture2D texture)
        {
            _texture = texture;
            if (_material != null)
            {
                _material.SetTexture("_EggTexture", texture);
                _material.SetFloat("_EggTextureAmount", texture != null ? 1f : 0f);
            }
        }

        /// <summary>
        /// Called from the postfix at the end of this file; bucket renderers that only exist after
        /// EnableBucketRendering would otherwise be missed by an earlier Rebuild.
        /// </summary>
        internal static void OnBucketsEnabled(EggShellManager shell)
        {
            if (!_active || _material == null || shell == null)
            {
                return;
            }

            AddBucketLayers(shell);
        }

        /// <summary>
        /// Destroys every overlay and empties the list while keeping material, shader and bundle
        /// for reuse; null entries are overlays already destroyed along with their parent shell.
        /// </summary>
        internal static void Clear()
        {
            _active = false;
            for (int i = 0; i < Layers.Count; i++)
            {
                if (Layers[i] != null)
                {
                    UnityEngine.Object.Destroy(Layers[i]);
                }
            }
            Layers.Clear();
        }

        /// <summary>
        /// Beyond Clear it destroys the material, so EnsureMaterial builds a new one next time; the
        /// shader and bundle stay loaded and _loadAttempted stays set.
        /// </summary>
        internal static void ResetForScene()
        {
            Clear();
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
            }
            _texture = null;
        }

        /// <summary>
        /// Returns false only when no shader can be had; otherwise makes sure the material exists
        /// and samples the given texture at full amount.
        /// </summary>
        private static bool EnsureMaterial(Texture2D texture)
        {
            if (_material == null)
            {
                Shader shader = LoadShader();
                if (shader == null)
                {
                    EggstendedPlayPlugin.Log?.LogWarning("[Glow] decal glow shader unavailable; glow layer skipped.");
                    return false;
                }

                // Queue 3000 is Unity's Transparent queue, so overlays draw after opaque geometry.
                _material = new Material(shader)
                {
                    name = "MAT_AlienShellGlow",
                    renderQueue = 3000,
                };
                _material.SetColor("_GlowColor", Color.white);
                // Nothing in this class changes the strength after creation.
                _material.SetFloat("_GlowStrength", 4f);
                _material.SetTexture("_EggTexture", texture);
                _material.SetFloat("_EggTextureAmount", 1f);
                EggstendedPlayPlugin.Log?.LogInfo("[Glow] decal glow material created.");
            }

            _texture = texture;
            _material.SetTexture("_EggTexture", texture);
            _material.SetFloat("_EggTextureAmount", 1f);
            return true;
        }

        private static Shader LoadShader()
        {
            if (_loadAttempted)
            {
                return _shader;
            }

            _loadAttempted = true;
            // Directory of the plugin DLL; the fallback to an empty string keeps Path.Combine from
            // receiving null.
            string dir = Path.GetDirectoryName(typeof(AlienDecalGlow).Assembly.Location) ?? string.Empty;
            string suffix = BundleSuffix();
            if (suffix == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Glow] no glow bundle for this platform.");
                return null;
            }

            string path = Path.Combine(dir, BundleBase + "_" + suffix);
            if (!File.Exists(path))
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Glow] alien glow bundle missing: " + path);
                return null;
            }
            try
            {
                // Both a null result and an exception leave the shader null and are logged.
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    EggstendedPlayPlugin.Log?.LogWarning("[Glow] could not load alien glow bundle: " + path);
                    return null;
                }
                _shader = _bundle.LoadAsset<Shader>(ShaderName);
                if (_shader == null)
                {
                    // Fallback when no asset is named AlienGlow: the first shader found in the
                    // bundle is used.
                    var all = _bundle.LoadAllAssets<Shader>();
                    if (all != null && all.Length > 0)
                    {
                        _shader = all[0];
                    }
                }
                if (_shader == null)
                {
                    EggstendedPlayPlugin.Log?.LogError("[Glow] alien glow bundle has no shader.");
                    return null;
                }
                EggstendedPlayPlugin.Log?.LogInfo("[Glow] alien glow shader loaded from " + path + ".");
            }
            catch (Exception e)
            {
                EggstendedPlayPlugin.Log?.LogError("[Glow] alien glow shader load failed: " + e.Message);
                _shader = null;
            }
            return _shader;
        }

        /// <summary>
        /// Only Windows and Linux, player or editor, have a bundle name; every other platform gets
        /// null and the glow is skipped.
        /// </summary>
        private static string BundleSuffix()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "windows";
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor:
                    return "linux";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Starts from an empty list so a palette switch never leaves old overlays. Clear resets
        /// _active, so it is set again here. The combined mesh gets an overlay only outside bucket
        /// mode; bucket overlays are added wherever bucket renderers exist.
        /// </summary>
        private static void Rebuild(EggShellManager shell)
        {
            Clear();
            _active = true;
            // Reads the private _renderGO field by reflection; if the field is absent or not a
            // GameObject, the result is null and the combined overlay is skipped.
            GameObject combined = AccessTools.Field(typeof(EggShellManager), "_renderGO")?.GetValue(shell) as GameObject;
            if (combined != null && !shell.IsBucketMode)
            {
                AddLayer("AlienShellGlowCombined", combined.transform);
            }
            AddBucketLayers(shell);

            if (Layers.Count > 0)
            {
                EggstendedPlayPlugin.Log?.LogInfo("[Glow] decal glow layer attached to " + Layers.Count + " shell mesh(es).");
            }
        }

        /// <summary>
        /// Probes bucket indices 0 through 13, skipping missing renderers and any renderer that
        /// already has an overlay child, so Rebuild followed by OnBucketsEnabled does not stack two
        /// glows.
        /// </summary>
        private static void AddBucketLayers(EggShellManager shell)
        {
            for (int bucket = 0; bucket < 14; bucket++)
            {
                MeshRenderer bucketRenderer = shell.GetBucketRenderer(bucket);
                if (bucketRenderer == null || FindLayer(bucketRenderer.transform) != null) continue;
                AddLayer("AlienShellGlowBucket_" + bucket, bucketRenderer.transform);
            }
        }
        /// <summary>
        /// Matches by direct parent only, which is how AddLayer attaches overlays.
        /// </summary>
        private static GameObject FindLayer(Transform parent)
        {
            for (int i = 0; i < Layers.Count; i++)
            {
                GameObject go = Layers[i];
                if (go != null && go.transform.parent == parent) return go;
            }
            return null;
        }

        private static void AddLayer(string name, Transform source)
        {
            MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
            // A source without a MeshFilter or mesh is skipped and nothing is added to Layers.
            if (sourceFilter == null || sourceFilter.sharedMesh == null) return;
            GameObject go = new GameObject(name);
            // Parenting with worldPositionStays false plus an identity local transform makes the
            // overlay follow the source exactly; only the scale differs.
            go.transform.SetParent(source, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * MeshOffsetScale;
            go.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.renderingLayerMask = ShellRenderingLayer;
            // Shadows and probes are off so the overlay only adds color and casts no second
            // shadow.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            Layers.Add(go);
        }
    }

    [HarmonyPatch(typeof(EggShellManager), "EnableBucketRendering")]
    internal static class EggShellManagerBucketGlowPatch
    {
        [HarmonyPostfix]
        private static void Postfix(EggShellManager __instance)
        {
            AlienDecalGlow.OnBucketsEnabled(__instance);
        }
    }
}
