// Stand-in for the Unity engine's UnityEngine namespace (object model, hierarchy, behaviours, coroutines,
// time, logging): plain working replacement written from the plug-in's calls. EngineHost is not part of
// the engine; it is the seam the example host and the tests use to run frames.
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private static readonly List<Object> pending = new List<Object>();
        private static int nextId;
        private readonly int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public Object() { live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) here, though
        /// == treats it as null; in Unity, Equals goes through the same null check as ==, so a
        /// destroyed object equals null there too.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        // A destroyed object compares equal to null and converts to false, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        // Takes effect at the end of the current frame (EngineHost.RunFrame).
        public static void Destroy(Object obj) { if (obj && !pending.Contains(obj)) pending.Add(obj); }
        // There are no scenes to unload, so the flag only records the request.
        public static void DontDestroyOnLoad(Object target) { if (target is Component c) target = c.gameObject; if (target is GameObject g) g.keepOnLoad = true; }

        internal static void ProcessDestroys()
        {
            while (pending.Count > 0) { var batch = pending.ToArray(); pending.Clear(); foreach (var o in batch) DestroyNow(o); }
        }
        internal static void ClearPending() => pending.Clear();

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    var parent = go.transform.parent;
                    if (parent != null) parent.children.Remove(go.transform);
                    DestroyTree(go);
                    break;
                case Transform t: Debug.LogError("Can't destroy Transform component of " + t.name); break;
                case Component c: c.gameObject.components.Remove(c); DestroyComponent(c); break;
                default: obj.Retire(); break;
            }
        }
        private static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            go.transform.Retire(); go.Retire();
        }
        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && mb.awake)
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy) MonoBehaviour.Send(mb, "OnDisable");
                MonoBehaviour.Send(mb, "OnDestroy");
            }
            if (c is Collider col) Physics.colliders.Remove(col);
            c.Retire();
        }
        internal void Retire() { destroyed = true; live.Remove(this); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, null, true, position, rotation);

        private static T Instantiate<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Material m) return (T)(Object)new Material(m);
            var source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone(); copy.destroyed = false; live.Add(copy); return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) Serialization.CopyFields(c, pair.Value, map, 0);
            var st = source.transform; var rt = root.transform;
            if (parent == null && pos == null) { rt.localPosition = st.position; rt.localRotation = st.rotation; }
            rt.Attach(parent);
            if (pos != null) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent != null && worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            if (root.activeInHierarchy) GameObject.Propagate(root, true);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { activeSelf = src.activeSelf, layer = src.layer };
            if (src.transform is RectTransform sr) { var r = go.EnsureRect(); r.anchoredPosition = sr.anchoredPosition; r.sizeDelta = sr.sizeDelta; }
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go; go.components.Add(copy); map[c] = copy;
            }
            foreach (var child in src.transform.children) CloneTree(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }
    }

    // Copies serialized data the way the engine does when instantiating: public and [SerializeField]
    // fields; references to objects inside the copied hierarchy point into the copy, other objects are
    // shared; arrays, lists and [Serializable] classes are copied; other collections and delegates are
    // not serialized and keep the value the new component's constructor gave them.
    internal static class Serialization
    {
        private static readonly object Skip = new object();

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    var v = Copy(f.GetValue(src), map, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }

        private static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (v is Delegate || depth > 10) return Skip;
            if (v is Array a && a.Rank == 1)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < a.Length; i++) { var e = Copy(a.GetValue(i), map, depth + 1); c.SetValue(e == Skip ? null : e, i); }
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) { var x = Copy(e, map, depth + 1); c.Add(x == Skip ? null : x); }
                return c;
            }
            if ((t.Namespace ?? "").StartsWith("System")) return Skip;
            // A class without [Serializable] is handed back as the same instance, so the copy's
            // field shares it with the original; Unity does not serialize such a field, and the
            // clone keeps the value its own field initializer gave it.
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            var copy = RuntimeHelpers.GetUninitializedObject(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is ConstructorInfo ctor)
                copy = ctor.Invoke(null);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        public bool activeSelf { get; internal set; } = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Propagate(this, !was);
        }

        // Sends Awake (first time) and OnEnable, or OnDisable, through the part of the hierarchy whose
        // activeInHierarchy just changed.
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || !mb) continue;
                if (active)
                {
                    if (!mb.awake) { mb.awake = true; MonoBehaviour.Send(mb, "Awake"); }
                    if (mb && mb.enabled && go.activeInHierarchy) MonoBehaviour.Send(mb, "OnEnable");
                }
                else if (mb.awake && mb.enabled) MonoBehaviour.Send(mb, "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray())
                if (child && child.gameObject.activeSelf) Propagate(child.gameObject, active);
        }

        internal RectTransform EnsureRect()
        {
            if (transform is RectTransform r) return r;
            var old = transform;
            r = new RectTransform { go = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            r.parentTransform = old.parentTransform;
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = r;
            r.children.AddRange(old.children);
            foreach (var child in r.children) child.parentTransform = r;
            components[0] = r; transform = r;
            old.Retire();
            return r;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return EnsureRect();
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            if (c.UsesRectTransform) EnsureRect();
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.awake = true; MonoBehaviour.Send(mb, "Awake");
                if (mb && mb.enabled) MonoBehaviour.Send(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && c) return t; return default; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(this, includeInactive, list); return list.ToArray(); }
        /// <summary>
        /// Walks up from this object and returns the first match whether or not each object is
        /// active; Unity's GetComponentInParent skips inactive game objects unless includeInactive
        /// is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && c) list.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal virtual bool UsesRectTransform => false;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform() { }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        // Product of the scales up the hierarchy (exact without rotated non-uniform scale).
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            for (var t = newParent; t != null; t = t.parentTransform)
                if (t == this) throw new InvalidOperationException("A transform cannot be parented to itself or its child.");
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            Attach(newParent);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) GameObject.Propagate(gameObject, !was);
        }
        internal void Attach(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        // Looks through direct children by name, one path segment at a time ("a/b").
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c && c.name == part);
                if (current == null) return null;
            }
            return current;
        }
        /// <summary>
        /// A root transform always reports 0 here, while Unity returns its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return; // root objects have no ordered scene list here
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.awake && gameObject.activeInHierarchy) MonoBehaviour.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int lastStep = -1;
        private Coroutine waitingFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs until the next plain yield; a yielded IEnumerator runs nested at once and the outer one
        // resumes (in the same frame) when it ends. An exception ends the coroutine and is logged.
        internal void Step()
        {
            lastStep = Time.frameCount;
            if (waitingFor != null) { if (!waitingFor.done) return; waitingFor = null; }
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                if (top.Current is Coroutine other) { if (other.done) continue; waitingFor = other; return; }
                // Any other yielded value, including null, resumes on the next frame; Unity
                // instead honours yield instructions such as waiting a number of seconds or until
                // the end of the frame.
                return;
            }
            done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineHost.coroutines.Add(c);
            c.Step();
            return c;
        }

        // Calls a message method (Awake, Update, OnDestroy, ...) declared on the behaviour's class or a
        // base class, public or not. Exceptions are logged, as the engine does.
        internal static void Send(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class Time
    {
        internal static Stopwatch clock = Stopwatch.StartNew();
        private static float lastFrame;
        /// <summary>
        /// Reads the stopwatch on every access, so the value keeps rising within a frame and
        /// ignores any time scale; Unity's Time.time is fixed at the start of each frame.
        /// </summary>
        public static float time => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Equal to time because no time scale exists here; in Unity the two differ whenever
        /// timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void NextFrame() { frameCount++; var now = time; deltaTime = now - lastFrame; lastFrame = now; }
        internal static void Restart() { clock.Restart(); lastFrame = 0; deltaTime = 0; frameCount = 0; }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output, and warnings, errors and exceptions go to standard error with
        /// a text prefix; Unity sends all of these to its own log and console instead.
        /// </summary>
        public static void Log(object message) => System.Console.Out.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => EngineHost.GraphicsDeviceType;
    }

    // Not part of the engine: the host (example program, tests) drives frames and resets the engine here.
    public static class EngineHost
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly Dictionary<string, string[]> shaderProperties = new Dictionary<string, string[]>();

        // Null (no graphics device, as on a dedicated server) until the host sets it.
        public static Rendering.GraphicsDeviceType GraphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;

        // Declares the properties a shader found by name has (beyond the _Color and _MainTex every
        // shader here has).
        public static void DeclareShader(string name, params string[] properties) => shaderProperties[name] = properties;

        // One frame: Start (once), Update, coroutines resumed, LateUpdate, then the end-of-frame destroys.
        public static void RunFrame()
        {
            Time.NextFrame();
            foreach (var mb in Runnable()) if (!mb.started && mb) { mb.started = true; MonoBehaviour.Send(mb, "Start"); }
            foreach (var mb in Runnable()) if (mb && mb.enabled) MonoBehaviour.Send(mb, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || c.lastStep == Time.frameCount) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                c.Step();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var mb in Runnable()) if (mb && mb.enabled) MonoBehaviour.Send(mb, "LateUpdate");
            Object.ProcessDestroys();
        }
        private static List<MonoBehaviour> Runnable() =>
            Object.live.OfType<MonoBehaviour>().Where(mb => mb.awake && mb.enabled && mb.gameObject.activeInHierarchy).ToList();

        // Destroys every live object at once (OnDestroy is sent), drops coroutines, restarts the clock.
        public static void Reset()
        {
            foreach (var o in Object.live.ToArray()) if (o is GameObject go && go.transform.parent == null) Object.DestroyNow(go);
            foreach (var o in Object.live.ToArray()) Object.DestroyNow(o);
            Object.ClearPending();
            coroutines.Clear();
            Physics.colliders.Clear();
            Time.Restart();
        }
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }
}
