/*
 * Checks the overtime egg through the debug console. It covers EGG SHELL palettes and their
 * material clones, EGG DECAL sheets and the shader globals they set, glow overlays, the terrain
 * tint, the 24 m resize, the message a late joiner rebuilds from, and the save marker. xUnit
 * builds a new instance per test, so the constructor gives every test a fresh level with the egg
 * commands unlocked. Dispose runs the collected undo actions before releasing the private save
 * slot. Config entries are changed only through Set, which records how to put each one back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using Mirror;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The overtime egg: its look from the console and each build, its size, and its save.</summary>
    [Collection("Game")]
    public sealed class EggTests : IDisposable
    {
        /// <summary>
        /// The plug-in's assembly, used by reflection to reach the decal cache.
        /// </summary>
        private static readonly Assembly Plugin = Game.Plugin;
        /// <summary>
        /// The DLL's folder, where the decal PNGs are read from.
        /// </summary>
        private static readonly string PluginFolder = Path.GetDirectoryName(Host.PluginPath);
        // An empty save slot of its own, so no overtime egg saved by another test loads here.
        private readonly PrivateSlot _slot = new PrivateSlot();
        /// <summary>
        /// Undo actions filled by Set, newest first.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();

        public EggTests()
        {
            // EGG SHELL writes [Shell] Palette; the old value is put back afterwards.
            Set("ShellPalette", Game.Config<string>("ShellPalette").Value);
            // The palette's value from before the test is already recorded, so anything this load
            // or later commands write to it is undone in Dispose.
            Game.NewLevel();
            // DOUBLESHIFT unlocks the egg console commands used below.
            Game.Type("DOUBLESHIFT");
        }

        public void Dispose()
        {
            // The list runs newest first, so a key set twice in one test ends at the value it had
            // before the first Set.
            _restore.ForEach(a => a());
            // The slot is released only after the config is back.
            _slot.Dispose();
        }

        private void Set<T>(string name, T value)
        {
            ConfigEntry<T> entry = Game.Config<T>(name);
            T old = entry.Value;
            // Inserting at the front keeps the undo order the reverse of the set order. The lambda
            // captures this call's entry and old value.
            _restore.Insert(0, () => entry.Value = old);
            entry.Value = value;
        }

        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
        /// <summary>
        /// Includes inactive children and keeps only renderers whose name starts with EggShell_.
        /// </summary>
        private static MeshRenderer[] ShellRenderers() =>
            Find<EggShellManager>().GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("EggShell_")).ToArray();
        /// <summary>
        /// The first shell renderer's shared material, which every palette check reads.
        /// </summary>
        private static Material Combined => ShellRenderers()[0].sharedMaterial;
        /// <summary>
        /// Runs EGG STATUS and takes the text after the 7-character "active:" prefix. First throws
        /// if no such line is printed.
        /// </summary>
        private static string Active() => Game.Type("EGG STATUS").First(l => l.StartsWith("active:")).Substring(7).Trim();
        /// <summary>
        /// Returns the linear form, which is how the shader colours are read back in these tests.
        /// </summary>
        private static Color Hex(string hex) { ColorUtility.TryParseHtmlString(hex, out Color c); return c.linear; }

        // EGG SHELL lists, re-colours every shell renderer with clones, takes the custom keys, restores.
        [Fact]
        public void EggShellRecoloursTheShellAndPutsTheGamesMaterialsBack()
        {
            // With no argument, EGG SHELL only lists the palettes.
            Assert.Contains("palettes: original, robin, redbird, phoenix, jade, alien, custom", Game.Type("EGG SHELL"));
            // Keeps the game's own material references so the restore can be checked by identity.
            Material[] original = ShellRenderers().Select(r => r.sharedMaterial).ToArray();
            Assert.Contains("Shell re-coloured with palette 'alien'.", Game.Type("EGG SHELL ALIEN"));
            // All 16 shell renderers are re-coloured, not only the first.
            Assert.Equal(16, ShellRenderers().Length);
            foreach (MeshRenderer r in ShellRenderers())
            {
                // The peel gets the peelable clone and every other shell gets the plain clone,
                // each with the palette's base and speckle colours.
                Assert.Equal(r.name == "EggShell_Peel" ? "MAT_EggShell_Peelable_Overtime" : "MAT_EggShell_Overtime", r.sharedMaterial.name);
                Assert.Equal(Hex("#4B2380"), r.sharedMaterial.GetColor("_BaseColor"));
                Assert.Equal(Hex("#D9B8FF"), r.sharedMaterial.GetColor("_SurfaceColor2"));
            }
            // The custom palette reads these two hex keys, and Set restores them after the test.
            Set("EggBaseColor", "#FF0000");
            Set("EggSpeckleColor", "#00FF00");
            Game.Type("EGG SHELL CUSTOM");
            Assert.Equal(Hex("#FF0000"), Combined.GetColor("_BaseColor"));
            Assert.Equal(Hex("#00FF00"), Combined.GetColor("_SurfaceColor2"));
            Assert.Contains("Shell restored to the game's original material.", Game.Type("EGG SHELL ORIGINAL"));
            // ORIGINAL puts back the very same material objects, not copies.
            Assert.Equal(original, ShellRenderers().Select(r => r.sharedMaterial).ToArray());
        }

        [Fact]
        public void AnUnknownPaletteChangesNothing()
        {
            // An unknown name prints the error with the list, keeps the game's material and is not
            // written to the config.
            Assert.Contains("unknown palette. palettes: original, robin, redbird, phoenix, jade, alien, custom", Game.Type("EGG SHELL PURPLE"));
            Assert.Equal("MAT_EggShell", Combined.name);
            Assert.NotEqual("purple", Game.Config<string>("ShellPalette").Value);
        }

        [Fact]
        public void EggShellRefusesWhenRecolourIsOffOrThereIsNoEgg()
        {
            // With recolour off, the command refuses and the shell keeps the game's material.
            Set("RobinEggShell", false);
            Assert.Contains("Shell recolour is off ([Shell] RobinEgg = false). Use EGG SHELL ORIGINAL to restore it.", Game.Type("EGG SHELL ALIEN"));
            Assert.Equal("MAT_EggShell", Combined.name);
            UnityEngine.Object.Destroy(GameObject.Find("EggRoot"));
            // Destroy takes effect at the end of the frame, so a frame runs before the command
            // looks for the shell again.
            Engine.Frame();
            Assert.Contains("No EggShellManager in this scene (overtime egg is not built yet).", Game.Type("EGG SHELL ORIGINAL"));
        }

        // EGG DECAL forces a sheet of the active group, or gives back the game's own skin or none.
        [Fact]
        public void EggDecalForcesASheetOrRestoresTheGamesSkin()
        {
            Game.Type("EGG SHELL ALIEN");
            // The number picks a sheet from the active palette's group, here sheet 2 of alien.
            Assert.Contains("decal forced: alien_script_2.png", Game.Type("EGG DECAL 2"));
            Assert.Equal("alien_script_2.png", Shader.GetGlobalTexture("_EggTexture").name);
            // Anything other than 1-4 or ORIGINAL prints the usage line.
            Assert.Contains("usage: EGG DECAL 1-4 | EGG DECAL ORIGINAL", Game.Type("EGG DECAL X"));
            Assert.Contains("Decal restored to the game's original state: no decal overlay.", Game.Type("EGG DECAL ORIGINAL"));
            // With no game skin worn, ORIGINAL turns the decal amount down to 0.
            Assert.Equal(0f, Shader.GetGlobalFloat("_EggTextureAmount"));
            EggSkin skin = Find<EggSkin>();
            // Once the skin reports a worn texture, ORIGINAL hands that same texture to the shader
            // at full amount.
            skin.Worn = new Texture2D(2, 2) { name = "T_EggSkin_Worn" };
            skin.IsWorn = true;
            Assert.Contains("Decal restored to the game's original skin 'T_EggSkin_Worn'.", Game.Type("EGG DECAL ORIGINAL"));
            Assert.Same(skin.Worn, Shader.GetGlobalTexture("_EggTexture"));
            Assert.Equal(1f, Shader.GetGlobalFloat("_EggTextureAmount"));
        }

        // Every overtime build applies the palette; random draws robin, phoenix or alien; jade is phoenix.
        [Fact]
        public void EachOvertimeBuildAppliesThePaletteAndRandomDrawsAmongThree()
        {
            // A fixed seed makes the palette draws repeatable.
            UnityEngine.Random.InitState(4);
            var drawn = new HashSet<string>();
            // Tosses at most 30 times and stops once three different palettes have been seen.
            for (int i = 0; i < 30 && drawn.Count < 3; i++)
            {
                Game.Toss();
                drawn.Add(Active());
                // Each toss logs the chosen palette and applies the overtime clone.
                Assert.True(Game.Logged("[Shell] palette chosen: " + Active() + "."));
                Assert.Equal("MAT_EggShell_Overtime", Combined.name);
            }
            // Sorting makes the comparison independent of draw order. Only these three palettes
            // can come up.
            Assert.Equal(new[] { "alien", "phoenix", "robin" }, drawn.OrderBy(p => p));
            Game.Type("EGG SHELL JADE");
            // Jade is reported as phoenix.
            Assert.Equal("phoenix", Active());
        }

        // The sheets load from the PNGs beside the DLL into the shader globals; Enabled = false clears them.
        [Fact]
        public void DecalSheetsLoadFromBesideTheDllIntoTheShaderGlobals()
        {
            Game.Type("EGG SHELL PHOENIX");
            var texture = (Texture2D)Shader.GetGlobalTexture("_EggTexture");
            // The global texture takes the file name of the phoenix sheet it was loaded from.
            Assert.StartsWith("phoenix_", texture.name);
            Assert.Equal(1f, Shader.GetGlobalFloat("_EggTextureAmount"));
            var file = new Texture2D(2, 2);
            // Reading the same PNG from the DLL's folder and comparing every pixel shows the sheet
            // is loaded unchanged.
            ImageConversion.LoadImage(file, File.ReadAllBytes(Path.Combine(PluginFolder, texture.name)));
            Assert.Equal(file.GetPixels32(), texture.GetPixels32());
            // With decals off, a palette change leaves the decal amount at 0, and the status shows
            // no decal.
            Set("DecalsEnabled", false);
            Game.Type("EGG SHELL ALIEN");
            Assert.Equal(0f, Shader.GetGlobalFloat("_EggTextureAmount"));
            Assert.Contains("decal:      none", Game.Type("EGG STATUS"));
        }

        [Fact]
        public void AMissingDecalFileIsLoggedAndTheSheetKept()
        {
            Game.Type("EGG SHELL PHOENIX");
            // Sheet 1 is loaded and shown first, so it is what remains after the failed load.
            Game.Type("EGG DECAL 1");
            // The plug-in keeps loaded sheets for the process; forget sheet 2 so it is read again.
            object phoenix = Plugin.GetType("CrackEggstendedPlay.EggDecals").GetField("Phoenix", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            ((Array)phoenix.GetType().GetField("Cache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(phoenix)).SetValue(null, 1);
            // Index 1 in Cache is sheet 2. Clearing it above forces the next EGG DECAL 2 to read
            // the file, which stays moved away until the finally puts it back.
            string path = Path.Combine(PluginFolder, "phoenix_2.png");
            File.Move(path, path + ".away");
            try
            {
                Game.Type("EGG DECAL 2");
                // A missing file is logged with its full path, and the shader keeps sheet 1.
                Assert.True(Game.Logged("[Decal] missing decal file: " + path));
                Assert.Equal("phoenix_1.png", Shader.GetGlobalTexture("_EggTexture").name);
            }
            finally { File.Move(path + ".away", path); }
        }

        // Alien and phoenix get glow overlays on each shell mesh and on buckets enabled later.
        [Fact]
        public void GlowOverlaysFollowAlienAndPhoenixOntoTheBuckets()
        {
            Game.Type("EGG SHELL ALIEN");
            EggShellManager shell = Find<EggShellManager>();
            Transform combined = ShellRenderers()[0].transform;
            // The combined shell mesh gets a child overlay whose material uses the AlienGlow
            // shader and the same decal texture as the globals.
            Material glow = combined.Find("AlienShellGlowCombined").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("AlienGlow", glow.shader.name);
            Assert.Same(Shader.GetGlobalTexture("_EggTexture"), glow.GetTexture("_EggTexture"));
            // Buckets enabled after the palette is set still get their own overlay.
            shell.EnableBucketRendering();
            // Bucket indices run from 0 to 13, and each overlay's name carries its bucket's index.
            MeshRenderer[] buckets = Enumerable.Range(0, 14).Select(shell.GetBucketRenderer).ToArray();
            Assert.All(buckets, b => Assert.NotNull(b.transform.Find("AlienShellGlowBucket_" + Array.IndexOf(buckets, b))));
            Game.Type("EGG SHELL PHOENIX");
            // Switching from alien to phoenix keeps the overlays.
            Assert.NotNull(buckets[13].transform.Find("AlienShellGlowBucket_13"));
            Game.Type("EGG SHELL ROBIN");
            // Robin removes the overlays, and the frame lets Destroy finish before the checks.
            Engine.Frame();
            Assert.Null(combined.Find("AlienShellGlowCombined"));
            Assert.All(buckets, b => Assert.Equal(0, b.transform.childCount));
        }

        // The terrain's _HueShift gets each palette's encoded tissue and blight values.
        [Fact]
        public void FleshTintEncodesTissueAndBlightPerPalette()
        {
            // sharedMaterials is read once, and the floats are checked on those same materials
            // after each command, so the palette changes the values in place. Material 0 holds the
            // tissue value and material 1 holds the blight value.
            Material[] chunk = Find<EggTerrain>().GetComponentInChildren<MeshRenderer>().sharedMaterials;
            foreach (var (palette, tissue, blight) in new[] { ("ROBIN", 58740f, 73624f), ("PHOENIX", 60869f, 46239f), ("ALIEN", 45660f, 45095f) })
            {
                Game.Type("EGG SHELL " + palette);
                Assert.Equal(tissue, chunk[0].GetFloat("_HueShift"));
                Assert.Equal(blight, chunk[1].GetFloat("_HueShift"));
            }
        }

        // ResizeAndRebuild, from EGG TOSS, lifts the root, rests the claw on it and lifts its release
        // once, and narrows the stand.
        [Fact]
        public void ResizeAndRebuildGivesThe24MetreEgg()
        {
            EggClawIntro claw = Find<EggClawIntro>();
            // The first toss lifts the egg root to y 8, rests the claw at 8 and sets its release
            // at 9.
            Game.Toss();
            Assert.Equal(8f, GameObject.Find("EggRoot").transform.position.y);
            Assert.Equal((8f, 9f), (claw.EggRestY, claw.ReleaseHeight));
            // A second toss keeps the same claw and does not lift the release again.
            Game.Toss();
            Assert.Same(claw, Find<EggClawIntro>());
            Assert.Equal(9f, claw.ReleaseHeight);
            // The stand is narrowed to 0.92 on x and z.
            Assert.Equal(new Vector3(0.92f, 1f, 0.92f), GameObject.Find("SM_EggStand").transform.localScale);
        }

        // An unknown [Shell] Palette builds robin's egg: its shell, its name in the status and its tint.
        [Fact]
        public void AnUnknownConfiguredPaletteBuildsARobinEgg()
        {
            Game.Type("EGG SHELL ALIEN");
            // This is set after ALIEN was applied, so the toss must replace the alien shell with
            // robin's.
            Set("ShellPalette", "aliens");
            Game.Toss();
            Assert.Equal(Hex("#BFE9EC"), Combined.GetColor("_BaseColor"));
            Assert.Equal("robin", Active());
            // Robin's tissue value, the same as in the tint test.
            Assert.Equal(58740f, Find<EggTerrain>().GetComponentInChildren<MeshRenderer>().sharedMaterials[0].GetFloat("_HueShift"));
        }

        // A client joining late gets the height and seed and rebuilds the same egg.
        [Fact]
        public void ALateJoinerRebuildsTheSameEgg()
        {
            // Toss returns the seed that the resize message is checked against.
            int seed = Game.Toss();
            string salt = Find<EggTerrain>().LayoutSalt;
            // A client connection with id 7, readied on the server, receives exactly one packet in
            // its outbox.
            var conn = new NetworkConnectionToClient(7);
            NetworkServer.AddConnection(conn);
            NetworkManager.singleton.OnServerReady(conn);
            byte[] packet = Assert.Single(conn.outbox);
            // The joiner's own freshly loaded level, with no save of its own.
            using var joiner = new PrivateSlot();
            // The joiner loads a fresh level in its own slot and keeps half-height 6 until the
            // packet arrives.
            Game.NewLevel();
            Assert.Equal(6f, Find<EggMeshGenerator>().HalfHeight);
            NetworkClient.Receive(packet);
            Host.Run(1f);
            Assert.True(Game.Logged($"[Egg] resize message: 24 m, seed {seed}."));
            // Half-height 12 gives the 24 m egg, built as 7 by 20 by 7 chunks with the host's
            // layout salt.
            Assert.Equal(12f, Find<EggMeshGenerator>().HalfHeight);
            Assert.Equal(new Vector3Int(7, 20, 7), Find<EggTerrain>().BuiltChunks);
            Assert.Equal(salt, Find<EggTerrain>().LayoutSalt);
        }

        // A saved overtime egg is sized before the terrain builds and rebuilt from its marker.
        [Fact]
        public void ASavedOvertimeEggComesBackAfterALoad()
        {
            int seed = Game.Toss();
            // The save comes after the toss, so it holds the 24 m egg and its marker.
            SaveManager.Instance.Save();
            Game.NewLevel();
            EggTerrain terrain = Find<EggTerrain>();
            Assert.True(Game.Logged($"[Egg] applying saved overtime size before build: 24 m, seed {seed}."));
            Assert.Equal(12f, Find<EggMeshGenerator>().HalfHeight);
            Assert.Equal(new Vector3Int(7, 20, 7), terrain.BuiltChunks);
            // One build means the terrain was sized before it built, not built at 6 and then
            // rebuilt.
            Assert.Equal(1, terrain.Builds);
            // Loading the checkpoint finds the marker and rebuilds again.
            SaveManager.Instance.LoadCheckpoint();
            Host.Run(1f);
            Assert.True(Game.Logged($"[Egg] overtime marker found (24 m, seed {seed}); rebuilding after load."));
            Assert.NotNull(terrain.RestoredSnapshot);
            // A snapshot with 10 chunk rows does not fit the 20-row egg. It is drained
            // synchronously and must be skipped, leaving the restored snapshot at 20 rows.
            IEnumerator restore = terrain.RestoreSnapshotAsync(new EggTerrainSnapshot { numChunks = new Vector3Int(7, 10, 7) });
            while (restore.MoveNext()) { }
            Assert.Equal(new Vector3Int(7, 20, 7), terrain.RestoredSnapshot.numChunks);
            Assert.True(Game.Logged("[Egg] skipping mismatched terrain restore"));
        }

        [Fact]
        public void AMarkerFromAnotherRunIsIgnored()
        {
            Game.Toss();
            // A new run saves into the same slot, beside the old run's marker.
            RunRecord.RunId = Guid.NewGuid().ToString("N");
            SaveManager.Instance.Save();
            Game.NewLevel();
            Assert.True(Game.Logged("[Egg] overtime save needs a 24 m egg but the marker is missing or belongs to another run."));
            SaveManager.Instance.LoadCheckpoint();
            Host.Run(1f);
            // No rebuild happens: the egg stays at half-height 6 and was built once.
            Assert.False(Game.Logged("overtime marker found"));
            Assert.Equal(6f, Find<EggMeshGenerator>().HalfHeight);
            Assert.Equal(1, Find<EggTerrain>().Builds);
            // The restored snapshot still holds the 7 by 20 by 7 grid written by the save.
            Assert.Equal(new Vector3Int(7, 20, 7), Find<EggTerrain>().RestoredSnapshot.numChunks);
        }
    }
}
