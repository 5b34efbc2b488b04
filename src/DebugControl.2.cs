using System;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay;

// Maintenance console commands. Typing DOUBLESHIFT unlocks the EGG commands;
// commands that change anything only run on the host.
internal static class DebugControl
{
    private static readonly MethodInfo LiteralMethod = AccessTools.Method(
        typeof(ConsoleApp), "Literal", new[] { typeof(string) });

    private static bool _unlocked;

    internal static bool Unlocked
    {
        get { return _unlocked; }
    }

    internal static void Init()
    {
    }

    // False (i.e. consumed) only for our own commands. Everything else must
    // keep resolving through the game's command dictionary untouched.
    internal static bool TryRun(ConsoleApp app, string command)
    {
        if (app == null || string.IsNullOrWhiteSpace(command))
            return true;

        string raw = command.Trim();
        string upper = raw.ToUpperInvariant();

        if (upper == "DOUBLESHIFT")
        {
            _unlocked = true;
            Print(app, "FACS> " + raw);
            Print(app, "-- EGG MAINTENANCE --");
            Print(app, "DOUBLESHIFT accepted. Type EGG HELP.");
            Print(app, "");
            return false;
        }

        // Before DOUBLESHIFT, EGG commands fall through to the game. The unlock is static and
        // nothing here resets it. Once unlocked, anything starting with EGG is consumed, unknown
        // sub-commands included.
        if (!upper.StartsWith("EGG", StringComparison.Ordinal) || !_unlocked)
            return true;

        // Splitting the upper-cased text makes sub-commands case-insensitive; a bare EGG shows
        // HELP.
        string[] parts = upper.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string sub = parts.Length > 1 ? parts[1] : "HELP";

        Print(app, "FACS> " + raw);

        switch (sub)
        {
            case "HELP":
                Print(app, "EGG STATUS          shell, decal and agitation state");
                Print(app, "EGG SHELL [NAME]    set palette: robin, phoenix, alien, random");
                Print(app, "EGG DECAL [1-4]     force an alien/phoenix decal sheet");
                Print(app, "EGG AGITATE [PCT]   raise egg agitation (default 20)");
                Print(app, "EGG TOSS            replace the egg now (no ending, no credits)");
                break;

            case "STATUS":
            {
                // Without a config entry the palette reads as robin.
                string palette = EggstendedPlayPlugin.ShellPalette != null
                    ? EggstendedPlayPlugin.ShellPalette.Value
                    : null;
                Print(app, "palette:    " + (palette ?? "robin"));
                Print(app, "active:     " + EggPalette.ActivePaletteName);
                Print(app, "decal:      " + EggDecals.LastApplied);
                Print(app, "agitation:  " + (AgitationManager.instance != null
                    ? (AgitationManager.instance.Agitation01 * 100f).ToString("0") + "%"
                    : "not in scene"));
                break;
            }

            case "SHELL":
            {
                if (!ServerCheck(app))
                    break;
                if (parts.Length < 3)
                {
                    Print(app, "palettes: " + string.Join(", ", EggPalette.Presets));
                    break;
                }
                // Presets are compared in lower case; random is accepted alongside them.
                string want = parts[2].ToLowerInvariant();
                if (Array.IndexOf(EggPalette.Presets, want) < 0 && want != "random")
                {
                    Print(app, "unknown palette. palettes: " + string.Join(", ", EggPalette.Presets));
                    break;
                }
                EggstendedPlayPlugin.ShellPalette.Value = want;
                bool ok = EggPalette.ForceReapply(out string detail);
                Print(app, ok ? detail : detail);
                break;
            }

            case "DECAL":
            {
                if (!ServerCheck(app))
                    break;
                // Takes 1-based numbers. Force wraps the index, so 5 picks sheet 1 of 4 and 0
                // picks the last. Nothing changes while no decal group is active.
                if (parts.Length > 2 && int.TryParse(parts[2], out int pick))
                {
                    EggDecals.Force(pick - 1);
                    Print(app, "decal forced: " + EggDecals.LastApplied);
                }
                else
                    Print(app, "usage: EGG DECAL 1-4");
                break;
            }

            case "TOSS":
            {
                if (!ServerCheck(app))
                    break;
                Print(app, OvertimeFlow.ServerTossEgg(out string detail)
                    ? detail
                    : detail);
                break;
            }

            case "AGITATE":
            {
                if (!ServerCheck(app))
                    break;
                float percent = 20f;
                // A missing or unparsable value keeps 20; parsed values are clamped to 1–100.
                if (parts.Length > 2 && float.TryParse(parts[2], out float asked))
                    percent = Mathf.Clamp(asked, 1f, 100f);
                AgitationManager am = AgitationManager.instance;
                if (am == null)
                {
                    Print(app, "No AgitationManager in this scene.");
                    break;
                }
                // Adds a share of the maximum, capped at it: with max 100 and agitation 50, 20%
                // gives 70; from 90 it gives 100.
                float target = Mathf.Min(am.MaxAgitation, am.Agitation + am.MaxAgitation * (percent / 100f));
                am.SetAgitation(target);
                Print(app, "Agitation -> " + (target / am.MaxAgitation * 100f).ToString("0") + "%.");
                break;
            }

            default:
                Print(app, "Unknown EGG command: " + sub);
                break;
        }

        Print(app, "");
        return false;
    }

    private static bool ServerCheck(ConsoleApp app)
    {
        // NetworkServer is active only on the host.
        if (!NetworkServer.active)
        {
            Print(app, "Not the host.");
            return false;
        }
        return true;
    }

    private static void Print(ConsoleApp app, string text)
    {
        try
        {
            // If the game's Literal method was not found, output is dropped without notice.
            // Exceptions from the call are logged, not rethrown.
            LiteralMethod?.Invoke(app, new object[] { text });
        }
        catch (Exception ex)
        {
            EggstendedPlayPlugin.Log?.LogWarning("[Egg] console print failed: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(ConsoleApp), "ServerRun", typeof(string))]
internal static class ConsoleAppServerRunPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ConsoleApp __instance, string command)
    {
        // Harmony prefix: returning false skips the game's ServerRun, so commands handled here
        // never reach the game's dictionary.
        return DebugControl.TryRun(__instance, command);
    }
}
