// Stand-in for the Unity engine's object model, written for this project from what src/ and the
// other stand-ins call: objects that read as null once destroyed, GameObjects with a transform
// hierarchy and components, the Awake/OnEnable/Start/Update/LateUpdate/OnDestroy messages,
// coroutines, Instantiate and Destroy, and the frame loop (Engine) that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        /// <summary>
        /// The type name here is the short one, so this gives "Player (GameObject)". Unity adds the
        /// namespace and would give "Player (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Copy made by Instantiate for objects other than GameObjects and components.</summary>
        protected internal virtual Object Copy() => (Object)MemberwiseClone();

        public static void Destroy(Object o, float t = 0f)
        {
            if (Alive(o)) Engine.ScheduleDestroy(o, Time.time + t);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyNow();
            else if (o is Component c) c.DestroyNow();
            else o.m_destroyed = true;
        }

        /// <summary>
        /// The body is empty, so the call has no effect in this stub. In Unity it moves the object
        /// to a scene that is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                Object copy = original.Copy();
                copy.m_destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneHierarchy(src);
            clone.name = src.name + "(Clone)";
            Transform t = clone.transform;
            if (pos.HasValue) { t.localPosition = pos.Value; t.localRotation = rot.Value; }
            if (parent) t.SetParentSilently(parent, stays);
            clone.Wake();
            if (original is GameObject) return clone;
            int index = src.m_components.IndexOf((Component)original);
            return clone.m_components[index];
        }

        /// <summary>Live components of that type on objects that are active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in Engine.Objects)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T tc && Alive(c)) list.Add(tc);
            }
            return list.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;

        public int layer;
        /// <summary>
        /// This stub accepts any string as a tag. In Unity, tag is a property, and setting a tag
        /// that is not defined in the project's tag list throws an exception.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.Attach(this);
            m_components.Add(m_transform);
            Engine.Register(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        private GameObject(bool bare) { }

        /// <summary>Puts a RectTransform in place of the Transform, keeping pose, parent and children.</summary>
        private void SwapToRectTransform()
        {
            Transform old = m_transform;
            var rect = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rect.Attach(this);
            rect.ResetHierarchy(old.parent);
            old.parent?.Children.Remove(old);
            foreach (Transform child in old.Children.ToArray()) child.SetParentSilently(rect, false);
            m_components[m_components.IndexOf(old)] = rect;
            m_transform = rect;
            old.m_destroyed = true;
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => Alive(this) && m_activeSelf
            && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            Engine.ActiveChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 == typeof(RectTransform) && !(m_transform is RectTransform)) SwapToRectTransform();
                else if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            m_components.Add(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && Alive(c)) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c) && Alive(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components) if (c is T t && Alive(c)) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components) if (c is T t && Alive(c)) list.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }
        /// <summary>
        /// This walks every ancestor, active or not. Unity's default GetComponentInParent returns
        /// only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyNow()
        {
            if (!Alive(this)) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in m_transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) c.TearDown(wasActive);
            m_transform.SetParentSilently(null, true);
            m_destroyed = true;
            Engine.Unregister(this);
        }

        /// <summary>Runs Awake and OnEnable on this hierarchy if it is active.</summary>
        internal void Wake()
        {
            if (activeInHierarchy) Engine.ActiveChanged(this, false);
        }

        /// <summary>Copies the hierarchy with its component fields; references inside it are remapped.</summary>
        internal static GameObject CloneHierarchy(GameObject src)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyObjects(src, null, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            foreach (var pair in map)
                if (pair.Value is Component c) c.AfterClone();
            return root;
        }

        private static GameObject CopyObjects(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(false) { layer = src.layer, tag = src.tag };
            go.name = src.name;
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (!Alive(c)) continue;
                var copy = c.CopyComponent();
                copy.Attach(go);
                go.m_components.Add(copy);
                map[c] = copy;
                if (copy is Transform t) go.m_transform = t;
            }
            Engine.Register(go);
            go.m_transform.ResetHierarchy(parent);
            foreach (Transform child in src.transform.Children) CopyObjects(child.gameObject, go.m_transform, map);
            return go;
        }

        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v != null && map.TryGetValue(v, out object nv)) f.SetValue(c, nv);
                }
        }

        /// <summary>
        /// This stub compares the whole name only. Unity's GameObject.Find also accepts a path with
        /// '/' between names, so in this stub a path matches only an object that has that exact
        /// name.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.Objects) if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }
    }

    public class Component : Object
    {
        private GameObject m_gameObject;
        internal void Attach(GameObject go) => m_gameObject = go;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal virtual Component CopyComponent()
        {
            var c = (Component)MemberwiseClone();
            c.m_destroyed = false;
            return c;
        }

        /// <summary>Called on each component that Instantiate copied, after references were remapped.</summary>
        protected internal virtual void AfterClone() { }

        /// <summary>OnDisable (if it was live), OnDestroy, its coroutines stopped; then it reads as destroyed.</summary>
        internal void TearDown(bool wasActive)
        {
            if (wasActive && this is Behaviour b && b.enabled) Engine.Send(this, "OnDisable");
            if (this is MonoBehaviour mb && mb.m_awoken) Engine.Send(this, "OnDestroy");
            (this as MonoBehaviour)?.StopAllCoroutines();
            m_destroyed = true;
        }

        internal void DestroyNow()
        {
            // Destroying a Transform on its own is silently ignored here. Unity also refuses it,
            // but logs an error.
            if (!Alive(this) || this is Transform) return;
            TearDown(m_gameObject.activeInHierarchy);
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (value == m_enabled) return;
                m_enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.m_awoken))
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => Alive(this) && m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal List<Coroutine> m_routines = new List<Coroutine>();

        internal override Component CopyComponent()
        {
            var c = (MonoBehaviour)base.CopyComponent();
            c.m_awoken = c.m_started = false;
            c.m_routines = new List<Coroutine>();
            return c;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            m_routines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_routines.ToArray()) co.Stop();
            m_routines.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    /// <summary>A running coroutine; the engine resumes it at the point its last yield asked for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done, m_atEndOfFrame;
        internal float m_resumeAt;
        internal Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_owner?.m_routines.Remove(this);
        }

        internal bool Ready(bool endOfFrame) =>
            !m_done && m_atEndOfFrame == endOfFrame && Time.time >= m_resumeAt && (m_waitFor == null || m_waitFor.m_done);

        internal void Step()
        {
            m_atEndOfFrame = false;
            m_resumeAt = 0f;
            m_waitFor = null;
            while (!m_done)
            {
                if (m_owner != null && !m_owner) { Stop(); return; }
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(e); Stop(); return; }
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case WaitForEndOfFrame _: m_atEndOfFrame = true; return;
                    case WaitForSeconds w: m_resumeAt = Time.time + w.m_seconds; return;
                    case Coroutine other: m_waitFor = other; return;
                    default: m_resumeAt = Time.time + Time.deltaTime / 2f; return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// deltaTime is not measured here. It always stays at the fixed frame length of 1/30 s,
        /// which Engine.Frame sets each frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 1f / 30f;
        /// <summary>
        /// This stub has no time scale, so unscaled time is always the same as time. In Unity the
        /// two differ whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogError(object m) => System.Console.WriteLine("[error] " + m);
    }

    /// <summary>
    /// The frame loop that the host drives: Start, Update, coroutines, LateUpdate, end-of-frame
    /// coroutines and destroys, then time advances by one 1/30 s frame, paced in real time.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 30f;
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static double s_nextFrameAt;
        private static GameObject s_prefabs;

        /// <summary>Real-time pacing of frames; on in the host and the tests.</summary>
        public static bool Paced = true;

        internal static IEnumerable<GameObject> Objects => s_objects.ToArray();
        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Unregister(GameObject go) => s_objects.Remove(go);

        /// <summary>An inactive object that prefabs live under, so they stay asleep until instantiated.</summary>
        public static Transform PrefabRoot
        {
            get
            {
                if (!s_prefabs)
                {
                    s_prefabs = new GameObject("_prefabs");
                    s_prefabs.SetActive(false);
                }
                return s_prefabs.transform;
            }
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            System.Console.WriteLine("[exception] " + e);
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_messages[(type, name)] = m;
        }

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Message(c.GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator routine && message == "Start") ((MonoBehaviour)c).StartCoroutine(routine);
            }
            catch (Exception e) { Report(e); }
        }

        internal static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb && !mb.m_awoken)
            {
                mb.m_awoken = true;
                Send(c, "Awake");
            }
            if (Object.Alive(c) && c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through a hierarchy whose active state changed.</summary>
        internal static void ActiveChanged(GameObject go, bool before)
        {
            bool now = go.activeInHierarchy;
            if (before == now) return;
            var objects = new List<GameObject>();
            Gather(go, objects);
            foreach (GameObject o in objects)
            {
                if (!o.activeSelf) continue;
                foreach (Component c in o.m_components.ToArray())
                {
                    if (!Object.Alive(c)) continue;
                    if (now) Awaken(c);
                    else if (c is Behaviour b && b.enabled)
                    {
                        Send(c, "OnDisable");
                        (c as MonoBehaviour)?.StopAllCoroutines();
                    }
                }
            }
        }

        private static void Gather(GameObject go, List<GameObject> list)
        {
            if (!go.activeSelf) return;
            list.Add(go);
            foreach (Transform child in go.transform.Children) Gather(child.gameObject, list);
        }

        internal static void ScheduleDestroy(Object o, float at) => s_destroy.Add((o, at));

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                    if (c is MonoBehaviour mb && mb.enabled && mb.m_awoken && Object.Alive(mb)) list.Add(mb);
            }
            return list;
        }

        private static void RunRoutines(bool endOfFrame)
        {
            foreach (MonoBehaviour mb in Live())
                foreach (Coroutine co in mb.m_routines.ToArray())
                    if (co.Ready(endOfFrame)) co.Step();
        }

        /// <summary>One frame of 1/30 s.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour mb in Live())
                if (!mb.m_started && Object.Alive(mb) && mb.isActiveAndEnabled) { mb.m_started = true; Send(mb, "Start"); }
            foreach (MonoBehaviour mb in Live()) if (mb.m_started && mb.isActiveAndEnabled) Send(mb, "Update");
            RunRoutines(false);
            foreach (MonoBehaviour mb in Live()) if (mb.m_started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            RunRoutines(true);
            foreach (var d in s_destroy.ToArray())
            {
                if (d.at > Time.time) continue;
                s_destroy.Remove(d);
                Object.DestroyImmediate(d.obj);
            }
            Time.time += FrameTime;
            Time.deltaTime = FrameTime;
            Time.frameCount++;
            if (Paced)
            {
                double now = Clock.Elapsed.TotalSeconds;
                s_nextFrameAt = Math.Max(s_nextFrameAt + FrameTime, now - FrameTime);
                if (s_nextFrameAt > now) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(s_nextFrameAt - now));
            }
        }
    }
}
