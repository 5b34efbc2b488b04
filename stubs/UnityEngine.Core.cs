// Stand-in for the Unity engine's object model and player loop (UnityEngine.CoreModule):
// objects, game objects, components, transforms, behaviours with Awake/OnEnable/Start/Update/
// OnDestroy, coroutines, Time and scenes. A small working replacement, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Lifecycle messages, coroutines and the clock all advance only inside Engine.Frame, which the
    /// host calls once a frame. So Time.realtimeSinceStartup follows simulated frames rather than
    /// the wall clock, and scene loads finish at once, unlike Unity.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _id;

        // Unity's "fake null": a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) { if (obj != null) Engine.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj != null) Engine.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child is not refused here: its root is kept instead. Unity's DontDestroyOnLoad
            // works only on root objects and warns for a child.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);

        public static T FindAnyObjectByType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
        /// <summary>
        /// sortMode is ignored, so results always come in the order the objects were registered;
        /// Unity sorts by instance id when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        internal bool isAsset;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            bool rect = components.Contains(typeof(RectTransform));
            AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            Engine.Register(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public Scene scene { get; internal set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) Engine.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            if (component is Transform t && components.Count > 0)
            {
                components[0] = t;
                return t;
            }
            components.Add(component);
            Engine.Added(component);
            return component;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// The whole argument is compared with each name, so "a/b" finds only an object literally
        /// named so; Unity reads a '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Engine.Find<Transform>(false).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Only spheres get a SphereCollider, and every other shape gets a BoxCollider; Unity
            // gives capsules and cylinders a CapsuleCollider, and planes and quads a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in gameObject.components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => gameObject.components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (t.gameObject.destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            found.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public bool CompareTag(string tag) => gameObject.tag == tag;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (p != null) gameObject.scene = p.gameObject.scene;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, gameObject.activeInHierarchy);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 local = Quaternion.Inverse(rotation) * vector;
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        /// <summary>Finds a direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => !c.gameObject.destroyed && c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Engine.EnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine to its first yield at once, then once a frame, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive or disabled behaviour; Unity refuses with an
            // error when the game object is inactive.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = string.Empty;
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal bool done;
        private object _waitingOn;
        private int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        /// <summary>
        /// Only a CustomYieldInstruction holds a routine back, so yielding a Coroutine resumes on
        /// the next frame; Unity waits until that coroutine has finished.
        /// </summary>
        private bool Ready() => !(_waitingOn is CustomYieldInstruction y) || !y.keepWaiting;

        /// <summary>Advances the routine until it yields something that is not ready yet.</summary>
        internal void Step()
        {
            // A routine that ran this frame (it was just started) goes on next frame, as in Unity.
            if (done || lastFrame == Time.frameCount || !Ready()) return;
            lastFrame = Time.frameCount;
            _waitingOn = null;
            while (_stack.Count > 0)
            {
                if (done) return;
                IEnumerator top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    break;
                }
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                if (current is WaitForSecondsRealtime r) r.until = Time.realtimeSinceStartup + r.waitTime;
                _waitingOn = current;
                return;
            }
            done = true;
            owner?.coroutines.Remove(this);
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static double timeAsDouble => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The stand-in's player loop. The host calls <see cref="Frame"/> once a frame; everything the
    /// engine would do in that frame happens there.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Length of one frame when none is given: 60 frames a second.</summary>
        public const float DefaultFrame = 1f / 60f;

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, then pending destroys.</summary>
        public static void Frame(float seconds = DefaultFrame)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (Behaviour b in LiveBehaviours())
                if (Started.Add(b)) Call(b, "Start");
            foreach (Behaviour b in LiveBehaviours())
                if (b.isActiveAndEnabled && !b.destroyed) Call(b, "Update");
            foreach (MonoBehaviour m in LiveBehaviours().OfType<MonoBehaviour>())
                foreach (Coroutine c in m.coroutines.ToArray())
                    if (m.isActiveAndEnabled && !m.destroyed) c.Step();
            foreach (Behaviour b in LiveBehaviours())
                if (b.isActiveAndEnabled && !b.destroyed) Call(b, "LateUpdate");
            FlushDestroys();
        }

        /// <summary>Runs frames until the given seconds of real time have passed.</summary>
        public static void Run(float seconds, float frame = DefaultFrame)
        {
            float until = Time.realtimeSinceStartup + seconds - frame * 0.5f;
            while (Time.realtimeSinceStartup < until) Frame(frame);
        }

        private static List<Behaviour> LiveBehaviours() =>
            Objects.Where(g => InScene(g) && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>())
                .Where(b => !b.destroyed && b.enabled).ToList();

        internal static void Register(GameObject go)
        {
            Objects.Add(go);
        }

        /// <summary>
        /// A prefab: a game object kept as an asset, outside every scene. It never wakes, no search
        /// finds it, and Instantiate makes live copies of it.
        /// </summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.isAsset = true;
            go.persistent = true;
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        private static bool InScene(GameObject g) => !g.destroyed && !g.transform.root.gameObject.isAsset;

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object =>
            Objects.Where(g => InScene(g) && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.components).Where(c => !c.destroyed
                    && (includeInactive || !(c is Behaviour b) || b.enabled)).OfType<T>().ToList()
                .Concat(typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object)
                    ? Objects.Where(g => InScene(g) && (includeInactive || g.activeInHierarchy)).OfType<T>()
                    : Enumerable.Empty<T>())
                .Distinct();

        internal static void Added(Component c)
        {
            if (!c.gameObject.activeInHierarchy || !InScene(c.gameObject)) return;
            if (Awoken.Add(c)) Call(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.destroyed) Call(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (!InScene(go)) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (active)
                {
                    if (Awoken.Add(c)) Call(c, "Awake");
                    if (c is Behaviour b && b.enabled) Call(c, "OnEnable");
                }
                else if (c is Behaviour b && b.enabled)
                {
                    Call(c, "OnDisable");
                    (c as MonoBehaviour)?.StopAllCoroutines();
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled)
            {
                if (Awoken.Add(b)) Call(b, "Awake");
                Call(b, "OnEnable");
            }
            else Call(b, "OnDisable");
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToArray().Reverse()) DestroyComponent(c);
                    go.transform.parent?.children.Remove(go.transform);
                    go.destroyed = true;
                    Objects.Remove(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            bool awake = Awoken.Contains(c);
            if (c is Behaviour b && b.enabled && awake && c.gameObject.activeInHierarchy) Call(c, "OnDisable");
            (c as MonoBehaviour)?.StopAllCoroutines();
            if (awake) Call(c, "OnDestroy");
            c.destroyed = true;
            Awoken.Remove(c);
            Started.Remove(c);
        }

        /// <summary>Drops every object of the old scene, as a single scene load does.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in Objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.persistent) DestroyNow(go);
            PendingDestroy.Clear();
        }

        /// <summary>
        /// The original is cast to GameObject, so instantiating a component or ScriptableObject
        /// throws InvalidCastException here; Unity clones the component's game object and returns
        /// the matching component of the copy.
        /// </summary>
        internal static Object Clone(Object original, Transform parent) => CloneRoot((GameObject)original, parent);

        /// <summary>
        /// Copies the hierarchy, points references inside it at the copies, as Unity does, and only
        /// then wakes the copy.
        /// </summary>
        private static GameObject CloneRoot(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            copy.SetActive(source.activeSelf);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.layer = source.layer;
            copy.tag = source.tag;
            foreach (Component c in source.components.Skip(1))
            {
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                added.gameObject = copy;
                added.name = copy.name;
                copy.components.Add(added);
                map[c] = added;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, copy.transform, map);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field that is not readonly is copied, private and
                    // non-serialized ones included; Unity's Instantiate copies only serialized
                    // fields, so other fields of a Unity copy start at their initial values.
                    if (f.IsInitOnly || f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(MonoBehaviour)) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(to, value);
                }
        }

        /// <summary>Calls a message method (Awake, Update, …) declared on the object's type or a base type.</summary>
        internal static void Call(object target, string method)
        {
            MethodInfo m = FindMethod(target.GetType(), method);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Methods[(type, name)] = found;
            return found;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        /// <summary>
        /// The default Scene has handle 0, so GetActiveScene() is not valid before the first
        /// LoadScene; in Unity the active scene is valid from startup.
        /// </summary>
        private static Scene _active;
        private static int _handles;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Unloads the current level, has the stand-in game build the named one in code, then raises
        /// sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // The old scene is unloaded, the new one built and sceneLoaded raised inside this
            // call; Unity finishes the load on the next frame. An unregistered name still yields a
            // new, empty scene here, where Unity logs an error and loads nothing.
            Engine.UnloadScene();
            _active = new Scene { handle = ++_handles, name = sceneName };
            Levels.Build(sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }

    /// <summary>Where the stand-in game registers the code that builds each of its levels.</summary>
    public static class Levels
    {
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();

        internal static void Build(string sceneName)
        {
            if (Builders.TryGetValue(sceneName, out Action build)) build();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
