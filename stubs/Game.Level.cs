// Stand-in for the game's story level: built in code when the game loads it (there are no scene
// files here). Each part of the level is built by its own partial method, beside the stand-ins it
// places. Written from the plug-in's needs; not the game's code.
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public static partial class StoryLevel
{
    public const string SceneName = "Story";

    /// <summary>The shader the game's lit materials use, with the properties the plug-in looks for.</summary>
    public static readonly Shader Lit = new Shader("Universal Render Pipeline/Lit",
        ("_BaseColor", ShaderPropertyType.Color), ("_Color", ShaderPropertyType.Color),
        ("_EmissionColor", ShaderPropertyType.Color));

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Levels.Builders[SceneName] = Build;
        Levels.Builders["MainMenu"] = () => GameMode.IsStory = false;
    }

    /// <summary>Builds the level the way its scene would lay it out.</summary>
    public static void Build()
    {
        GameMode.IsStory = true;
        if (RunRecord.RunId == null) RunRecord.RunId = Guid.NewGuid().ToString("N");
        BuildCore();
        BuildEgg();
        BuildEnding();
        BuildShop();
        BuildDeposit();
        BuildWarning();
    }

    /// <summary>Makes a child object with the given components under a parent.</summary>
    public static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Adds a component whose serialized fields are filled before it wakes, as a scene file's are.
    /// </summary>
    public static T Place<T>(GameObject go, Action<T> fill) where T : Component
    {
        go.SetActive(false);
        T component = go.AddComponent<T>();
        fill(component);
        go.SetActive(true);
        return component;
    }

    /// <summary>A mesh renderer with a unit cube mesh and the given material.</summary>
    public static MeshRenderer Mesh(Transform parent, string name, Material material, Vector3 size)
    {
        GameObject go = Child(parent, name, typeof(MeshFilter), typeof(MeshRenderer));
        go.GetComponent<MeshFilter>().sharedMesh = new UnityEngine.Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static void BuildCore()
    {
        if (NetworkManager.singleton == null)
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("NetworkManager", typeof(MyNetworkManager)));
        var game = new GameObject("GameManager", typeof(NetworkIdentity), typeof(GameManager), typeof(BreakManager),
            typeof(SaveManager), typeof(FinanceManager), typeof(PADirector), typeof(ShiftSummaryManager));
        var spawn = Child(game.transform, "Spawn0");
        spawn.transform.position = new Vector3(0f, 0f, -12f);
        game.GetComponent<GameManager>().spawnPoints.Add(spawn.transform);
        game.GetComponent<FinanceManager>().BalanceCents = 100000;

        var player = new GameObject("Player", typeof(NetworkIdentity), typeof(PlayerController), typeof(Player), typeof(PlayerItemHolder));
        PlayerController controller = player.GetComponent<PlayerController>();
        controller.player = player.GetComponent<Player>();
        controller.steamId = 76561190000000001UL;
        controller.steamName = "Host";
        player.transform.position = spawn.transform.position;
        Player.Local = controller.player;
        NetworkClient.localPlayer = player.GetComponent<NetworkIdentity>();

        var bed = new GameObject("Bed0", typeof(Bed));
        bed.GetComponent<Bed>().sleepPoint = Child(bed.transform, "SleepPoint").transform;
        bed.transform.position = new Vector3(4f, 0f, -14f);

        new GameObject("Console", typeof(ConsoleApp));
        new GameObject("AgitationManager", typeof(NetworkIdentity), typeof(AgitationManager));
        new GameObject("HUD", typeof(HudWaypoints), typeof(EyelidUI), typeof(GameMenu));
        new GameObject("Music", typeof(MusicDirector));
        new GameObject("EventDirector", typeof(EventDirector));
    }

    static partial void BuildEgg();
    static partial void BuildEnding();
    static partial void BuildShop();
    static partial void BuildDeposit();
    static partial void BuildWarning();
}
