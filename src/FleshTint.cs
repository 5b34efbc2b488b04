using System.Collections.Generic;
using UnityEngine;

namespace CrackEggstendedPlay
{
    /// <summary>
    /// Pushes this level's flesh hues into the `_HueShift` property of the materials the terrain
    /// is drawn with: blight materials get the blight colour, all others the tissue colour.
    ///
    /// Hue, saturation and value are packed into one float, with saturation and value each in
    /// 41 steps.
    /// </summary>
    internal static class FleshTint
    {
        /// <summary>The tissue/blight colours, as hex strings, per level palette.</summary>
        private static readonly Dictionary<string, (string tissue, string blight)> Palette =
            new Dictionary<string, (string, string)>
            {
                //                tissue      blight
                ["robin"]   = ("#ecec8c", "#c692fe"),
                ["phoenix"] = ("#FF7A00", "#0F00CD"),
                ["alien"]   = ("#CD32CD", "#3CEAEA"),
            };

        /// <summary>
        /// Resolved once and reused for every HasProperty and SetFloat call.
        /// </summary>
        private static readonly int HueShiftId = Shader.PropertyToID("_HueShift");

        /// <summary>
        /// Hue offsets, in degrees, added before encoding for each material family.
        /// </summary>
        private const float TissueOffset = 0f;
        /// <summary>
        /// Added to the blight hue before it wraps, e.g. a hue of 0 becomes -85 and then 275.
        /// </summary>
        private const float BlightOffset = -85f;

        private static HashSet<Material> _blightMaterials;

        /// <summary>
        /// Tints the terrain with the named palette. Unknown or null palettes are ignored.
        /// </summary>
        internal static void ApplyForPalette(string palette)
        {
            // Palette keys are matched case-sensitively.
            if (palette != null && Palette.TryGetValue(palette, out var colours))
                Apply(colours.tissue, colours.blight, palette);
        }

        private static void Apply(string tissueHex, string blightHex, string palette)
        {
            float tissue = Encode(tissueHex, TissueOffset);
            float blight = Encode(blightHex, BlightOffset);

            // What each material gets written, collected first so each material is written once.
            var writes = new Dictionary<Material, float>();

            // Cached for the process, including when it is empty.
            var blightMaterials = ResolveBlightMaterials();
            int tissueCount = 0;
            int blightCount = 0;

            // The terrain's own renderers. Each distinct material is visited exactly once.
            foreach (var terrain in Object.FindObjectsByType<EggTerrain>(FindObjectsSortMode.None))
            {
                foreach (var renderer in terrain.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                    {
                        // Materials without `_HueShift` are skipped. One already collected, from
                        // an earlier terrain or from the registry, keeps its first value.
                        if (material == null
                            || !material.HasProperty(HueShiftId)
                            || writes.ContainsKey(material))
                            continue;

                        bool isBlight = blightMaterials.Contains(material);
                        writes[material] = isBlight ? blight : tissue;
                        // The counts cover only materials found on renderers, not those the
                        // registry adds.
                        if (isBlight) blightCount++;
                        else tissueCount++;
                    }

                // The terrain's type registry adds the materials of its recipes.
                terrain.TypeRegistry?.ApplyRecipeHue(writes);
            }

            foreach (var entry in writes)
                entry.Key.SetFloat(HueShiftId, entry.Value);

            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Flesh] palette {palette}: tissue {tissueHex} (encoded {tissue:0}), " +
                $"blight {blightHex} (encoded {blight:0}); {tissueCount} tissue, {blightCount} blight materials.");
        }

        /// <summary>
        /// Packs a colour into one float: the hue in degrees, plus 360 times the saturation step,
        /// plus 360*41 times the value step. The offset is applied to the hue before it wraps.
        /// Unparsable colours encode as 0.
        /// </summary>
        private static float Encode(string hex, float offset)
        {
            // Worked example: "#FF0000" gives hue 0, sat 1, val 1. The multipliers are 1.25 and
            // 1.2, giving steps 5 and 4. The result is 0 + 360*5 + 14760*4 = 60840, or 61115 with
            // the blight offset.
            if (!ColorUtility.TryParseHtmlString(hex, out var color))
                return 0f;

            Color.RGBToHSV(color, out float hue, out float sat, out float val);
            float hueDegrees = hue * 360f + offset;
            // For sat and val in [0, 1] the multipliers stay in [0.75, 1.25] and [0.85, 1.2], so
            // the clamps never bind. The largest possible result, 605159, is below 2^24, so the
            // float holds it exactly.
            float satMul = Mathf.Clamp(0.75f + sat * 0.5f, 0.5f, 1.5f);
            float valMul = Mathf.Clamp(0.85f + val * 0.35f, 0.6f, 1.4f);

            return Wrap(hueDegrees) + 360f * WrapStep(satMul) + 360f * 41f * WrapStep(valMul);
        }

        /// <summary>Brings a hue in degrees into [0, 360).</summary>
        private static float Wrap(float hue)
        {
            // Rounded before wrapping, so the hue is whole degrees: 359.6 rounds to 360 and wraps
            // to 0.
            int d = Mathf.RoundToInt(hue) % 360;
            return d < 0 ? d + 360 : d;
        }

        /// <summary>
        /// Turns a multiplier into integer 5%-steps off 1, clamped to [-20, +20], and wraps
        /// the result into the 41 settings [0, 41).
        /// </summary>
        private static int WrapStep(float multiplier)
        {
            int steps = Mathf.Clamp(Mathf.RoundToInt((multiplier - 1f) / 0.05f), -20, 20);
            // Negative steps land at the top of the range: -1 becomes 40, and -5 becomes 36.
            return (steps + 41) % 41;
        }

        // ------------------------------------------------------------------
        // Materials

        /// <summary>
        /// The level's blight materials, resolved once from the terrain type assets rather than
        /// from material names.
        /// </summary>
        private static HashSet<Material> ResolveBlightMaterials()
        {
            if (_blightMaterials != null) return _blightMaterials;

            _blightMaterials = new HashSet<Material>();
            // Terrain types are loaded from the "Terrain Types" Resources folder. Types with no
            // material are skipped.
            foreach (var terrainType in Resources.LoadAll<TerrainType>("Terrain Types"))
            {
                if (terrainType != null
                    && terrainType.resourceType == ResourceType.Blight
                    && terrainType.material != null)
                {
                    _blightMaterials.Add(terrainType.material);
                }
            }
            return _blightMaterials;
        }
    }
}
