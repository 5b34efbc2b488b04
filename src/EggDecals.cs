using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CrackEggstendedPlay;

/// <summary>
/// Egg decals: the active palette picks one of its decal files and the
/// shader's overlay paints it across the egg.
/// </summary>
/// <remarks>
/// Textures load from the mod folder at runtime and bind as shader globals.
/// </remarks>
internal static class EggDecals {
    /// <summary>
    /// These are shader globals, so every material that samples them is affected.
    /// </summary>
    private const string TextureId = "_EggTexture";
    private const string AmountId = "_EggTextureAmount";

    // Decal sets per palette.
    private static readonly Group Alien = new(new[] {
        "alien_script_1.png", "alien_script_2.png", "alien_script_3.png", "alien_script_4.png",
    });
    private static readonly Group Phoenix = new(new[] { "phoenix_1.png", "phoenix_2.png" });

    /// <summary>The texture behind the global _EggTexture slot.</summary>
    internal static Texture2D? ActiveTexture { get; private set; }
    internal static string LastApplied { get; private set; } = "none";
    private static Group? _active;

    private sealed class Group {
        internal readonly string[] Names;
        internal readonly Texture2D?[] Cache;
        /// <summary>
        /// -1 means no sheet has been shown yet.
        /// </summary>
        internal int LastPick = -1;
        internal Group(string[] names) {
            Names = names;
            Cache = new Texture2D?[names.Length];
        }
    }

    private static string Folder {
        get {
            var location = typeof(EggDecals).Assembly.Location;
            // An empty folder makes Path.Combine yield bare file names, which resolve against the
            // working directory.
            return Path.GetDirectoryName(location) ?? string.Empty;
        }
    }

    /// <summary>Switch the decal global to the active palette's category.</summary>
    internal static void ApplyForPalette(string palette) {
        // The original palette restores whatever the game's own skin shows.
        if (string.Equals(palette, "original", StringComparison.OrdinalIgnoreCase)) {
            ApplyOriginal();
            return;
        }

        // A missing setting counts as enabled.
        if (EggstendedPlayPlugin.DecalsEnabled is not null && !EggstendedPlayPlugin.DecalsEnabled.Value) {
            Clear();
            return;
        }
        Group? group = string.Equals(palette, "alien", StringComparison.OrdinalIgnoreCase) ? Alien
            : string.Equals(palette, "phoenix", StringComparison.OrdinalIgnoreCase) ? Phoenix
            : null;
        if (group is null) {
            EggstendedPlayPlugin.Log?.LogInfo($"[Decal] palette {palette} -> none (this palette ships without a decal).");
            Clear();
            return;
        }
        _active = group;
        // A missing random setting counts as random. When random is off, the pick is always the
        // first sheet.
        int pick = EggstendedPlayPlugin.DecalsRandom is null || EggstendedPlayPlugin.DecalsRandom.Value
            ? UnityEngine.Random.Range(0, group.Names.Length) : 0;
        // Avoids showing the same sheet twice in a row. This also applies to fixed picks: with
        // random off, consecutive calls alternate between the first two sheets. Sets with one
        // sheet repeat it.
        if (pick == group.LastPick && group.Names.Length > 1) {
            pick = (pick + 1) % group.Names.Length;
        }
        EggstendedPlayPlugin.Log?.LogInfo($"[Decal] palette {palette} -> set of {group.Names.Length}; picking one at random.");
        Apply(group, pick);
    }

    /// <summary>Debug verb: apply a specific sheet of the active palette's set.</summary>
    internal static void Force(int index) {
        if (_active is null) {
            return;
        }
        Apply(_active, index);
    }

    private static void Apply(Group group, int index) {
        // This is a true modulo, so any debug index maps into range. With 4 names, -1 becomes 3
        // and 5 becomes 1.
        index = ((index % group.Names.Length) + group.Names.Length) % group.Names.Length;
        var texture = group.Cache[index];
        // If the file is missing or fails to decode, nothing is cached and the globals keep the
        // previous sheet, so a later call retries.
        if (texture is null) {
            var path = Path.Combine(Folder, group.Names[index]);
            if (!File.Exists(path)) {
                EggstendedPlayPlugin.Log?.LogError($"[Decal] missing decal file: {path}");
                return;
            }
            // The 2x2 size is a placeholder that LoadImage replaces. Repeat wrapping lets the
            // overlay tile across the egg.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) {
                name = group.Names[index],
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
            };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) {
                EggstendedPlayPlugin.Log?.LogError($"[Decal] could not decode {path}");
                return;
            }
            group.Cache[index] = texture;
        }

        group.LastPick = index;
        _active = group;
        ActiveTexture = texture;
        LastApplied = group.Names[index];
        AlienDecalGlow.RefreshTexture(texture);

        // Global texture + amount 1.
        Shader.SetGlobalTexture(TextureId, texture);
        Shader.SetGlobalFloat(AmountId, 1f);
        EggstendedPlayPlugin.Log?.LogInfo($"[Decal] sheet {index + 1}/{group.Names.Length} '{group.Names[index]}' applied.");
    }

    /// <summary>
    /// Restores the egg renderer's authentic original state. A vanilla skin
    /// with a reference texture displays that reference; a vanilla skin with
    /// no reference displays none.
    /// </summary>
    internal static string ApplyOriginal() {
        _active = null;
        // Only the first EggSkin found is consulted.
        var egg = UnityEngine.Object.FindAnyObjectByType<EggSkin>();
        if (egg != null && egg.IsWorn && egg.Worn != null) {
            Shader.SetGlobalTexture(TextureId, egg.Worn);
            Shader.SetGlobalFloat(AmountId, 1f);
            LastApplied = egg.Worn.name;
            // The active texture and the glow follow what the global slot now holds.
            ActiveTexture = egg.Worn;
            AlienDecalGlow.RefreshTexture(egg.Worn);
            EggstendedPlayPlugin.Log?.LogInfo($"[Decal] restored the game's original skin '{egg.Worn.name}'.");
            return $"Decal restored to the game's original skin '{egg.Worn.name}'.";
        }

        Shader.SetGlobalFloat(AmountId, 0f);
        LastApplied = "none";
        EggstendedPlayPlugin.Log?.LogInfo("[Decal] restored the game's original decal state: no overlay.");
        AlienDecalGlow.Clear();
        return "Decal restored to the game's original state: no decal overlay.";
    }

    /// <summary>Restore vanilla: the global amount zeroes the overlay.</summary>
    internal static void Clear() {
        if (LastApplied != "none") {
            EggstendedPlayPlugin.Log?.LogInfo("[Decal] overlay cleared.");
        }
        Shader.SetGlobalFloat(AmountId, 0f);
        LastApplied = "none";
        ActiveTexture = null;
        _active = null;
    }

    /// <summary>Log whether both sets are present in the mod folder.</summary>
    internal static void Audit() {
        foreach (var (label, group) in new[] { ("alien", Alien), ("phoenix", Phoenix) }) {
            foreach (var name in group.Names) {
                var path = Path.Combine(Folder, name);
                EggstendedPlayPlugin.Log?.LogInfo($"[Decal] audit {label}: {name} {(File.Exists(path) ? "present" : "MISSING")}");
            }
        }
    }
}
