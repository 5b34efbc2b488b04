/*
 * Intercepts commands typed into the FACS console through a Harmony prefix on ConsoleApp.ServerRun
 * and serves a hidden maintenance menu. Typing DOUBLESHIFT sets a static flag that nothing here
 * resets. After that, commands starting with EGG are parsed and answered in the console, while all
 * other commands go on to the game. Shell, decal, toss, unlock and agitation commands are refused
 * unless this instance is the network server. Output goes through the console's Literal method
 * found by reflection.
 */
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay
{
    internal static class DebugControl
    {
        private static bool _unlocked;
        /// <summary>
        /// Looked up once; if ConsoleApp has no Literal(string), this is null and Print does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo LiteralMethod =
            AccessTools.Method(typeof(ConsoleApp), "Literal", new System.Type[] { typeof(string) });

        internal static bool Unlocked { get { return _unlocked; } }

        internal static void Init() { }

        // Returns false when the command was ours and should not reach the game.
        internal static bool TryRun(ConsoleApp app, string command)
        {
            // A null console or blank input goes straight to the game.
            if (app == null || string.IsNullOrWhiteSpace(command)) return true;
            string trimmed = command.Trim();
            // Matching uses the upper-cased copy, while the echoed line keeps the trimmed text as
            // typed.
            string upper = trimmed.ToUpperInvariant();

            if (upper == "DOUBLESHIFT")
            {
                _unlocked = true;
                Print(app, "FACS> " + trimmed);
                Print(app, "-- EGG MAINTENANCE --");
                Print(app, "DOUBLESHIFT accepted. Type EGG HELP.");
                Print(app, "");
                return false; // keep the real command away from the FACS parser
            }

            // While locked, EGG is an ordinary unknown command - no banner, no hint.
            if (!upper.StartsWith("EGG", System.StringComparison.Ordinal) || !_unlocked) return true;

            // Splitting on spaces with empties removed turns "egg  shell   jade" into
            // ["EGG","SHELL","JADE"]; a bare "EGG" has no second word and falls to HELP.
            string[] parts = upper.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string sub = parts.Length > 1 ? parts[1] : "HELP";

            Print(app, "FACS> " + trimmed);

            switch (sub)
            {
                case "HELP":
                    Print(app, "EGG STATUS          shell, decal and agitation state");
                    Print(app, "EGG SHELL [NAME]    original, robin, redbird, phoenix, jade, alien, custom, random");
                    Print(app, "EGG DECAL [1-4]     force an alien/phoenix decal sheet");
                    Print(app, "EGG DECAL ORIGINAL  restore the game's default decal (usually none)");
                    Print(app, "EGG AGITATE [PCT]   raise egg agitation (default 20)");
                    Print(app, "EGG TOSS            replace the egg now (no ending, no credits)");
                    break;
                case "STATUS":
                    Print(app, "palette:    " + (EggstendedPlayPlugin.ShellPalette?.Value ?? "robin"));
                    Print(app, "active:     " + EggPalette.ActivePaletteName);
                    Print(app, "decal:      " + EggDecals.LastApplied);
                    Print(app, "agitation:  " + (AgitationManager.instance != null
                        ? (AgitationManager.instance.Agitation01 * 100f).ToString("0") + "%" : "not in scene"));
                    break;
                case "SHELL":
                    // A refused ServerCheck breaks out of the case, but the trailing blank line
                    // and the false return still apply.
                    if (!ServerCheck(app)) break;
                    if (parts.Length < 3)
                    {
                        Print(app, "palettes: " + string.Join(", ", EggPalette.Presets));
                        break;
                    }
                    // Arguments were upper-cased before the split, so they are lowered again to
                    // match the preset names; "random" is accepted even though it is not in
                    // Presets.
                    string choice = parts[2].ToLowerInvariant();
                    if (System.Array.IndexOf(EggPalette.Presets, choice) < 0 && choice != "random")
                    {
                        Print(app, "unknown palette. palettes: " + string.Join(", ", EggPalette.Presets));
                        break;
                    }
                    // The choice is stored in the ShellPalette config value before ForceReapply
                    // runs.
                    EggstendedPlayPlugin.ShellPalette.Value = choice;
                    string paletteMessage;
                    Print(app, EggPalette.ForceReapply(out paletteMessage) ? paletteMessage : paletteMessage);
                    break;
                case "DECAL":
                    if (!ServerCheck(app)) break;
                    if (parts.Length > 2 && parts[2] == "ORIGINAL")
                    {
                        Print(app, EggDecals.ApplyOriginal());
                    }
                    else if (parts.Length > 2 && int.TryParse(parts[2], out int sheet))
                    {
                        EggDecals.Force(sheet - 1);
                        Print(app, "decal forced: " + EggDecals.LastApplied);
                    }
                    else Print(app, "usage: EGG DECAL 1-4 | EGG DECAL ORIGINAL");
                    break;
                case "TOSS":
                    if (!ServerCheck(app)) break;
                    string tossMessage;
                    Print(app, OvertimeFlow.ServerTossEgg(out tossMessage) ? tossMessage : tossMessage);
                    break;
                case "UNLOCK":
                    if (!ServerCheck(app)) break;
                    if (parts.Length > 2 && parts[2] == "SHOP")
                    {
                        Print(app, OvertimeWorkOrders.ForceUnlockShop()
                            ? "OVERTIME catalog unlocked." : "OVERTIME catalog is disabled in the config.");
                    }
                    else Print(app, "usage: EGG UNLOCK SHOP");
                    break;
                case "AGITATE":
                    if (!ServerCheck(app)) break;
                    float pct = 20f;
                    // The percentage is clamped to 1..100, taken of MaxAgitation, added to the
                    // current level and capped at the max: with max 200 and current 50, "EGG
                    // AGITATE 30" gives min(200, 50 + 60) = 110, printed as 55%.
                    if (parts.Length > 2 && float.TryParse(parts[2], out float parsed)) pct = Mathf.Clamp(parsed, 1f, 100f);
                    var am = AgitationManager.instance;
                    if (am == null) { Print(app, "No AgitationManager in this scene."); break; }
                    float target = Mathf.Min(am.MaxAgitation, am.Agitation + am.MaxAgitation * (pct / 100f));
                    am.SetAgitation(target);
                    Print(app, "Agitation -> " + (target / am.MaxAgitation * 100f).ToString("0") + "%.");
                    break;
                default:
                    Print(app, "Unknown EGG command: " + sub);
                    break;
            }
            // Every handled EGG command ends with a blank line and returns false, so the game's
            // ServerRun body is skipped.
            Print(app, "");
            return false;
        }

        private static bool ServerCheck(ConsoleApp app)
        {
            if (!NetworkServer.active)
            {
                Print(app, "Not the host.");
                return false;
            }
            return true;
        }

        private static void Print(ConsoleApp app, string text)
        {
            // An Invoke failure is logged as a warning instead of propagating into the console's
            // command handling.
            try { LiteralMethod?.Invoke(app, new object[] { text }); }
            catch (System.Exception e) { EggstendedPlayPlugin.Log?.LogWarning("[Egg] console print failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ConsoleApp), "ServerRun", new System.Type[] { typeof(string) })]
    internal static class ConsoleAppServerRunPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ConsoleApp __instance, string command)
        {
            return DebugControl.TryRun(__instance, command);
        }
    }
}
