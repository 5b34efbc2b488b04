using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One game for the whole run, as one process holds one: the plug-in is loaded once, the way the
    /// example loads it, over a .cfg left by an older version.
    /// </summary>
    public sealed class Game : ILogListener
    {
        public const string StaleConfig =
            "[Egg]\nTotalHeight = 30\n\n[Bypass]\nSide = left\n\n[Shell]\nSpeckleScale = 9\nMottle = 0.5\n\n[Debug]\nVerboseLogging = true\n";

        public static readonly List<string> Log = new List<string>();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "eggstended-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string ConfigPath;
        public readonly string ConfigAfterLoad;
        public readonly List<string> StartupLog;
        public readonly List<string> LockedEggHelp;

        public Game()
        {
            ConfigPath = Path.Combine(Folder, "BepInEx", "config", "Solrilix.CrackEggstendedPlay.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, StaleConfig);
            Application.persistentDataPath = Path.Combine(Folder, "SaveData");
            Logger.Listeners.Add(this);
            Host.LoadPlugin(Folder);
            ConfigAfterLoad = File.ReadAllText(ConfigPath);
            StartupLog = Log.ToList();
            NewLevel();
            // The EGG commands unlock for the whole process, so the locked answer is taken first.
            LockedEggHelp = Type("EGG HELP");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (Log) Log.Add(eventArgs.Data?.ToString());
        }

        public void Dispose() { }

        /// <summary>A fresh level: loaded as the game loads it, then run for a second.</summary>
        public static void NewLevel()
        {
            Log.Clear();
            Host.StartGame();
            Host.Run(1f);
        }

        /// <summary>A line typed into the console, and what the console printed for it.</summary>
        public static List<string> Type(string line)
        {
            var console = UnityEngine.Object.FindAnyObjectByType<ConsoleApp>();
            int before = console.Lines.Count;
            Host.Type(line);
            return console.Lines.Skip(before).ToList();
        }

        /// <summary>Whether a line logged since the level loaded (or from the given line on) holds the text.</summary>
        public static bool Logged(string text, int from = 0) => Log.Skip(from).Any(l => l != null && l.Contains(text));

        /// <summary>EGG TOSS, unlocked first, with the reset run until it waits for the hatch; returns the new egg's seed.</summary>
        public static int Toss()
        {
            int from = Log.Count;
            Type("DOUBLESHIFT");
            Type("EGG TOSS");
            for (int i = 0; i < 300 && !Logged("waiting for the hatch", from); i++) Host.Run(0.1f);
            string ready = Log.Skip(from).Last(l => l != null && l.StartsWith("[Egg] overtime egg ready at 24 m, seed "));
            return int.Parse(ready.Substring(39).TrimEnd('.'));
        }

        /// <summary>A bucket of a resource set down at a point, and the frames in which the belt may take it.</summary>
        public static Bucket DropBucket(ResourceType resource, int units, Vector3 at)
        {
            var go = new GameObject("Bucket", typeof(NetworkIdentity), typeof(BoxCollider), typeof(Bucket));
            go.transform.position = at;
            go.GetComponent<BoxCollider>().size = Vector3.one * 0.3f;
            Bucket bucket = go.GetComponent<Bucket>();
            bucket.CurrentUnits = units;
            bucket.ResourceData = ScriptableObject.CreateInstance<ResourceData>();
            bucket.ResourceData.resourceType = resource;
            Host.Run(0.3f);
            return bucket;
        }

        /// <summary>The plug-in's assembly, as the host loaded it.</summary>
        public static Assembly Plugin =>
            AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "CrackEggstendedPlay");

        /// <summary>One of the plug-in's config entries, by the name of the field that holds it.</summary>
        public static ConfigEntry<T> Config<T>(string field) =>
            (ConfigEntry<T>)Plugin.GetType("CrackEggstendedPlay.EggstendedPlayPlugin")
                .GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    }

    /// <summary>
    /// An empty save slot of the test's own, selected until disposed; then its files go, and the slot
    /// and run selected before come back.
    /// </summary>
    public sealed class PrivateSlot : IDisposable
    {
        private static int _last = 40;
        private readonly int _oldSlot = SaveSlots.SelectedSlot;
        private readonly string _oldRun = RunRecord.RunId;
        public readonly string World = SaveSlots.WorldPath(SaveSlots.SelectedSlot = ++_last);

        public void Dispose()
        {
            string folder = Path.GetDirectoryName(World);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            SaveSlots.SelectedSlot = _oldSlot;
            RunRecord.RunId = _oldRun;
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
