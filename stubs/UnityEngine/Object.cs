// Stand-in for Unity's engine object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources, Time, Debug, the frame loop); engine stand-in, not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        internal bool dontDestroy;
        string objectName = "";
        public HideFlags hideFlags;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string v) => objectName = v ?? "";
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is Object o && this == o);
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            Engine.pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) { if (!Dead(target)) target.dontDestroy = true; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var go in Engine.gameObjects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) { result.Add(g); continue; }
                foreach (var c in go.components) if (c is T t && !c.destroyed) result.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unlike Unity, which calls Awake and OnEnable on a new ScriptableObject, this stub only
        /// constructs the object and blanks its name, so no message runs.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); o.name = ""; return o; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        string goName;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool register)
        {
            goName = name ?? "";
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.gameObjects.Add(this);
        }
        internal override string GetName() => goName;
        internal override void SetName(string v) => goName = v ?? "";

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy) Engine.Refresh(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent is not read here, so components a type requires are not added as Unity
        /// would add them. Only a ParticleSystem gets its ParticleSystemRenderer, as in Unity.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = AddRaw(type);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddRaw(typeof(ParticleSystemRenderer));
            if (c is Behaviour b) Engine.Wake(b);
            return c;
        }
        internal Component AddRaw(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            Engine.Register(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in components) if (!c.destroyed && c is T t) l.Add(t); return l.ToArray(); }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) l.Add(c); return l.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(transform, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) into.Add(x);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, into);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) return x;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Unity gives Plane and Quad a MeshCollider. This stub gives them a flat
                // BoxCollider with zero thickness on one axis, so rays and overlaps test a box
                // instead.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        internal override string GetName() => owner != null ? owner.name : base.GetName();
        internal override void SetName(string v) { if (owner != null) owner.name = v; else base.SetName(v); }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal bool awoken, started, live;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (!destroyed && gameObject != null) Engine.Sync(this); }
        }
        public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();
        /// <summary>
        /// Not Unity API: Load finds only what was registered here under the exact path, whereas
        /// Unity loads assets from Resources folders in the project.
        /// </summary>
        public static void Register(string path, Object asset) => registry[path] = asset;
        internal static void Clear() => registry.Clear();
        public static Object Load(string path) => registry.TryGetValue(path, out var o) && o ? o : null;
        public static T Load<T>(string path) where T : Object
        {
            var o = Load(path);
            if (o is T t) return t;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent(typeof(T)) as T;
            return null;
        }
    }

    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        /// <summary>
        /// Always 1/60 s here, because Frame sets it every frame. Unity's deltaTime follows the
        /// real frame time.
        /// </summary>
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Unity's default fixed step is 0.02 s, and it may run zero or several FixedUpdates in a
        /// frame. Frame here runs exactly one per frame, with fixedDeltaTime equal to deltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    // The frame loop and the object registries (not Unity API: the stand-in's driver).
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> rigidbodies = new List<Rigidbody>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public const float FrameTime = 1f / 60f;

        public static void Reset(int seed = 0)
        {
            foreach (var go in gameObjects.ToArray())
            {
                go.destroyed = true;
                foreach (var c in go.components) c.destroyed = true;
            }
            gameObjects.Clear(); behaviours.Clear(); colliders.Clear(); rigidbodies.Clear(); pendingDestroy.Clear();
            Time.now = 0; Time.frameCount = 0;
            Input.Clear();
            GUI.Drawn.Clear();
            GUI.color = Color.white;
            AI.NavMesh.floors.Clear();
            Resources.Clear();
            Physics.ignored.Clear();
            Random.InitState(seed);
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.now = Time.frameCount / 60.0;
            Time.deltaTime = Time.fixedDeltaTime = FrameTime;
            Input.BeginFrame();
            foreach (var b in behaviours.ToArray())
                if (b is MonoBehaviour && !b.started && b.live && !b.destroyed) { b.started = true; Send(b, "Start"); }
            Broadcast("FixedUpdate");
            Physics.Step(FrameTime);
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.Drawn.Clear();
            // Unity may call OnGUI several times a frame, once per GUI event such as layout and
            // repaint. Here it runs once per frame, after GUI.Drawn is cleared.
            Broadcast("OnGUI");
            var due = pendingDestroy.FindAll(p => p.at <= Time.time + 1e-4f);
            pendingDestroy.RemoveAll(p => p.at <= Time.time + 1e-4f);
            foreach (var p in due) DestroyNow(p.obj);
            Input.EndFrame();
        }

        static void Broadcast(string message)
        {
            foreach (var b in behaviours.ToArray())
                if (b is MonoBehaviour && b.live && b.started && !b.destroyed) Send(b, message);
        }

        internal static MethodInfo Message(Type type, string name, Type arg = null)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            var args = arg == null ? Type.EmptyTypes : new[] { arg };
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
            return messages[(type, name)] = m;
        }

        internal static void Send(Behaviour b, string name, object arg = null, Type argType = null)
        {
            if (!(b is MonoBehaviour)) return;
            var m = Message(b.GetType(), name, argType);
            if (m == null) return;
            try { m.Invoke(b, argType == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[engine] " + b.GetType().Name + "." + name + " threw: " + e.InnerException); }
        }

        internal static void Register(Component c)
        {
            if (c is Behaviour b) behaviours.Add(b);
            if (c is Collider col) colliders.Add(col);
            if (c is Rigidbody rb) rigidbodies.Add(rb);
        }

        // A behaviour just added: Awake (and OnEnable) if its object is active in the hierarchy.
        internal static void Wake(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            Sync(b);
        }

        // Brings OnEnable/OnDisable in line with enabled and active-in-hierarchy.
        internal static void Sync(Behaviour b)
        {
            if (b.destroyed) return;
            bool want = b.enabled && b.awoken && b.gameObject.activeInHierarchy;
            if (want == b.live) return;
            b.live = want;
            Send(b, want ? "OnEnable" : "OnDisable");
        }

        // Active-in-hierarchy of this subtree may have changed.
        internal static void Refresh(GameObject root)
        {
            foreach (var go in Subtree(root))
                foreach (var c in go.components.ToArray())
                    if (c is Behaviour b && !b.destroyed)
                    {
                        if (go.activeInHierarchy && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
                        Sync(b);
                    }
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(Transform t) { list.Add(t.gameObject); foreach (var ch in t.children.ToArray()) Walk(ch); }
            Walk(root.transform);
            return list;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = Subtree(go);
                foreach (var g in all)
                    foreach (var c in g.components.ToArray())
                        if (c is Behaviour b && b.live) { b.live = false; Send(b, "OnDisable"); }
                foreach (var g in all)
                    foreach (var c in g.components.ToArray())
                        if (c is Behaviour b && b.awoken && !b.destroyed) Send(b, "OnDestroy");
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                foreach (var g in all)
                {
                    foreach (var c in g.components) Unregister(c);
                    g.destroyed = true;
                    gameObjects.Remove(g);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                if (c is Behaviour b)
                {
                    if (b.live) { b.live = false; Send(b, "OnDisable"); }
                    if (b.awoken && !b.destroyed) Send(b, "OnDestroy");
                }
                Unregister(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Unregister(Component c)
        {
            c.destroyed = true;
            if (c is Behaviour b) behaviours.Remove(b);
            if (c is Collider col) colliders.Remove(col);
            if (c is Rigidbody rb) rigidbodies.Remove(rb);
        }
    }

    // Object.Instantiate: copies the hierarchy and the fields Unity would serialize.
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Material mat) return new Material(mat) { name = mat.name + "(Clone)" };
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = Build(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            root.selfActive = srcGo.selfActive;
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            var rt = root.transform;
            if (pos.HasValue) { rt.SetParentRaw(parent, false); rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent != null && worldStays)
            {
                rt.SetParentRaw(parent, false);
                rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation;
            }
            else if (parent != null) rt.SetParentRaw(parent, false);
            else { rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation; }
            if (root.activeInHierarchy) Engine.Refresh(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.selfActive = false; // stays asleep while it is built
            map[src] = go;
            map[src.transform] = go.transform;
            var st = src.transform;
            go.transform.localPosition = st.localPosition; go.transform.localRotation = st.localRotation; go.transform.localScale = st.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var d = go.AddRaw(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in st.children)
            {
                var cg = Build(child.gameObject, map, pairs);
                cg.transform.SetParentRaw(go.transform, false);
                cg.selfActive = child.gameObject.selfActive;
            }
            return go;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    bool serialized = (f.IsPublic && !NotSerialized(f)) || f.IsDefined(typeof(SerializeField), false);
                    // Unity serializes custom classes and structs only when they are marked
                    // Serializable. This test lets any non-generic class or struct through, and
                    // any generic struct too.
                    if (!serialized || !Serializable(f.FieldType)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
        }

#pragma warning disable SYSLIB0050
        static bool NotSerialized(FieldInfo f) => f.IsNotSerialized;
#pragma warning restore SYSLIB0050

        static bool Serializable(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() != typeof(List<>) && !t.IsValueType) return false;
            return true;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in l) list.Add(Remap(item, map));
                    return list;
                // Other reference values, such as instances of plain serializable classes, are
                // returned as they are, so the original and the clone share one instance. Unity's
                // serializer gives the clone its own copy.
                default: return v;
            }
        }
    }
}
