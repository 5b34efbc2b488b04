/*
 * Builds four 2048x1024 test decal textures and installs one at a time as the global shader
 * texture _EggTexture, with _EggTextureAmount set to 1 to show it; Clear sets the amount to 0 to
 * hide it. Each mode draws 5x7 bitmap glyphs in its own ink color: over the full map, over the
 * opaque bounding box of the first readable egg skin, or as a 3x3 grid in that box. Modes 2 and 3
 * also copy the skin itself under the glyphs when one is found. Textures are built on first use
 * and kept in Cache.
 */
using UnityEngine;

namespace CrackEggstendedPlay
{
    internal static class DecalTests
    {
        private const string TextureId = "_EggTexture";
        private const string AmountId = "_EggTextureAmount";
        private const int Width = 2048;
        private const int Height = 1024;

        internal static readonly string[] Names =
        {
            "full-uv",
            "ref-bbox",
            "ref-plus-digit",
            "quad-grid",
        };

        /// <summary>
        /// -1 means nothing applied yet; Current then reports "none", and the first Cycle moves to
        /// mode 0.
        /// </summary>
        private static int _index = -1;
        /// <summary>
        /// Indexed by mode; once built, a texture is reused, so a skin that becomes readable later
        /// does not change it.
        /// </summary>
        private static readonly Texture2D[] Cache = new Texture2D[4];
        /// <summary>
        /// Each entry is 7 rows of 5 characters, top row first, with '1' marking an inked cell;
        /// DrawDigit reads the rows bottom-up because texture row 0 is the bottom.
        /// </summary>
        private static readonly string[] Glyphs =
        {
            "00100" + "01100" + "00100" + "00100" + "00100" + "00100" + "01110",
            "01110" + "10001" + "00001" + "00110" + "01000" + "10000" + "11111",
            "11111" + "00010" + "00100" + "00010" + "00001" + "10001" + "01110",
            "00010" + "00110" + "01010" + "10010" + "11111" + "00010" + "00010",
        };

        internal static string Current
        {
            get { return _index < 0 || _index >= Names.Length ? "none" : Names[_index]; }
        }

        internal static void Cycle()
        {
            // Wraps after the last mode: -1 becomes 0, 0 becomes 1, and 3 becomes 0.
            _index = (_index + 1) % Names.Length;
            Apply(_index);
        }

        /// <summary>
        /// mode must be 0..3, the range of Cache and Names.
        /// </summary>
        internal static void Apply(int mode)
        {
            // The assignment inside ?? stores the new texture, so each mode is built at most once.
            Texture2D tex = Cache[mode] ?? (Cache[mode] = Build(mode));
            if (tex == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Decal] method " + (mode + 1) + " (" + Names[mode] + ") could not be built.");
                return;
            }
            // Set as global shader properties, so any shader reading them sees the texture without
            // per-material setup.
            Shader.SetGlobalTexture(TextureId, tex);
            Shader.SetGlobalFloat(AmountId, 1f);
            EggstendedPlayPlugin.Log?.LogInfo("[Decal] method " + (mode + 1) + "/4 '" + Names[mode] + "' applied ("
                + tex.width + "x" + tex.height + ").");
        }

        internal static void Clear()
        {
            Shader.SetGlobalFloat(AmountId, 0f);
        }

        private static Texture2D Build(int mode)
        {
            Texture2D reference = FindReferenceSkin();
            // Without a reference skin the box is the whole map, so mode 1 places its glyph the
            // same way as mode 0.
            RectInt box = reference != null ? OpaqueBox(reference) : new RectInt(0, 0, Width, Height);
            EggstendedPlayPlugin.Log?.LogInfo(reference != null
                ? "[Decal] reference skin '" + reference.name + "' " + reference.width + "x" + reference.height
                  + ", opaque box " + box + "."
                : "[Decal] no reference skin found; using the full square.");

            // Created with mipmaps; Apply(true, false) recalculates them and keeps the texture
            // readable.
            Texture2D tex = new Texture2D(Width, Height, TextureFormat.RGBA32, true);
            tex.name = "TEX_Decal_" + Names[mode];
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[Width * Height];
            // Fully transparent, so only drawn glyph cells show where no skin is copied.
            Color32 clear = new Color32(255, 255, 255, 0);
            if (mode == 2 && reference != null)
            {
                pixels = ReferencePixels(reference);
            }
            else if (mode == 3 && reference != null)
            {
                pixels = ReferencePixels(reference);
            }
            else
            {
                for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;
            }

            // Demo ink per mode so each one is visibly distinct.
            Color ink = new Color[] { new Color(0.91f, 0.08f, 0.24f), new Color(0.09f, 0.78f, 0.52f),
                                      new Color(0.18f, 0.49f, 1f), new Color(1, 0.83f, 0f) }[mode];
            // The glyph area is the middle 35% in each direction: the margin is (1 - 0.35) / 2 =
            // 0.325 per side, so a 2048 width loses 666 on each side and leaves 716.
            float scale = 0.35f;

            if (mode == 3)
            {
                // 3x3 grid of digits over the opaque box
                int cellW = Mathf.Max(8, Mathf.RoundToInt(box.width / 3f));
                // Each cell is a third of the box, at least 8 px, inset 18% per side: a 1500-wide
                // box gives 500-wide cells, a 90 px margin and a 320 px glyph area.
                int cellH = Mathf.Max(8, Mathf.RoundToInt(box.height / 3f));
                for (int gy = 0; gy < 3; gy++)
                {
                    for (int gx = 0; gx < 3; gx++)
                    {
                        RectInt cell = new RectInt(box.x + gx * cellW, box.y + gy * cellH, cellW, cellH);
                        DrawDigit(pixels, Inset(cell, 0.18f), 4, ink);
                    }
                }
            }
            else
            {
                RectInt area = mode == 0 ? new RectInt(0, 0, Width, Height) : box;
                // mode + 1 selects glyph 1, 2 or 3 for modes 0, 1 and 2.
                DrawDigit(pixels, Inset(area, (1f - scale) / 2f), mode + 1, ink);
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return tex;
        }

        private static RectInt Inset(RectInt rect, float margin)
        {
            // Shrinks the rect by the margin fraction on each side; any side below 8 px after the
            // inset is held at 8.
            int mx = Mathf.RoundToInt(rect.width * margin);
            int my = Mathf.RoundToInt(rect.height * margin);
            return new RectInt(rect.x + mx, rect.y + my,
                Mathf.Max(8, rect.width - mx * 2), Mathf.Max(8, rect.height - my * 2));
        }

        // First readable egg skin, used only as the demo background.
        private static Texture2D FindReferenceSkin()
        {
            try
            {
                // Errors reading the recipes are logged and treated as no skin.
                EggSequence seq = IncrementalEgg.Recipes;
                if (seq == null || seq.eggs == null) return null;
                foreach (EggRecipe recipe in seq.eggs)
                {
                    if (recipe != null && recipe.skin != null && recipe.skin.isReadable) return recipe.skin;
                }
            }
            catch (System.Exception e)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Decal] reference skin lookup failed: " + e.Message);
            }
            return null;
        }

        // Bounding box, in 2048x1024 space, of the skin's visible (alpha) area.
        private static RectInt OpaqueBox(Texture2D tex)
        {
            // Bounds start inverted and any pixel with alpha above 8 widens them; if none
            // qualifies, maxX stays -1 and the source rectangle is returned.
            int minX = tex.width, maxX = -1, minY = tex.height, maxY = -1;
            Color32[] px = tex.GetPixels32();
            for (int y = 0; y < tex.height; y++)
            {
                for (int x = 0; x < tex.width; x++)
                {
                    if (px[y * tex.width + x].a <= 8) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < 0) return new RectInt(0, 0, tex.width, tex.height);
            // Maps the box into map space: a 1024x512 skin visible across x 100..299 gives sx 2,
            // so x 200 and width 400.
            float sx = (float)Width / tex.width, sy = (float)Height / tex.height;
            return new RectInt(Mathf.FloorToInt(minX * sx), Mathf.FloorToInt(minY * sy),
                Mathf.Max(8, Mathf.CeilToInt((maxX - minX + 1) * sx)), Mathf.Max(8, Mathf.CeilToInt((maxY - minY + 1) * sy)));
        }

        // The reference skin stretched to the full map, alpha intact.
        private static Color32[] ReferencePixels(Texture2D tex)
        {
            Color32[] src = tex.GetPixels32();
            Color32[] output = new Color32[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                // Nearest-neighbour sampling by integer division: output row y reads source row y
                // * height / 1024, so a 512-high skin repeats each source row twice.
                int sy = Mathf.Clamp(y * tex.height / Height, 0, tex.height - 1);
                for (int x = 0; x < Width; x++)
                {
                    int sx = Mathf.Clamp(x * tex.width / Width, 0, tex.width - 1);
                    output[y * Width + x] = src[sy * tex.width + sx];
                }
            }
            return output;
        }

        private static void DrawDigit(Color32[] pixels, RectInt rect, int digit, Color ink)
        {
            string glyph = Glyphs[Mathf.Clamp(digit, 1, 4) - 1];
            const int gw = 5, gh = 7;
            // The cell size is the largest whole pixel count that fits 5 columns and 7 rows, at
            // least 1, and the glyph is centered: a 716x358 area gives min(143, 51) = 51, a
            // 255x357 glyph, offset 230 px horizontally.
            int px = Mathf.Max(1, Mathf.Min(rect.width / gw, rect.height / gh));
            int drawW = px * gw, drawH = px * gh;
            int ox = rect.x + (rect.width - drawW) / 2;
            int oy = rect.y + (rect.height - drawH) / 2;
            Color32 c = ink;
            for (int row = 0; row < gh; row++)
            {
                for (int col = 0; col < gw; col++)
                {
                    if (glyph[(gh - 1 - row) * gw + col] != '1') continue;
                    for (int yy = 0; yy < px; yy++)
                    {
                        int py = oy + row * px + yy;
                        // Pixels falling outside the 2048x1024 map are dropped instead of
                        // wrapping.
                        if (py < 0 || py >= Height) continue;
                        for (int xx = 0; xx < px; xx++)
                        {
                            int cx = ox + col * px + xx;
                            if (cx < 0 || cx >= Width) continue;
                            pixels[py * Width + cx] = c;
                        }
                    }
                }
            }
        }
    }
}
