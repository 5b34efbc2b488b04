using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// Overtime shell colour. Built-in palettes: robin, redbird, phoenix, jade, alien,
    /// or custom hex colours from the config.
    /// </summary>
    internal static class EggPalette
    {
        // ------------------------------------------------------------------
        // Colour looks.
        //
        // Each look has a base colour with darker and lighter shades, an optional ground
        // colour under the speckle, and a speckle colour with its scale and strength.
        // ------------------------------------------------------------------

        private struct Look
        {
            public string BaseHex, Surface1Hex, DarkHex, LightHex, SpeckleHex;
            public float SpeckleScale, Strength, Mottle, Normal;
            /// <summary>
            /// Colours are parsed on every read; a missing or unparsable hex becomes white.
            /// </summary>
            public Color Base    => Parse(BaseHex,    Color.white);
            public Color Dark    => Parse(DarkHex,    Color.white);
            public Color Light   => Parse(LightHex,   Color.white);
            public Color Speckle => Parse(SpeckleHex, Color.white);
            /// <summary>
            /// An empty Surface1Hex falls back to the base hex.
            /// </summary>
            public Color Surface1 => Parse(string.IsNullOrEmpty(Surface1Hex) ? BaseHex : Surface1Hex, Color.white);
        }

        private static EggShellManager _appliedTo;
        private static Material _shellMat;
        private static Material _peelMat;
        private static string _lastResolved;
        private static Look _resolvedLook;
        private static bool _logged;

        // Materials created here; destroyed on the next scene reset.
        private static readonly List<Material> Made = new List<Material>();

        /// <summary>
        /// These are the names listed when an unknown palette is configured. "custom" has no entry
        /// in Looks; ResolveLook handles it before the lookup.
        /// </summary>
        internal static readonly string[] Presets = { "robin", "redbird", "phoenix", "jade", "alien", "custom" };

        private static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>
        {
            // Pale teal with warm tawny-brown speckles.
            ["robin"]    = new Look { BaseHex = "#BFE9EC", DarkHex = "#A8DDE2", LightHex = "#DDF6F7", SpeckleHex = "#A24E2E", SpeckleScale = 60f, Strength = 1.0f, Mottle = 0.35f, Normal = 0.20f },

            // Off-white / pale milk base with bright red dots.
            ["redbird"]  = new Look { BaseHex = "#F6F2F2", DarkHex = "#EAE3E4", LightHex = "#FFFFFF", SpeckleHex = "#FF5A5A", SpeckleScale = 30f, Strength = 1.15f, Mottle = 0.06f, Normal = 0.08f },

            // White base with a yellow ground and orange speckles.
            ["phoenix"]  = new Look { BaseHex = "#FFFFFF", Surface1Hex = "#FFE84A", DarkHex = "#EFEDE8", LightHex = "#FFFFFF", SpeckleHex = "#FF7A1A", SpeckleScale = 42f, Strength = 1.1f, Mottle = 0.45f, Normal = 0.12f },

            // Jade: sage-green ground with cream/white speckles.
            ["jade"]     = new Look { BaseHex = "#A9DFB8", DarkHex = "#8AC79B", LightHex = "#CFF0D6", SpeckleHex = "#EAF6EA", SpeckleScale = 22f, Strength = 0.30f, Mottle = 0.10f, Normal = 0.15f },

            // Deep aquamarine base with bright blue-white speckles.
            ["alien"]    = new Look { BaseHex = "#7FD8E8", DarkHex = "#57B7C9", LightHex = "#BCEFF8", SpeckleHex = "#E8FDFF", SpeckleScale = 16f, Strength = 0.45f, Mottle = 0.12f, Normal = 0.18f }
        };

        /// <summary>Palette name the last apply resolved to.</summary>
        internal static string ActivePaletteName { get; private set; } = "robin";

        /// <summary>
        /// "random" picks only among these three looks.
        /// </summary>
        private static readonly string[] RandomPresets = { "robin", "phoenix", "alien" };

        // ------------------------------------------------------------------

        internal static void Init()
        {
        }

        internal static void ResetForScene()
        {
            _appliedTo = null;
            _shellMat = null;
            _peelMat = null;
            // Only materials this class made are destroyed. Entries Unity has already destroyed
            // compare equal to null and are skipped.
            for (int i = 0; i < Made.Count; i++)
                if (Made[i] != null) Object.Destroy(Made[i]);
            Made.Clear();
        }

        internal static void ApplyOvertimeShell(EggShellManager shell)
        {
            // Repeat calls for the same shell do nothing until ResetForScene clears _appliedTo.
            // ForceReapply resets first for that reason.
            if (shell == null || _appliedTo == shell) return;
            if (EggstendedPlayPlugin.RobinEggShell == null || !EggstendedPlayPlugin.RobinEggShell.Value) return;

            var shellField = AccessTools.Field(typeof(EggShellManager), "_shellMaterial");
            var peelField = AccessTools.Field(typeof(EggShellManager), "_peelableMaterial");
            var source = shellField?.GetValue(shell) as Material;
            if (source == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Shell] no shell material to recolour.");
                return;
            }

            _resolvedLook = ResolveLook(out string name);
            ActivePaletteName = name;
            EggstendedPlayPlugin.Log?.LogInfo($"[Shell] palette chosen: {name}.");

            var themed = Recolour(source, "MAT_EggShell_Overtime");
            // Same tint on the peelable variant.
            var peelSource = peelField?.GetValue(shell) as Material;
            // Without a peelable source material, the peelable slot gets the themed shell
            // material.
            var themedPeel = peelSource != null ? Recolour(peelSource, "MAT_EggShell_Peelable_Overtime") : themed;
            // shellField can't be null here, since source was read through it.
            shellField.SetValue(shell, themed);
            if (peelField != null) peelField.SetValue(shell, themedPeel);

            _shellMat = themed;
            _peelMat = themedPeel;
            _appliedTo = shell;
            RefreshRenderers(shell);

            EggDecals.ApplyForPalette(name);

            FleshTint.ApplyForPalette(name);

            LogMaterialOnce(themed);
            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Shell] palette applied: source={source.name}, hasBase={themed.HasProperty("_BaseColor")}, " +
                $"base={themed.GetColor("_BaseColor")}, speckle={themed.GetColor("_SurfaceColor1")}, " +
                $"scale {EggstendedPlayPlugin.EggSpeckleScale2.Value:0.#}.");
        }

        /// <summary>Point placed peelable shells (and a reused shell manager) at themed mats.</summary>
        internal static void RefreshRenderers(EggShellManager shell)
        {
            if (shell == null) return;
            var shellField = AccessTools.Field(typeof(EggShellManager), "_shellMaterial");
            var peelField = AccessTools.Field(typeof(EggShellManager), "_peelableMaterial");
            // Falls back to the manager's current materials when nothing has been themed since the
            // last reset.
            var shellMat = _shellMat ?? shellField?.GetValue(shell) as Material;
            var peelMat = _peelMat ?? peelField?.GetValue(shell) as Material;
            if (shellMat == null) return;

            var root = shell.transform.parent != null ? shell.transform.parent : shell.transform;
            var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            int fixedCount = 0;
            string first = null;
            foreach (var mr in renderers)
            {
                if (mr == null) continue;
                var mat = mr.sharedMaterial;
                if (mat == null) continue;
                string n = mat.name;
                // The peelable test must come first. Every "EggShell_Peelable" name also contains
                // "EggShell" and would otherwise get the plain shell material.
                if (n.IndexOf("EggShell_Peelable", System.StringComparison.Ordinal) >= 0)
                {
                    if (peelMat != null && mat != peelMat)
                    {
                        mr.sharedMaterial = peelMat;
                        fixedCount++;
                        if (first == null) first = $"{mr.name}->{peelMat.name}";
                    }
                }
                else if (n.IndexOf("EggShell", System.StringComparison.Ordinal) >= 0)
                {
                    if (mat != shellMat)
                    {
                        mr.sharedMaterial = shellMat;
                        fixedCount++;
                        if (first == null) first = $"{mr.name}->{shellMat.name}";
                    }
                }
            }

            // Bucket renderers 0 to 13 get the shell material whatever their material's name.
            for (int i = 0; i < 14; i++)
            {
                var r = shell.GetBucketRenderer(i);
                if (r != null && r.sharedMaterial != shellMat)
                {
                    r.sharedMaterial = shellMat;
                    fixedCount++;
                }
            }

            // This scene-wide fallback runs only when nothing under the root changed. That also
            // happens when every renderer there was already themed.
            if (fixedCount == 0)
            {
                foreach (var mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                {
                    var mat = mr != null ? mr.sharedMaterial : null;
                    if (mat == null) continue;
                    string n = mat.name;
                    if (n.IndexOf("EggShell_Peelable", System.StringComparison.Ordinal) >= 0 && peelMat != null)
                    { mr.sharedMaterial = peelMat; fixedCount++; }
                    else if (n.IndexOf("EggShell", System.StringComparison.Ordinal) >= 0)
                    { mr.sharedMaterial = shellMat; fixedCount++; }
                }
            }

            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Shell] refreshed {fixedCount} renderer(s) under {root.name}" + (first != null ? "; first " + first : "") + ".");
        }

        /// <summary>
        /// Clones the source material and applies the resolved look's colours and speckle settings.
        /// </summary>
        private static Material Recolour(Material source, string name)
        {
            // Cloned so the source material, which other renderers may share, stays untouched.
            // Tracked in Made so ResetForScene destroys it.
            var mat = new Material(source) { name = name };
            Made.Add(mat);

            var look = _resolvedLook;

            SetColor(mat, "_BaseColor",      look.Base);      // _BaseColor drives the main surface layer
            SetColor(mat, "_Color",          look.Base);
            SetColor(mat, "_BaseColorDark",  look.Dark);
            SetColor(mat, "_BaseColorLight", look.Light);

            // SurfaceColor1 = the ground under the speckle; the base colour unless the look sets its own.
            SetColor(mat, "_SurfaceColor1", look.Surface1);
            SetColor(mat, "_SurfaceColor2", look.Speckle);

            SetFloat(mat, "_SurfaceScale1", 8f);                     // ground mottle scale
            SetFloat(mat, "_SurfaceScale2", look.SpeckleScale);
            SetFloat(mat, "_SurfaceIntensity1", look.Mottle);        // mottle
            SetFloat(mat, "_SurfaceIntensity2", look.Strength);      // speckle
            // Mottle drives both the ground intensity and the blend.
            SetFloat(mat, "_SurfaceBlend",      look.Mottle);
            // Example: robin's strength 1.0 gives 1.5; redbird's 1.15 gives 1.725.
            SetFloat(mat, "_PatternIntensity",  1.5f * look.Strength);
            SetFloat(mat, "_NoiseScale", 20f);
            SetFloat(mat, "_NormalStrength", look.Normal);

            return mat;
        }

        private static Look ResolveLook(out string chosen)
        {
            // A null config reads as robin. Trimming and lowercasing let " Robin " match.
            string p = (EggstendedPlayPlugin.ShellPalette?.Value ?? "robin").Trim().ToLowerInvariant();
            // Random.Range with ints excludes the upper bound, so the index is 0 to 2.
            if (p == "random") p = RandomPresets[Random.Range(0, RandomPresets.Length)];
            // "jade" resolves to the phoenix look, and "phoenix" is the name reported.
            if (p == "jade") p = "phoenix";
            // The chosen name is set before the lookup below. An unknown name, not "robin", is
            // what callers receive and pass on to the decals and flesh tint.
            chosen = p;

            if (p == "custom")
            {
                // Custom values are clamped: speckle scale at least 1, strength at least 0, mottle
                // 0 to 1. Normal strength is used as given.
                var look = new Look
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
                // Logged only when the resolved palette changes.
                if (_lastResolved != "custom")
                {
                    EggstendedPlayPlugin.Log?.LogInfo("[Shell] palette custom: using the per-colour config keys.");
                    _lastResolved = "custom";
                }
                return look;
            }

            if (!Looks.TryGetValue(p, out var found))
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    $"[Shell] unknown palette '{p}'; using robin. Known: {string.Join(", ", Presets)}.");
                p = "robin";
                found = Looks["robin"];
            }

            if (_lastResolved != p)
            {
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Shell] palette {p}: base={found.BaseHex}, speckle={found.SpeckleHex}, " +
                    $"scale={found.SpeckleScale:0.#}, strength={found.Strength:0.##}.");
                _lastResolved = p;
            }
            return found;
        }

        private static void LogMaterialOnce(Material mat)
        {
            // Logs the shader's property list once per process, since ResetForScene doesn't clear
            // _logged.
            if (_logged || mat == null || mat.shader == null) return;
            _logged = true;
            var sh = mat.shader;
            int n = sh.GetPropertyCount();
            var sb = new System.Text.StringBuilder();
            sb.Append($"[Shell] shader={sh.name} properties={n}");
            for (int i = 0; i < n; i++)
            {
                string pn = sh.GetPropertyName(i);
                UnityEngine.Rendering.ShaderPropertyType type = sh.GetPropertyType(i);
                string extra = "";
                if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    var tex = mat.GetTexture(pn);
                    extra = " (" + (tex != null ? tex.name : "null") + ")";
                }
                sb.Append("\n  ").Append(pn).Append(" : ").Append(type).Append(extra);
            }
            sb.Append("\n  keywords: ").Append(string.Join(",", mat.shaderKeywords));
            EggstendedPlayPlugin.Log?.LogInfo(sb.ToString());
        }

        internal static bool ForceReapply(out string message)
        {
            var shell = Object.FindAnyObjectByType<EggShellManager>();
            if (shell == null)
            {
                message = "No EggShellManager in this scene (overtime egg is not built yet).";
                return false;
            }
            if (EggstendedPlayPlugin.RobinEggShell == null || !EggstendedPlayPlugin.RobinEggShell.Value)
            {
                message = "Shell recolour is off ([Shell] RobinEgg = false).";
                return false;
            }

            // Reset first so the applied-shell guard doesn't skip this shell. This also destroys
            // the materials made so far.
            ResetForScene();
            ApplyOvertimeShell(shell);
            message = "Shell re-coloured with palette '" + (EggstendedPlayPlugin.ShellPalette?.Value ?? "robin") + "'.";
            return true;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Parses an HTML hex colour, converting it to linear when the project uses linear colour space.
        /// </summary>
        private static Color Parse(string hex, Color fallback)
        {
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var c))
                return QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;
            return fallback;
        }

        private static void SetColor(Material mat, string property, Color color)
        {
            // Missing properties are skipped, so a shader without some slot is still recoloured
            // where it can be.
            if (mat.HasProperty(property)) mat.SetColor(property, color);
        }

        private static void SetFloat(Material mat, string property, float value)
        {
            if (mat.HasProperty(property)) mat.SetFloat(property, value);
        }
    }
}
