// Stand-in for the game's egg: its mesh generator, terrain and terrain types, shell manager, stand,
// claw intro, vitals, skin, world seed, terrain and shell sync, event director, egg recipes, and the
// egg the level places. Each method does the plain thing its name says. Written from the plug-in's
// calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Builds just enough of the game's egg for the plug-in to act on. StoryLevel.BuildEgg makes an egg
/// root holding the mesh, shell, vitals and skin components, fourteen hidden bucket renderers and a
/// terrain. That terrain's registry gets the Tissue and Blight types that RegisterEggAssets puts in
/// Resources at module load. BuildEgg also adds a stand with a rim marker and a claw that holds the
/// egg root. Set fills serialized private fields by reflection, as a scene would. The methods only
/// count calls, flip flags or swap materials, and EggTerrain builds once on Start and again one
/// frame into RebuildForRecipe.
/// </summary>
public enum ResourceType { None, Shell, Meat, Bone, Grub, Calcium, Crystal, Gold, Blight, Lifetime }

public class TerrainType : ScriptableObject
{
    public ResourceType resourceType;
    public Material material;
}

public class TerrainTypeRegistry
{
    public TerrainType[] types = new TerrainType[0];

    /// <summary>Recipe materials that the terrain builds with, beside its renderers' own.</summary>
    public List<Material> recipeMaterials = new List<Material>();

    public TerrainType GetType(int index) => index >= 0 && index < types.Length ? types[index] : null;

    /// <summary>Gives each recipe material the hue its terrain type takes.</summary>
    public void ApplyRecipeHue(Dictionary<Material, float> writes)
    {
        if (writes.Count == 0) return;
        float tissue = 0f, blight = 0f;
        foreach (TerrainType type in types)
            if (type != null && type.material != null && writes.TryGetValue(type.material, out float v))
            {
                if (type.resourceType == ResourceType.Blight) blight = v;
                else tissue = v;
            }
        foreach (Material m in recipeMaterials)
            if (m != null && m.HasProperty("_HueShift") && !writes.ContainsKey(m))
                writes[m] = m.name.IndexOf("Blight", StringComparison.OrdinalIgnoreCase) >= 0 ? blight : tissue;
    }
}

[Serializable]
public class EggTerrainSnapshot
{
    public Vector3Int numChunks;
}

public class EggMeshGenerator : MonoBehaviour
{
    [SerializeField] private float _height = 6f;
    [SerializeField] private float _radius = 4f;
    [SerializeField] private float _sharpness = 0.3f;
    [SerializeField] private float _shellThickness = 0.25f;

    public float Radius => _radius;
    public float HalfHeight => _height;
}

public class EggTerrain : MonoBehaviour
{
    [SerializeField] private Vector3Int numChunks = new Vector3Int(7, 10, 7);
    [SerializeField] private int numPointsPerAxis = 16;
    [SerializeField] private float terrainThickness = 1.5f;

    public TerrainTypeRegistry TypeRegistry { get; set; } = new TerrainTypeRegistry();
    public int Builds { get; private set; }
    public Vector3Int BuiltChunks { get; private set; }
    /// <summary>The salt the last build drew its layout with.</summary>
    public string LayoutSalt { get; private set; }
    public EggTerrainSnapshot RestoredSnapshot { get; private set; }

    private void Start()
    {
        Build();
    }

    private void Build()
    {
        Builds++;
        BuiltChunks = numChunks;
        LayoutSalt = WorldSeed.EggSalt("EggTerrain");
    }

    public TerrainType GetTerrainTypeAt(Vector3 worldPosition) => null;

    public void ApplyRecipeGrid(Vector3Int chunks)
    {
        numChunks = chunks;
    }

    /// <summary>Takes the new grid and rebuilds the terrain over a frame.</summary>
    public IEnumerator RebuildForRecipe(Vector3Int chunks)
    {
        ApplyRecipeGrid(chunks);
        yield return null;
        Build();
    }

    public IEnumerator RestoreSnapshotAsync(EggTerrainSnapshot snapshot)
    {
        yield return null;
        RestoredSnapshot = snapshot;
    }
}

public class EggShellManager : MonoBehaviour
{
    [SerializeField] private Material _shellMaterial;
    [SerializeField] private Material _peelableMaterial;
    [SerializeField] private GameObject _renderGO;
    [SerializeField] private MeshRenderer[] _buckets = new MeshRenderer[0];

    public bool IsBucketMode { get; private set; }
    public int InitialChunkCount { get; set; } = 14;
    public int Rebuilds { get; private set; }

    /// <summary>Rebuilds the shell pieces with the current shell material.</summary>
    public void RebuildForRecipe(int chunkCount, float scale)
    {
        Rebuilds++;
        if (_renderGO != null)
        {
            MeshRenderer renderer = _renderGO.GetComponent<MeshRenderer>();
            if (renderer != null && _shellMaterial != null) renderer.sharedMaterial = _shellMaterial;
        }
    }

    public MeshRenderer GetBucketRenderer(int bucket) =>
        IsBucketMode && bucket >= 0 && bucket < _buckets.Length ? _buckets[bucket] : null;

    /// <summary>Switches from the combined shell mesh to the per-bucket meshes.</summary>
    public void EnableBucketRendering()
    {
        IsBucketMode = true;
        foreach (MeshRenderer bucket in _buckets)
            if (bucket != null) bucket.gameObject.SetActive(true);
        if (_renderGO != null) _renderGO.SetActive(false);
    }
}

public class EggStand : MonoBehaviour
{
    [SerializeField] private float radius = 5f;
    [SerializeField] private float height = 1f;
}

public class EggClawIntro : MonoBehaviour
{
    [SerializeField] private Transform _eggRoot;
    [SerializeField] private Transform _cargo;
    [SerializeField] private float _eggRestY;
    [SerializeField] private float _releaseHeight = 8f;
    [SerializeField] private float _secondsUntilTouchdown = 6f;

    public float SecondsUntilTouchdown => _secondsUntilTouchdown;
    public float EggRestY => _eggRestY;
    public float ReleaseHeight => _releaseHeight;
    public bool Playing { get; private set; }
    public int HatDeliveries { get; private set; }

    public void RecaptureEggRest()
    {
        if (_eggRoot != null) _eggRestY = _eggRoot.position.y;
    }

    /// <summary>The claw lowers its cargo, the egg, from the hatch.</summary>
    public void Play()
    {
        Playing = true;
        _cargo = _eggRoot;
    }

    public void PlayHatDelivery()
    {
        HatDeliveries++;
    }

    /// <summary>The claw lets go of its cargo.</summary>
    public void Finish()
    {
        Playing = false;
    }
}

public class EggVitals : MonoBehaviour
{
    public Vector3 EggCentre { get; private set; }

    public void RecaptureEggCentre()
    {
        EggMeshGenerator egg = FindAnyObjectByType<EggMeshGenerator>();
        if (egg != null) EggCentre = egg.transform.position;
    }
}

public class EggSkin : MonoBehaviour
{
    public bool IsWorn { get; set; }
    public Texture2D Worn { get; set; }
}

public static class WorldSeed
{
    public static int Seed { get; set; } = 1234;

    /// <summary>The salt the egg's random layout is drawn with.</summary>
    public static string EggSalt(string salt) => Seed + ":" + salt;
}

public class EggTerrainSync : NetworkBehaviour
{
    public int MinedLayerReports { get; private set; }

    public void ServerRigDig(Vector3 center, float radius, float strength, TerrainType[] types, Action<float, int> onDug) { }

    public void ServerSpawnFleshPickup(Vector3 position, Vector3 normal, float amount, byte type) { }

    public void ServerReportMinedLayers()
    {
        MinedLayerReports++;
    }
}

public class EggShellSync : NetworkBehaviour
{
    public void ServerProcessPeel(int chunk, NetworkIdentity peeler, NetworkConnectionToClient sender, bool fromTool, Vector3 point) { }
}

public class EventDirector : MonoBehaviour
{
    public int Ticks { get; private set; }

    private void Update()
    {
        Ticks++;
    }
}

public class EggRecipe : ScriptableObject
{
    public Texture2D skin;
}

public class EggSequence : ScriptableObject
{
    public EggRecipe[] eggs = new EggRecipe[0];
}

public static class IncrementalEgg
{
    /// <summary>The story's egg recipes, from Resources.</summary>
    public static EggSequence Recipes => Resources.Load<EggSequence>("Incremental/EggSequence");
}

public static partial class StoryLevel
{
    /// <summary>The shell shader, with the colour and pattern properties of the game's egg shell.</summary>
    public static readonly Shader EggShellShader = new Shader("Shader Graphs/EggShell",
        ("_BaseColor", UnityEngine.Rendering.ShaderPropertyType.Color), ("_BaseColorDark", UnityEngine.Rendering.ShaderPropertyType.Color),
        ("_BaseColorLight", UnityEngine.Rendering.ShaderPropertyType.Color), ("_SurfaceColor1", UnityEngine.Rendering.ShaderPropertyType.Color),
        ("_SurfaceColor2", UnityEngine.Rendering.ShaderPropertyType.Color), ("_SurfaceScale1", UnityEngine.Rendering.ShaderPropertyType.Float),
        ("_SurfaceScale2", UnityEngine.Rendering.ShaderPropertyType.Float), ("_SurfaceIntensity1", UnityEngine.Rendering.ShaderPropertyType.Float),
        ("_SurfaceIntensity2", UnityEngine.Rendering.ShaderPropertyType.Float), ("_SurfaceBlend", UnityEngine.Rendering.ShaderPropertyType.Float),
        ("_PatternIntensity", UnityEngine.Rendering.ShaderPropertyType.Float), ("_NoiseScale", UnityEngine.Rendering.ShaderPropertyType.Float),
        ("_NormalStrength", UnityEngine.Rendering.ShaderPropertyType.Float), ("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture));

    /// <summary>The flesh shader of the terrain, with its hue shift.</summary>
    public static readonly Shader FleshShader = new Shader("Shader Graphs/EggFlesh",
        ("_HueShift", UnityEngine.Rendering.ShaderPropertyType.Float), ("_BaseColor", UnityEngine.Rendering.ShaderPropertyType.Color));

    private static readonly Material TissueMaterial = new Material(FleshShader) { name = "MAT_Flesh_Tissue" };
    private static readonly Material BlightMaterial = new Material(FleshShader) { name = "MAT_Flesh_Blight" };

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterEggAssets()
    {
        var tissue = ScriptableObject.CreateInstance<TerrainType>();
        tissue.name = "Tissue";
        tissue.resourceType = ResourceType.Meat;
        tissue.material = TissueMaterial;
        var blight = ScriptableObject.CreateInstance<TerrainType>();
        blight.name = "Blight";
        blight.resourceType = ResourceType.Blight;
        blight.material = BlightMaterial;
        Resources.Add("Terrain Types", tissue);
        Resources.Add("Terrain Types", blight);
    }

    static partial void BuildEgg()
    {
        var shellMat = new Material(EggShellShader) { name = "MAT_EggShell" };
        var peelMat = new Material(EggShellShader) { name = "MAT_EggShell_Peelable" };

        var root = new GameObject("EggRoot");
        root.transform.position = new Vector3(0f, 2f, 0f);
        GameObject egg = Child(root.transform, "Egg", typeof(EggMeshGenerator), typeof(EggShellManager), typeof(EggVitals), typeof(EggSkin));

        MeshRenderer combined = Mesh(egg.transform, "EggShell_Combined", shellMat, new Vector3(8f, 12f, 8f));
        Mesh(egg.transform, "EggShell_Peel", peelMat, new Vector3(8f, 12f, 8f));
        var buckets = new MeshRenderer[14];
        for (int i = 0; i < buckets.Length; i++)
        {
            buckets[i] = Mesh(egg.transform, "EggShell_Bucket_" + i, shellMat, new Vector3(2f, 2f, 2f));
            buckets[i].gameObject.SetActive(false);
        }
        EggShellManager shell = egg.GetComponent<EggShellManager>();
        Set(shell, "_shellMaterial", shellMat);
        Set(shell, "_peelableMaterial", peelMat);
        Set(shell, "_renderGO", combined.gameObject);
        Set(shell, "_buckets", buckets);

        GameObject terrainGo = Child(root.transform, "EggTerrain", typeof(EggTerrain), typeof(NetworkIdentity), typeof(EggTerrainSync));
        EggTerrain terrain = terrainGo.GetComponent<EggTerrain>();
        terrain.TypeRegistry.types = Resources.LoadAll<TerrainType>("Terrain Types");
        var recipe = new Material(FleshShader) { name = "MAT_Flesh_Recipe" };
        terrain.TypeRegistry.recipeMaterials.Add(recipe);
        GameObject chunk = Child(terrainGo.transform, "Chunk_0", typeof(MeshFilter), typeof(MeshRenderer));
        chunk.GetComponent<MeshRenderer>().sharedMaterials = new[] { TissueMaterial, BlightMaterial };

        var standBase = new GameObject("EggStandBase");
        Child(standBase.transform, "EggStand", typeof(EggStand));
        Mesh(standBase.transform, "SM_EggStand", new Material(Lit) { name = "MAT_Stand" }, new Vector3(5f, 1f, 5f));
        GameObject marker = Child(standBase.transform, "UV_Rim_0");
        marker.transform.position = new Vector3(4.5f, 0.5f, 0f);

        GameObject claw = new GameObject("EggClaw", typeof(EggClawIntro));
        Set(claw.GetComponent<EggClawIntro>(), "_eggRoot", root.transform);
    }

    /// <summary>Sets a serialized field the way the scene file would.</summary>
    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .SetValue(target, value);
}
