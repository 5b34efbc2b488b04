using System;
using UnityEngine;

namespace CrackEggstendedPlay;

// Four experimental overlay textures for judging how decals map onto the egg.
// Methods 3 and 4 start from the first readable egg skin when one is found;
// otherwise every method starts from a transparent square.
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
        "quad-grid"
    };

    private static int _index = -1;
    private static readonly Texture2D[] Cache = new Texture2D[4];
    private static readonly string[] Glyphs =
    {
        "00100011000010000100001000010001110", // 1
        "01110100010000100110010001000011111", // 2
        "11111000100010000010000011000101110", // 3
        "00010001100101010010111110001000010", // 4
    };

    internal static string Current
    {
        get
        {
            if (_index < 0 || _index >= Names.Length)
                return "none";
            return Names[_index];
        }
    }

    internal static void Cycle()
    {
        // Starts from -1, so the first call applies method 1; wraps after method 4.
        _index = (_index + 1) % Names.Length;
        Apply(_index);
    }

    /// <summary>
    /// mode must be 0–3, since it indexes Cache and Names directly.
    /// </summary>
    internal static void Apply(int mode)
    {
        // Each method is built once; the reference skin is only read on that first build.
        Texture2D tex = Cache[mode] ?? (Cache[mode] = Build(mode));
        if (tex == null)
        {
            EggstendedPlayPlugin.Log?.LogWarning($"[Decal] method {mode + 1} ({Names[mode]}) could not be built.");
            return;
        }

        Shader.SetGlobalTexture(TextureId, tex);
        Shader.SetGlobalFloat(AmountId, 1f);
        EggstendedPlayPlugin.Log?.LogInfo($"[Decal] method {mode + 1}/4 '{Names[mode]}' applied ({tex.width}x{tex.height}).");
    }

    internal static void Clear()
    {
        Shader.SetGlobalFloat(AmountId, 0f);
    }

    private static Texture2D Build(int mode)
    {
        Texture2D reference = FindReferenceSkin();
        RectInt clip = reference != null ? OpaqueBox(reference) : new RectInt(0, 0, Width, Height);
        EggstendedPlayPlugin.Log?.LogInfo(reference != null
            ? $"[Decal] reference skin '{reference.name}' {reference.width}x{reference.height}, opaque box {clip}."
            : "[Decal] no reference skin found; using the full square.");

        Texture2D tex = new Texture2D(Width, Height, TextureFormat.RGBA32, true);
        tex.name = "TEX_Decal_" + Names[mode];
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        Color32[] pixels = new Color32[Width * Height];
        Color32 transparent = new Color32(255, 255, 255, 0);

        // Methods 3 and 4 use the reference skin, stretched to 2048x1024, as background.
        if (mode == 2 && reference != null)
            pixels = ReferencePixels(reference);
        else if (mode == 3 && reference != null)
            pixels = ReferencePixels(reference);
        else
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = transparent;

        Color[] palette =
        {
            new Color(0.91f, 0.08f, 0.24f), // 1 red
            new Color(0.09f, 0.78f, 0.52f), // 2 green
            new Color(0.18f, 0.49f, 1.00f), // 3 blue
            new Color(1.00f, 0.83f, 0.00f), // 4 yellow
        };

        // The digit keeps 35% of the target rectangle in each direction.
        const float margin = 0.35f;
        if (mode == 3)
        {
            // A 3x3 grid of the digit 4 over the opaque box of the reference.
            int cols = Mathf.Max(8, Mathf.RoundToInt(clip.width / 3f));
            int rows = Mathf.Max(8, Mathf.RoundToInt(clip.height / 3f));

            // Each band is a rounded third of the box: a 2048x1024 box gives 683x341 bands. The
            // last column then ends at 2049, and DrawDigit drops pixels outside the texture.
            for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                RectInt band = new RectInt(
                    clip.x + c * cols,
                    clip.y + r * rows,
                    cols,
                    rows);
                DrawDigit(pixels, Inset(band, 0.18f), 4, palette[3]);
            }
        }
        else
        {
            // Method 1 paints over the whole square; methods 2 and 3 clip to
            // the opaque box of the reference.
            RectInt target = mode == 0
                ? new RectInt(0, 0, Width, Height)
                : clip;

            // Insets 0.325 per side: 2048x1024 becomes 716x358 at (666, 333).
            DrawDigit(pixels, Inset(target, (1f - margin) / 2f), mode + 1, palette[mode]);
        }

        tex.SetPixels32(pixels);
        // Rebuilds mipmaps and keeps the pixels readable.
        tex.Apply(true, false);
        return tex;
    }

    private static RectInt Inset(RectInt rect, float margin)
    {
        // Margins are rounded and removed from both sides. Width and height never drop below 8, so
        // a tiny rect can grow past its source.
        int dx = Mathf.RoundToInt(rect.width * margin);
        int dy = Mathf.RoundToInt(rect.height * margin);
        return new RectInt(
            rect.x + dx,
            rect.y + dy,
            Mathf.Max(8, rect.width - dx * 2),
            Mathf.Max(8, rect.height - dy * 2));
    }

    private static Texture2D FindReferenceSkin()
    {
        try
        {
            EggSequence recipes = IncrementalEgg.Recipes;
            if (recipes == null || recipes.eggs == null)
                return null;

            foreach (EggRecipe recipe in recipes.eggs)
                if (recipe != null && recipe.skin != null && recipe.skin.isReadable)
                    return recipe.skin;
        }
        catch (Exception ex)
        {
            EggstendedPlayPlugin.Log?.LogWarning("[Decal] reference skin lookup failed: " + ex.Message);
        }
        return null;
    }

    // Bounds of the skin's opaque pixels, scaled to 2048x1024 target space.
    private static RectInt OpaqueBox(Texture2D tex)
    {
        int minX = tex.width, maxX = -1, minY = tex.height, maxY = -1;
        Color32[] raw = tex.GetPixels32();
        for (int y = 0; y < tex.height; y++)
        for (int x = 0; x < tex.width; x++)
        {
            Color32 p = raw[y * tex.width + x];
            // Alpha of 8 or less counts as transparent.
            if (p.a <= 8)
                continue;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        // With no opaque pixel the box is the skin's own size, not scaled to target space.
        if (maxX < 0)
            return new RectInt(0, 0, tex.width, tex.height);

        // A 1024x512 skin with opaque x 100–299 gives sx 2, so x 200 and width 400.
        float sx = (float)Width / tex.width;
        float sy = (float)Height / tex.height;
        return new RectInt(
            Mathf.FloorToInt(minX * sx),
            Mathf.FloorToInt(minY * sy),
            Mathf.Max(8, Mathf.CeilToInt((maxX - minX + 1) * sx)),
            Mathf.Max(8, Mathf.CeilToInt((maxY - minY + 1) * sy)));
    }

    private static Color32[] ReferencePixels(Texture2D tex)
    {
        Color32[] src = tex.GetPixels32();
        Color32[] dst = new Color32[Width * Height];
        for (int y = 0; y < Height; y++)
        {
            // Nearest-neighbour stretch by integer division: with a 512-tall skin, y 1023 samples
            // row 511.
            int sy = Mathf.Clamp(y * tex.height / Height, 0, tex.height - 1);
            for (int x = 0; x < Width; x++)
            {
                int sx = Mathf.Clamp(x * tex.width / Width, 0, tex.width - 1);
                dst[y * Width + x] = src[sy * tex.width + sx];
            }
        }
        return dst;
    }

    private static void DrawDigit(Color32[] pixels, RectInt rect, int digit, Color ink)
    {
        // 5 wide, 7 tall, each glyph row is 5 chars, row 0 is the top.
        string glyph = Glyphs[Mathf.Clamp(digit, 1, 4) - 1];
        const int gw = 5;
        const int gh = 7;

        // Largest square cell that fits 5x7 in the rect: 716x358 gives 51, so the digit is
        // 255x357, centred.
        int cell = Mathf.Max(1, Mathf.Min(rect.width / gw, rect.height / gh));
        int pw = cell * gw;
        int ph = cell * gh;
        int startX = rect.x + (rect.width - pw) / 2;
        int startY = rect.y + (rect.height - ph) / 2;

        Color32 c = ink;
        for (int gy = 0; gy < gh; gy++)
        for (int gx = 0; gx < gw; gx++)
        {
            // Texture rows count up from the bottom, so glyph row 0, the top, is read when gy is
            // 6.
            if (glyph[(gh - 1 - gy) * gw + gx] != '1')
                continue;

            for (int py = 0; py < cell; py++)
            for (int px = 0; px < cell; px++)
            {
                int y = startY + gy * cell + py;
                int x = startX + gx * cell + px;
                if (x < 0 || x >= Width || y < 0 || y >= Height)
                    continue;
                pixels[y * Width + x] = c;
            }
        }
    }
}
