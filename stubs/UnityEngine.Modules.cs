// Stand-in for the Unity engine's other modules: rendering (materials keep their properties,
// textures their pixels, PNGs really decode through StbImageSharp), asset bundles in a plain text
// form, physics by bounds, resources, lights, animation, particles, cursor and logging.
// A small working replacement, not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsEditor = 7, WindowsPlayer = 2, LinuxPlayer = 13, LinuxEditor = 16, OSXPlayer = 1 }
    public enum ColorSpace { Gamma, Linear }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CursorLockMode { None, Locked, Confined }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public static class Application
    {
        /// <summary>
        /// Reports only WindowsPlayer or LinuxPlayer, depending on the host OS, so this stub never
        /// gives an editor or macOS value; Unity reports the platform actually running, editors
        /// included.
        /// </summary>
        public static RuntimePlatform platform =>
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Settable here, and a SaveData folder under the working directory; in Unity this property
        /// is read-only and points to a per-user application data folder.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "SaveData");
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Settable in this stub; Unity's activeColorSpace is read-only and comes from the project
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class Debug
    {
        /// <summary>Where the engine's own log lines go; the host points it at its output.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static void LogWarning(object message) => Sink?.Invoke("Warning: " + message);
        public static void LogException(Exception exception) => Sink?.Invoke("Exception: " + exception);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Assets the stand-in game ships "in Resources", registered by path.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> Assets = new Dictionary<string, List<Object>>();

        public static void Add(string path, Object asset)
        {
            if (!Assets.TryGetValue(path, out List<Object> list)) Assets[path] = list = new List<Object>();
            list.Add(asset);
        }

        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out List<Object> list) ? list.OfType<T>().FirstOrDefault(o => o != null) : null;

        public static T[] LoadAll<T>(string path) where T : Object =>
            Assets.Where(p => p.Key == path || p.Key.StartsWith(path + "/", StringComparison.Ordinal))
                .SelectMany(p => p.Value).OfType<T>().Where(o => o != null).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Assets.Values.SelectMany(v => v).OfType<T>().Where(o => o != null)
                .Concat(Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None)).Distinct().ToArray();
    }

    // ---- Rendering ----------------------------------------------------------

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> IdNames = new List<string>();
        private static readonly Dictionary<int, Texture> GlobalTextures = new Dictionary<int, Texture>();
        private static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        internal readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        /// <summary>A shader with the given properties; it can then be found by name.</summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties.AddRange(properties);
            // Any constructed shader, including ones read from a bundle, becomes findable through
            // Find, and a later shader of the same name replaces it; Unity shaders cannot be
            // constructed.
            Known[name] = this;
        }

        private Shader() { }

        public static Shader Find(string name) => Known.TryGetValue(name, out Shader s) && s != null ? s : null;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = IdNames.Count + 1;
                Ids[name] = id;
                IdNames.Add(name);
            }
            return id;
        }

        internal static string NameOf(int id) => IdNames[id - 1];

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        public static void SetGlobalTexture(string name, Texture value) => GlobalTextures[PropertyToID(name)] = value;
        public static void SetGlobalFloat(string name, float value) => GlobalFloats[PropertyToID(name)] = value;
        public static Texture GetGlobalTexture(string name) => GlobalTextures.TryGetValue(PropertyToID(name), out Texture t) ? t : null;
        public static float GetGlobalFloat(string name) => GlobalFloats.TryGetValue(PropertyToID(name), out float f) ? f : 0f;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get; set; } = new string[0];

        public void EnableKeyword(string keyword)
        {
            if (!shaderKeywords.Contains(keyword)) shaderKeywords = shaderKeywords.Concat(new[] { keyword }).ToArray();
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Any(p => p.name == name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default(Color);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable => true;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// Does nothing in this stub, so pixels stay readable even when makeNoLongerReadable is
        /// true; in Unity that frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, resizing it; false when the data is not an image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // The texture is resized but keeps its format; in Unity a loaded PNG becomes ARGB32
            // and a JPEG RGB24.
            tex.Resize(image.Width, image.Height);
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    // Unity's rows run bottom to top; the file's run top to bottom.
                    int src = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
                }
            tex.SetPixels32(pixels);
            return true;
        }
    }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }
        /// <summary>
        /// Hands back the shared material itself; Unity instead gives the renderer its own copy of
        /// the material on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The mesh's bounds placed and scaled by the transform (axis-aligned, rotation ignored).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(local.center),
                    new Vector3(Math.Abs(local.size.x * s.x), Math.Abs(local.size.y * s.y), Math.Abs(local.size.z * s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }
        public float time { get; private set; }
        /// <summary>
        /// Always returns true and only sets the flag, and time never advances; Unity returns false
        /// when there is no clip to play.
        /// </summary>
        public bool Play() { isPlaying = true; return true; }
        public void Stop() { isPlaying = false; }
        public void Rewind() { time = 0f; }
    }

    public class Animator : Behaviour
    {
        public bool rebound { get; private set; }
        public void Rebind() { rebound = true; }
        /// <summary>
        /// Does nothing in this stub; Unity advances the animator by the given time.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool cleared { get; private set; }
        public void Play() { isPlaying = true; cleared = false; }
        /// <summary>
        /// withChildren is ignored and no particles are simulated; cleared only records whether the
        /// stop asked for clearing.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            cleared = stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear;
        }
    }

    /// <summary>A plain text bundle: a line "Shader NAME PROPERTY:Type …" for each shader asset it holds.</summary>
    public class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0] != "Shader") continue;
                var props = parts.Skip(2).Select(p => p.Split(':'))
                    .Select(p => (p[0], (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), p[1]))).ToArray();
                bundle._assets.Add(new Shader(parts[1], props));
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => _assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }

    // ---- Physics --------------------------------------------------------------

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>World bounds; each shape gives its local box.</summary>
        public Bounds bounds
        {
            get
            {
                // Every shape is taken as its axis-aligned box scaled by lossyScale, with rotation
                // ignored. ClosestPoint and the overlap query therefore treat spheres and capsules
                // as boxes, where Unity uses the exact shapes.
                Bounds local = LocalBounds();
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(local.center),
                    new Vector3(Math.Abs(local.size.x * s.x), Math.Abs(local.size.y * s.y), Math.Abs(local.size.z * s.z)));
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f;
            if (direction == 0) size.x = Math.Max(height, size.x);
            else if (direction == 1) size.y = Math.Max(height, size.y);
            else size.z = Math.Max(height, size.z);
            return new Bounds(center, size);
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        /// <summary>Colliders whose bounds come within the radius of the position.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            // layerMask is ignored, and UseGlobal counts as Collide, so only Ignore skips
            // triggers; Unity filters by layer and resolves UseGlobal from
            // Physics.queriesHitTriggers.
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (count >= results.Length) break;
                if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = c;
            }
            return count;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Public and [SerializeField] fields to and from JSON, handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object obj) => Newtonsoft.Json.JsonConvert.SerializeObject(obj, Settings);
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, Settings);

        private sealed class FieldResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            /// <summary>
            /// Fields of any type are taken; Unity's JsonUtility only serializes nested class
            /// fields whose type is marked [Serializable].
            /// </summary>
            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), true)).Cast<System.Reflection.MemberInfo>().ToList();

            protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
    }
}
