using System.IO;
using UnityEngine;

namespace CrackEggstendedPlay;

// Decal overlays for the alien and phoenix palettes, loaded from PNG files
// that ship next to the plugin.
internal static class EggDecals
{
    /// <summary>
    /// DecalTests writes the same shader globals, so whichever applies last decides the overlay.
    /// </summary>
    private const string TextureId = "_EggTexture";
    private const string AmountId = "_EggTextureAmount";

    private static Group _active;

    internal static string LastApplied { get; private set; } = "none";

    /// <summary>
    /// Decal files are looked up beside the plugin assembly; an empty folder makes the path
    /// relative to the working directory.
    /// </summary>
    private static string Folder =>
        Path.GetDirectoryName(typeof(EggDecals).Assembly.Location) ?? string.Empty;

    internal static void ApplyForPalette(string palette)
    {
        // A missing config entry counts as enabled.
        if (EggstendedPlayPlugin.DecalsEnabled != null && EggstendedPlayPlugin.DecalsEnabled.Value == false)
        {
            Clear();
            return;
        }

        Group group = string.Equals(palette, "alien", System.StringComparison.OrdinalIgnoreCase)
            ? Alien
            : string.Equals(palette, "phoenix", System.StringComparison.OrdinalIgnoreCase)
                ? Phoenix
                : null;

        if (group == null)
        {
            EggstendedPlayPlugin.Log?.LogInfo("[Decal] palette " + palette + " -> none (this palette ships without a decal).");
            Clear();
            return;
        }

        _active = group;
        int pick = EggstendedPlayPlugin.DecalsRandom == null || EggstendedPlayPlugin.DecalsRandom.Value
            ? Random.Range(0, group.Names.Length)
            : 0;
        // Never repeats the previous sheet when the group has more than one. With random off, this
        // makes successive calls alternate between the first two sheets.
        if (pick == group.LastPick && group.Names.Length > 1)
            pick = (pick + 1) % group.Names.Length;

        EggstendedPlayPlugin.Log?.LogInfo(
            $"[Decal] palette {palette} -> set of {group.Names.Length}; picking one at random.");
        Apply(group, pick);
    }

    /// <summary>
    /// Does nothing until a palette has activated a group.
    /// </summary>
    internal static void Force(int index)
    {
        if (_active == null)
            return;
        Apply(_active, index);
    }

    private static void Apply(Group group, int index)
    {
        // Wraps any index into range, negatives included: -1 with 4 sheets gives 3, and 5 gives 0.
        index = ((index % group.Names.Length) + group.Names.Length) % group.Names.Length;
        Texture2D tex = group.Cache[index];
        if (tex == null)
        {
            string path = Path.Combine(Folder, group.Names[index]);
            if (!File.Exists(path))
            {
                EggstendedPlayPlugin.Log?.LogError("[Decal] missing decal file: " + path);
                // A missing or undecodable file leaves the previous overlay and LastApplied
                // unchanged. Nothing is cached, so the next call tries the file again.
                return;
            }

            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.name = group.Names[index];
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            // LoadImage resizes the 2x2 placeholder to the image size; markNonReadable false keeps
            // the CPU-side pixels.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), markNonReadable: false))
            {
                EggstendedPlayPlugin.Log?.LogError("[Decal] could not decode " + path);
                return;
            }
            group.Cache[index] = tex;
        }

        group.LastPick = index;
        _active = group;
        LastApplied = group.Names[index];

        Shader.SetGlobalTexture(TextureId, tex);
        Shader.SetGlobalFloat(AmountId, 1f);
        EggstendedPlayPlugin.Log?.LogInfo(
            $"[Decal] sheet {index + 1}/{group.Names.Length} '{group.Names[index]}' applied.");
    }

    internal static void Clear()
    {
        if (LastApplied != "none")
            EggstendedPlayPlugin.Log?.LogInfo("[Decal] overlay cleared.");
        // Only the amount is zeroed; the last texture stays bound to the global.
        Shader.SetGlobalFloat(AmountId, 0f);
        LastApplied = "none";
        _active = null;
    }

    // Logs which decal files are present next to the plugin.
    internal static void Audit()
    {
        foreach ((string what, Group group) in new[] { ("alien", Alien), ("phoenix", Phoenix) })
            foreach (string file in group.Names)
            {
                string path = Path.Combine(Folder, file);
                EggstendedPlayPlugin.Log?.LogInfo($"[Decal] audit {what}: {file} {(File.Exists(path) ? "present" : "MISSING")}");
            }
    }

    private static readonly Group Alien = new Group(
        "alien_script_1.png",
        "alien_script_2.png",
        "alien_script_3.png",
        "alien_script_4.png");

    private static readonly Group Phoenix = new Group(
        "phoenix_1.png",
        "phoenix_2.png");

    private sealed class Group
    {
        internal readonly string[] Names;
        /// <summary>
        /// One slot per file name; loaded textures are never released here.
        /// </summary>
        internal readonly Texture2D[] Cache;
        internal int LastPick = -1;

        internal Group(params string[] names)
        {
            Names = names;
            Cache = new Texture2D[names.Length];
        }
    }
}
