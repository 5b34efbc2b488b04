/*
 * Recolours the overtime egg's shell by cloning the game's shell and peelable materials, writing a
 * palette's colours and pattern values into the clones, and assigning them to the
 * EggShellManager's private material fields and to any renderers already built. ApplyOvertimeShell
 * is the entry point. It caches the game's own material pair once per manager, then either hands
 * that pair back (palette "original" or recolouring off) or resolves a Look from config and clones
 * through Recolour. The applied manager, the current material pair, the cached originals and the
 * list of clones are static state shared by every method here. ResetForScene must run on each new
 * scene so nothing from the old egg carries over. Calling DropMadeMaterials and then
 * ApplyOvertimeShell, as ForceReapply does, repaints the same egg.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CrackEggstendedPlay
{
    internal static class EggPalette
    {
        private const string Robin = "robin";
        private const string Phoenix = "phoenix";

        /// <summary>
        /// One palette: hex strings plus pattern floats. The colour properties re-parse on every
        /// read, and an empty or unparsable hex becomes white. Surface1 falls back to BaseHex when
        /// Surface1Hex is unset, and among the presets only phoenix sets it.
        /// </summary>
        private struct Look
        {
            public string BaseHex;
            public string Surface1Hex;
            public string DarkHex;
            public string LightHex;
            public string SpeckleHex;
            public float SpeckleScale;
            public float Strength;
            public float Mottle;
            public float Normal;

            public Color Base => Parse(BaseHex, Color.white);
            public Color Dark => Parse(DarkHex, Color.white);
            public Color Light => Parse(LightHex, Color.white);
            public Color Speckle => Parse(SpeckleHex, Color.white);
            public Color Surface1 => Parse(string.IsNullOrEmpty(Surface1Hex) ? BaseHex : Surface1Hex, Color.white);
        }

        // The material instances this file created. They are destroyed on a scene reset and
        // before a reapply, so a new palette is never shadowed by the cached one.
        private static readonly List<Material> Made = new List<Material>();

        // Every palette name the config accepts.
        internal static readonly string[] Presets =
            {"original", Robin, "redbird", Phoenix, "jade", "alien", "custom"};

        /// <summary>
        /// Holds the name that was actually applied, after random and jade are resolved, or
        /// "original". It reads robin until the first apply.
        /// </summary>
        internal static string ActivePaletteName { get; private set; } = Robin;

        /// <summary>
        /// Neither "custom" nor "original" is a key here. ResolveLook builds custom from config,
        /// and ApplyOvertimeShell handles original before any lookup.
        /// </summary>
        private static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>
        {
            ["robin"] = new Look
            {
                BaseHex = "#BFE9EC",
                DarkHex = "#A8DDE2",
                LightHex = "#DDF6F7",
                SpeckleHex = "#A24E2E",
                SpeckleScale = 60f,
                Strength = 1.0f,
                Mottle = 0.35f,
                Normal = 0.20f
            },
            ["redbird"] = new Look
            {
                // Near-white carrying bright vermilion freckles. Tuned denser/brighter than the
                // robin because the pale tone has far less headroom than pale blue.
                BaseHex = "#F6F2F2",
                DarkHex = "#EAE3E4",
                LightHex = "#FFFFFF",
                SpeckleHex = "#FF5A5A",
                SpeckleScale = 30f,   // more, smaller spots per area
                Strength = 1.15f,
                Mottle = 0.06f,
                Normal = 0.08f
            },
            ["phoenix"] = new Look
            {
                BaseHex = "#FFFFFF",
                Surface1Hex = "#FFE84A",
                DarkHex = "#EFEDE8",
                LightHex = "#FFFFFF",
                SpeckleHex = "#FF7A1A",
                SpeckleScale = 42f,   // finer, broader yolk mottling
                Strength = 1.10f,
                Mottle = 0.45f,       // broad yellow spreads, not just a few flecks
                Normal = 0.12f
            },
            ["jade"] = new Look
            {
                BaseHex = "#A9DFB8",
                DarkHex = "#8AC79B",
                LightHex = "#CFF0D6",
                SpeckleHex = "#EAF6EA",
                SpeckleScale = 22f,
                // Soft enough that the mottling reads as a subtle marble, not fracture.
                Strength = 0.30f,
                Mottle = 0.10f,
                Normal = 0.15f
            },
            ["alien"] = new Look
            {
                // Dark purple shell, soft lilac freckles - a clearly different egg.
                BaseHex = "#4B2380",
                DarkHex = "#2D1250",
                LightHex = "#6B3AA6",
                SpeckleHex = "#D9B8FF",
                SpeckleScale = 16f,
                Strength = 0.45f,
                Mottle = 0.12f,
                Normal = 0.18f
            }
        };

        // The built-in presets picked from for each new egg when Palette = random.
        private static readonly string[] RandomPresets = { Robin, Phoenix, "alien" };

        // Cleared whenever a new EggShellManager is given, so restores/reapplies never
        // leak onto an egg they were not chosen for.
        private static EggShellManager _appliedTo;
        /// <summary>
        /// The pair last assigned to _appliedTo. RefreshRenderers prefers these to reading the
        /// manager's fields.
        /// </summary>
        private static Material _shellMat;
        private static Material _peelMat;

        // The materials the game assigned the very first time we saw its egg.
        private static EggShellManager _originalShell;
        private static Material _originalShellMat;
        private static Material _originalPeelMat;
        /// <summary>
        /// Kept apart from the material fields so a pair that was captured as null still counts as
        /// captured and is not read again for the same manager.
        /// </summary>
        private static bool _originalCaptured;

        // Log a shader description once, from whichever material first reaches the console.
        private static bool _logged;
        /// <summary>
        /// Used only to stop the palette log line repeating while the same name keeps resolving.
        /// ResetForScene does not clear it.
        /// </summary>
        private static string _lastResolved;
        /// <summary>
        /// Written by ResolveLook inside ApplyOvertimeShell and read by Recolour, so the resolve
        /// has to come before any clone is made.
        /// </summary>
        private static Look _resolvedLook;

        internal static void Init()
        {
        }

        /// <summary>
        /// Clears the captured originals as well as the applied state, since a new scene brings a
        /// new manager whose materials must be captured afresh. It then destroys every clone.
        /// </summary>
        internal static void ResetForScene()
        {
            _appliedTo = null;
            _shellMat = null;
            _peelMat = null;
            _originalShell = null;
            _originalShellMat = null;
            _originalPeelMat = null;
            _originalCaptured = false;
            DestroyMade();
        }

        // For debug reapplication: same shell, so the original capture is kept, but
        // ApplyOvertimeShell would otherwise early-exit on _appliedTo and leave the old look.
        internal static void DropMadeMaterials()
        {
            _appliedTo = null;
            _shellMat = null;
            _peelMat = null;
            DestroyMade();
        }

        private static void DestroyMade()
        {
            // Unity's overloaded null check also skips materials that were already destroyed
            // elsewhere.
            for (int i = 0; i < Made.Count; i++)
            {
                if (Made[i] != null)
                {
                    UnityEngine.Object.Destroy(Made[i]);
                }
            }

            // Emptied after destruction so the list never holds dead references and a later reset
            // does not destroy them twice.
            Made.Clear();
        }

        // Remember the game's own material pair, once per EggShellManager instance, so the
        // Original option can restore it without re-locating the asset.
        private static void CaptureOriginal(EggShellManager shell)
        {
            // The cache is tied to one manager instance. A different manager replaces it, while
            // the same manager keeps its first capture even across DropMadeMaterials.
            if (_originalCaptured && ReferenceEquals(_originalShell, shell))
            {
                return;
            }

            // Private game fields looked up by name through Harmony. If a lookup returns null, the
            // null-conditional leaves the cached material null instead of throwing.
            FieldInfo shellField = AccessTools.Field(typeof(EggShellManager), "_shellMaterial");
            FieldInfo peelField = AccessTools.Field(typeof(EggShellManager), "_peelableMaterial");
            _originalShell = shell;
            _originalShellMat = shellField?.GetValue(shell) as Material;
            _originalPeelMat = peelField?.GetValue(shell) as Material;
            _originalCaptured = true;
            EggstendedPlayPlugin.Log?.LogInfo("[Shell] original material cached: "
                + (_originalShellMat != null ? _originalShellMat.name : "null")
                + ", peelable "
                + (_originalPeelMat != null ? _originalPeelMat.name : "null") + ".");
        }

        internal static void ApplyOvertimeShell(EggShellManager shell)
        {
            // Applying twice to the same manager does nothing until _appliedTo is cleared by
            // DropMadeMaterials or ResetForScene.
            if (shell == null || ReferenceEquals(_appliedTo, shell))
            {
                return;
            }

            CaptureOriginal(shell);

            // There are three routes to the stock look: palette "original", a missing RobinEgg
            // entry, or RobinEgg set to false.
            if (string.Equals(RequestedPaletteName(), "original", StringComparison.OrdinalIgnoreCase)
                || EggstendedPlayPlugin.RobinEggShell == null
                || !EggstendedPlayPlugin.RobinEggShell.Value)
            {
                ApplyOriginal(shell);
                return;
            }

            FieldInfo shellField = AccessTools.Field(typeof(EggShellManager), "_shellMaterial");
            FieldInfo peelField = AccessTools.Field(typeof(EggShellManager), "_peelableMaterial");
            // The cached original comes first, so a reapply clones the game's material and not an
            // earlier clone. The field is read only when nothing was cached.
            Material source = _originalShellMat ?? (shellField?.GetValue(shell) as Material);
            // Returns before _appliedTo is set, so a later call tries again.
            if (source == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Shell] no shell material to recolour.");
                return;
            }

            // For random, this is where the pick happens, once per apply. The chosen name is
            // recorded before any material work.
            _resolvedLook = ResolveLook(out string chosen);
            ActivePaletteName = chosen;
            EggstendedPlayPlugin.Log?.LogInfo("[Shell] palette chosen: " + chosen + ".");

            Material shellMat = Recolour(source, "MAT_EggShell_Overtime");
            // Scratch-off uses the peelable variant. Give that its own recoloured instance too,
            // or scratched patches would flash back to the game's material.
            Material peelMat = _originalPeelMat != null
                ? Recolour(_originalPeelMat, "MAT_EggShell_Peelable_Overtime")
                : shellMat;

            shellField.SetValue(shell, shellMat);
            if (peelField != null)
            {
                peelField.SetValue(shell, peelMat);
            }

            // _appliedTo is set only after both fields are assigned, so the early exit above
            // applies only to a completed recolour.
            _shellMat = shellMat;
            _peelMat = peelMat;
            _appliedTo = shell;

            // Renderers built before this point still show the old shell material.
            RefreshRenderers(shell);

            // These receive the resolved name, for example "alien" when the config says random, so
            // they follow the look actually shown.
            EggDecals.ApplyForPalette(chosen);
            AlienDecalGlow.ApplyForPalette(chosen, shell);
            FleshTint.ApplyForPalette(chosen);
            LogMaterialOnce(shellMat);

            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Shell] palette applied: source={source.name}, hasBase={shellMat.HasProperty("_BaseColor")}, "
                + $"base={shellMat.GetColor("_BaseColor")}, speckle={shellMat.GetColor("_SurfaceColor1")}, "
                + $"scale {EggstendedPlayPlugin.EggSpeckleScale2.Value:0.#}.");
        }

        // Hand back the very material the game assigned. No clone and no recolour
        // parameters, so this option always renders as the stock egg.
        private static bool ApplyOriginal(EggShellManager shell)
        {
            // Returns without touching any field or _appliedTo, so the egg keeps whatever material
            // it had.
            if (!_originalCaptured || _originalShellMat == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Shell] original material was not available to restore.");
                return false;
            }

            FieldInfo shellField = AccessTools.Field(typeof(EggShellManager), "_shellMaterial");
            FieldInfo peelField = AccessTools.Field(typeof(EggShellManager), "_peelableMaterial");
            // The game's own instances are assigned directly and never enter Made, so DestroyMade
            // cannot destroy them.
            shellField.SetValue(shell, _originalShellMat);
            if (peelField != null)
            {
                // This may assign null when the game had no peelable material; RefreshRenderers
                // then uses the shell material in its place.
                peelField.SetValue(shell, _originalPeelMat);
            }

            _shellMat = _originalShellMat;
            _peelMat = _originalPeelMat;
            _appliedTo = shell;
            ActivePaletteName = "original";

            RefreshRenderers(shell);
            // A decal or glow may have been added under a previous palette; clear them.
            EggDecals.ApplyOriginal();
            AlienDecalGlow.Clear();
            EggstendedPlayPlugin.Log?.LogInfo(
                "[Shell] original material restored: " + _originalShellMat.name + ".");
            return true;
        }

        /// <summary>
        /// Assigns the current pair to mesh renderers whose material names contain EggShell. It
        /// searches the egg's parent hierarchy, including inactive children, then the manager's
        /// bucket renderers, and scans the whole scene only when nothing changed.
        /// </summary>
        internal static void RefreshRenderers(EggShellManager shell)
        {
            if (shell == null) return;

            // Falls back to the manager's fields when no pair has been recorded, for example when
            // called before any apply.
            Material shellMat = _shellMat ?? AccessTools.Field(typeof(EggShellManager), "_shellMaterial")?.GetValue(shell) as Material;
            Material peelMat = _peelMat ?? AccessTools.Field(typeof(EggShellManager), "_peelableMaterial")?.GetValue(shell) as Material;
            if (shellMat == null) return;
            if (peelMat == null) peelMat = shellMat;

            // The parent is used when one exists so sibling meshes of the shell manager are found
            // too.
            Transform egg = shell.transform.parent != null ? shell.transform.parent : shell.transform;
            var renderers = egg.GetComponentsInChildren<MeshRenderer>(true);
            int refreshed = 0;
            string detail = null;
            foreach (var mr in renderers)
            {
                if (mr == null) continue;
                Material shared = mr.sharedMaterial;
                if (shared == null) continue;
                string n = shared.name;
                // The peelable test has to come first because "EggShell_Peelable" names also
                // contain "EggShell". A clone named MAT_EggShell_Overtime still matches the shell
                // branch, so a reapply finds renderers left on older clones.
                if (n.IndexOf("EggShell_Peelable", StringComparison.Ordinal) >= 0)
                {
                    if (peelMat != null && shared != peelMat)
                    {
                        mr.sharedMaterial = peelMat;
                        refreshed++;
                        detail ??= $"{mr.name}->{peelMat.name}";
                    }
                }
                else if (n.IndexOf("EggShell", StringComparison.Ordinal) >= 0 && shared != shellMat)
                {
                    mr.sharedMaterial = shellMat;
                    refreshed++;
                    detail ??= $"{mr.name}->{shellMat.name}";
                }
            }

            // Indices 0 through 13 go to GetBucketRenderer. Each non-null result not already
            // showing shellMat gets it and is counted.
            for (int bucket = 0; bucket < 14; bucket++)
            {
                var bucketRenderer = shell.GetBucketRenderer(bucket);
                if (bucketRenderer != null && bucketRenderer.sharedMaterial != shellMat)
                {
                    bucketRenderer.sharedMaterial = shellMat;
                    refreshed++;
                }
            }

            // This also runs when every renderer was already current, because nothing was counted.
            // The scene scan does not compare materials and covers any active renderer in the
            // scene with a matching name, not only this egg's.
            if (refreshed == 0)
            {
                // Without a FindObjectsInactive argument this finds only active objects, unlike
                // the hierarchy search above.
                var sceneRenderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
                foreach (var mr in sceneRenderers)
                {
                    Material shared = mr != null ? mr.sharedMaterial : null;
                    if (shared == null) continue;
                    string n = shared.name;
                    if (n.IndexOf("EggShell_Peelable", StringComparison.Ordinal) >= 0 && peelMat != null)
                    {
                        mr.sharedMaterial = peelMat;
                        refreshed++;
                    }
                    else if (n.IndexOf("EggShell", StringComparison.Ordinal) >= 0)
                    {
                        mr.sharedMaterial = shellMat;
                        refreshed++;
                    }
                }
            }

            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Shell] refreshed {refreshed} renderer(s) under {egg.name}"
                + (detail != null ? $"; first {detail}" : string.Empty) + ".");
        }

        /// <summary>
        /// Each call adds a new clone to Made for later destruction. Every property is set only
        /// when the shader declares it, so one set of writes works whether the shader uses
        /// _BaseColor or _Color.
        /// </summary>
        private static Material Recolour(Material source, string name)
        {
            var material = new Material(source)
            {
                name = name
            };
            Made.Add(material);

            Look look = _resolvedLook;
            // Whichever BaseColor key the shader really uses, all three shades, surface 1,
            // surface 2, and the mottle scale.
            SetColor(material, "_BaseColor", look.Base);
            SetColor(material, "_Color", look.Base);
            SetColor(material, "_BaseColorDark", look.Dark);
            SetColor(material, "_BaseColorLight", look.Light);
            SetColor(material, "_SurfaceColor1", look.Surface1);
            SetColor(material, "_SurfaceColor2", look.Speckle);
            // Surface scale 1 (8) and noise scale (20) are the same for every palette. Mottle
            // feeds both _SurfaceIntensity1 and _SurfaceBlend.
            SetFloat(material, "_SurfaceScale1", 8f);
            SetFloat(material, "_SurfaceScale2", look.SpeckleScale);
            SetFloat(material, "_SurfaceIntensity1", look.Mottle);
            SetFloat(material, "_SurfaceIntensity2", look.Strength);
            SetFloat(material, "_SurfaceBlend", look.Mottle);
            // Pattern intensity follows speckle strength: robin 1.0 gives 1.5, and redbird 1.15
            // gives 1.725.
            SetFloat(material, "_PatternIntensity", 1.5f * look.Strength);
            SetFloat(material, "_NoiseScale", 20f);
            SetFloat(material, "_NormalStrength", look.Normal);
            return material;
        }

        private static string RequestedPaletteName()
        {
            // A missing entry or null value means robin. Trimming and lowercasing let " Alien "
            // match "alien".
            return (EggstendedPlayPlugin.ShellPalette?.Value ?? Robin)
                .Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Resolves in this order: random pick, jade remap, custom build, preset lookup, robin
        /// fallback. chosen always returns the final name.
        /// </summary>
        private static Look ResolveLook(out string chosen)
        {
            var value = RequestedPaletteName();
            if (value == "random")
            {
                // The integer Range excludes its maximum, so indices 0 to 2 cover all three random
                // presets.
                value = RandomPresets[UnityEngine.Random.Range(0, RandomPresets.Length)];
            }
            // An older config's "jade" is shown as the phoenix look.
            if (value == "jade")
            {
                value = Phoenix;
            }
            chosen = value;
            // Custom values are clamped: a speckle scale of 0 becomes 1, a negative strength
            // becomes 0, and a mottle of 1.4 becomes 1. Normal strength is not clamped, and bad
            // hex strings render white through Look.
            if (value == "custom")
            {
                // The one preset whose colours come from per-colour config keys, so the adjust
                // menu's custom row can hot-edit it. Intensity and mottle keys still apply.
                var custom = new Look
                {
                    BaseHex = EggstendedPlayPlugin.EggBaseColor.Value,
                    DarkHex = EggstendedPlayPlugin.EggBaseDark.Value,
                    LightHex = EggstendedPlayPlugin.EggBaseLight.Value,
                    SpeckleHex = EggstendedPlayPlugin.EggSpeckleColor.Value,
                    SpeckleScale = Mathf.Max(1f, EggstendedPlayPlugin.EggSpeckleScale2.Value),
                    Strength = Mathf.Max(0f, EggstendedPlayPlugin.EggSpeckleStrength.Value),
                    Mottle = Mathf.Clamp01(EggstendedPlayPlugin.EggMottle.Value),
                    Normal = EggstendedPlayPlugin.EggNormalStrength.Value
                };

                if (_lastResolved != "custom")
                {
                    EggstendedPlayPlugin.Log?.LogInfo("[Shell] palette custom: using the per-colour config keys.");
                    _lastResolved = "custom";
                }

                return custom;
            }
            // An unknown name such as "blue" logs a warning and uses robin, and chosen is
            // overwritten so callers report robin.
            if (!Looks.TryGetValue(value, out Look look))
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Shell] unknown palette '" + value + "'; using " + Robin + ". Known: "
                    + string.Join(", ", Presets) + ".");
                value = Robin;
                chosen = Robin;
                look = Looks[Robin];
            }

            // Logs only when the name changes, so alternating random picks log each time while
            // repeated picks stay quiet.
            if (_lastResolved != value)
            {
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Shell] palette {value}: base={look.BaseHex}, speckle={look.SpeckleHex}, "
                    + $"scale={look.SpeckleScale:0.#}, strength={look.Strength:0.##}.");
                _lastResolved = value;
            }

            return look;
        }

        private static void LogMaterialOnce(Material mat)
        {
            // _logged is never reset, so the shader dump happens once per game session, from the
            // first recoloured shell.
            if (_logged || mat == null || mat.shader == null) return;
            _logged = true;
            Shader sh = mat.shader;
            int count = sh.GetPropertyCount();
            var sb = new StringBuilder();
            sb.Append($"[Shell] shader={sh.name} properties={count}");
            for (int i = 0; i < count; i++)
            {
                string prop = sh.GetPropertyName(i);
                ShaderPropertyType type = sh.GetPropertyType(i);
                string extra = string.Empty;
                if (type == ShaderPropertyType.Texture)
                {
                    Texture t = mat.GetTexture(prop);
                    extra = " (" + (t != null ? t.name : "null") + ")";
                }
                sb.Append("\n  ").Append(prop).Append(" : ").Append(type).Append(extra);
            }
            sb.Append("\n  keywords: ").Append(string.Join(",", mat.shaderKeywords));
            EggstendedPlayPlugin.Log?.LogInfo(sb.ToString());
        }

        // Pushes the current config onto the live egg.
        internal static bool ForceReapply(out string message)
        {
            var shell = UnityEngine.Object.FindAnyObjectByType<EggShellManager>();
            if (shell == null)
            {
                message = "No EggShellManager in this scene (overtime egg is not built yet).";
                return false;
            }

            string palette = RequestedPaletteName();
            if (!string.Equals(palette, "original", StringComparison.OrdinalIgnoreCase)
                && (EggstendedPlayPlugin.RobinEggShell == null || !EggstendedPlayPlugin.RobinEggShell.Value))
            {
                message = "Shell recolour is off ([Shell] RobinEgg = false). Use EGG SHELL ORIGINAL to restore it.";
                return false;
            }

            // Clearing _appliedTo here is what stops ApplyOvertimeShell exiting early on the same
            // manager. The captured originals survive, so the new clone is made from the game's
            // material.
            DropMadeMaterials();
            ApplyOvertimeShell(shell);
            // The message echoes the requested name, so random reports 'random'; ActivePaletteName
            // holds the actual pick.
            message = string.Equals(palette, "original", StringComparison.OrdinalIgnoreCase)
                ? "Shell restored to the game's original material."
                : "Shell re-coloured with palette '" + palette + "'.";
            return true;
        }

        private static Color Parse(string hex, Color fallback)
        {
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color c))
            {
                // In a linear colour space project the parsed colour is returned as its .linear
                // value. Otherwise it is returned unchanged.
                return QualitySettings.activeColorSpace != ColorSpace.Linear ? c : c.linear;
            }
            return fallback;
        }

        private static void SetColor(Material mat, string property, Color color)
        {
            if (mat.HasProperty(property)) mat.SetColor(property, color);
        }

        private static void SetFloat(Material mat, string property, float value)
        {
            if (mat.HasProperty(property)) mat.SetFloat(property, value);
        }
    }
}
