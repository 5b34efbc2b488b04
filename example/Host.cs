using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>The host's part: what BepInEx and the game do around the plug-in.</summary>
    public static class Host
    {
        /// <summary>Where the build lays the plug-in out, as BepInEx/plugins/… beside the program.</summary>
        public static string PluginPath =>
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "EggstendedPlay", "CrackEggstendedPlay.dll");

        /// <summary>
        /// Loads the plug-in as BepInEx 5 does: finds its [BepInPlugin] class and adds it to the
        /// manager object, with its config under BepInEx/config in the game folder.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(string gameFolder)
        {
            Paths.GameRootPath = gameFolder;
            Assembly assembly = Assembly.LoadFrom(PluginPath);
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(type);
        }

        /// <summary>The game starts as host and loads its story level.</summary>
        public static void StartGame()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                NetworkManager.singleton.StopHost();
                Engine.Frame();
            }
            SceneManager.LoadScene(StoryLevel.SceneName);
            NetworkManager.singleton.StartHost();
        }

        /// <summary>Runs the game for the given seconds of frames.</summary>
        public static void Run(float seconds) => Engine.Run(seconds);

        /// <summary>A line typed into the game's console.</summary>
        public static void Type(string line) =>
            UnityEngine.Object.FindAnyObjectByType<ConsoleApp>()?.ServerRun(line);
    }

    /// <summary>BepInEx's console log: each line to standard output.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }
}
