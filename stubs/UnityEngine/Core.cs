// Stand-in for the Unity engine's object model: objects, components, transforms, the frame loop, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = string.Empty;
        private static int s_nextId = 1;
        private readonly int m_id = s_nextId++;

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public int GetInstanceID() { return m_id; }
        public override string ToString() { return name; }
        public override bool Equals(object other) { return other == null ? m_destroyed : ReferenceEquals(this, other); }
        public override int GetHashCode() { return m_id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (obj != null) EngineLoop.s_destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { EngineLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity ignores a non-root target and logs a warning. This stub marks the target's
            // root instead, so the whole hierarchy survives scene loads.
            if (go != null) go.transform.root.gameObject.m_dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, null, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, null, null, parent, false); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, position, rotation, null, true); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Clone(original, position, rotation, parent, true); }
        public static Object Instantiate(Object original) { return Clone(original, null, null, null, false); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, position, rotation, null, true); }

        private static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldSpace)
        {
            // Unity can instantiate any Object, such as a ScriptableObject, and throws an
            // ArgumentException for null. Here anything but a GameObject or Component fails this
            // cast, and null gives a NullReferenceException.
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = EngineLoop.CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldSpace);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            EngineLoop.CopyFields(map);
            copy.Activate();
            return map[original];
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type)
        {
            foreach (GameObject go in EngineLoop.AllObjects)
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) return go;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in EngineLoop.AllObjects)
            {
                // Unity's FindObjectsOfType<GameObject>() returns the active GameObjects. Here
                // only components are gathered, so asking for GameObject gives an empty array.
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            }
            return list.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_dontDestroy;
        public bool isStatic;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            EngineLoop.s_objects.Add(this);
            foreach (Type type in components) AddComponent(type);
        }
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            transform.m_gameObject = this;
            m_components.Add(transform);
            EngineLoop.s_objects.Add(this);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy
        {
            get { return !m_destroyed && m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            if (!value)
            {
                if (activeInHierarchy) EngineLoop.ForTree(this, c => EngineLoop.Disable(c));
                m_active = false;
                return;
            }
            m_active = true;
            Activate();
        }
        // Runs Awake/OnEnable for what became active; used after activation, cloning and scene building.
        internal void Activate()
        {
            if (activeInHierarchy) EngineLoop.ForTree(this, c => EngineLoop.Enable(c));
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy && !EngineLoop.s_building) EngineLoop.Enable(c);
            return c;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components.ToArray())
            {
                if (!c.m_destroyed && c is T t) list.Add(t);
            }
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (!includeInactive && !activeInHierarchy) return list.ToArray();
            list.AddRange(GetComponents<T>());
            foreach (Transform child in transform.m_children.ToArray())
            {
                list.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            // Unity's GameObject.Find also accepts a '/'-separated path. This stub compares the
            // whole string with each object's name.
            foreach (GameObject go in EngineLoop.AllObjects)
            {
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            // Unity also adds a MeshFilter and a collider matching the shape, such as a
            // BoxCollider on a Cube. Here only Capsule gets a CapsuleCollider and every other type
            // gets a plain Collider.
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>(); else go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken, m_onEnabled, m_started;
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) EngineLoop.Enable(this); else EngineLoop.Disable(this);
            }
        }
        public bool isActiveAndEnabled { get { return m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this, m_stack = new Stack<IEnumerator>() };
            co.m_stack.Push(routine);
            EngineLoop.s_coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.s_coroutines) if (co.m_owner == (object)this) co.m_done = true;
        }
        public void Invoke(string methodName, float time)
        {
            EngineLoop.s_invokes.Add(new KeyValuePair<MonoBehaviour, KeyValuePair<string, float>>(this, new KeyValuePair<string, float>(methodName, Time.time + time)));
        }
        public static void print(object message) { Debug.Log(message); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal Stack<IEnumerator> m_stack;
        internal bool m_done;
        internal int m_lastFrame = -1;
        private float m_resumeAt = -1f;
        private Coroutine m_waitFor;

        // Runs the routine until its next yield; nested routines and Coroutine objects are waited for.
        internal void Step()
        {
            if (m_waitFor != null && !m_waitFor.m_done) return;
            if (m_resumeAt >= 0f && Time.time < m_resumeAt) return;
            m_waitFor = null;
            m_resumeAt = -1f;
            m_lastFrame = Time.frameCount;
            while (!m_done)
            {
                if (m_owner == null || !m_owner.gameObject.activeInHierarchy) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); m_done = true; return; }
                if (!moved)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) m_done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { m_stack.Push(nested); continue; }
                if (current is WaitForSeconds wait) m_resumeAt = Time.time + wait.m_seconds;
                else if (current is Coroutine co) m_waitFor = co;
                return;
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { return m_parent == null ? this : m_parent.root; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
        public Transform Find(string n)
        {
            // Unity's Transform.Find follows '/'-separated paths through descendants. This stub
            // matches direct children only, by exact name.
            foreach (Transform child in m_children) if (child.name == n) return child;
            return null;
        }
        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>
        /// Unlike Unity, scale is never adjusted when worldPositionStays is true. A change of
        /// parent also calls no OnEnable or OnDisable, even when it changes activeInHierarchy.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        /// <summary>
        /// Unity's TransformPoint also applies the scale of this transform and its parents. This
        /// stub leaves scale out, so points under a scaled parent land elsewhere than in Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) { return position + rotation * p; }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public void Translate(Vector3 d) { position = position + rotation * d; }
        public void Rotate(Vector3 euler) { localRotation = localRotation * Quaternion.Euler(euler); }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        private static double s_last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unity smooths this value over recent frames; the stub returns the raw deltaTime.
        /// </summary>
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }

        internal static void Tick()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = (float)Math.Min(now - s_last, 0.3333);
            s_last = now;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    /// <summary>The stand-in's frame loop, run by the game host; the order of a frame follows the engine.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<MonoBehaviour, KeyValuePair<string, float>>> s_invokes = new List<KeyValuePair<MonoBehaviour, KeyValuePair<string, float>>>();
        internal static bool s_building;
        private static bool s_quitPending;
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        public static Action NetworkPump;
        public static Action BeforeGui, AfterGui, EndOfFrame;
        public static bool QuitRequested { get; private set; }
        public static bool SceneLoadPending { get { return SceneManagement.SceneManager.s_pending != null; } }
        public static IEnumerable<GameObject> AllObjects { get { return s_objects.FindAll(o => !o.m_destroyed); } }

        public static void RequestQuit() { s_quitPending = true; }

        public static void RunFrame()
        {
            Time.Tick();
            List<Behaviour> live = LiveBehaviours();
            foreach (Behaviour b in live)
            {
                if (b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                Invoke(b, "Start", null);
            }
            // Unity runs FixedUpdate zero or more times per frame, in steps of fixedDeltaTime,
            // with deltaTime equal to fixedDeltaTime inside it. This stub calls it once per frame,
            // with the frame's variable deltaTime.
            ForEachLive(live, "FixedUpdate");
            ForEachLive(live, "Update");
            NetworkPump?.Invoke();
            foreach (var inv in s_invokes.FindAll(i => i.Value.Value <= Time.time))
            {
                s_invokes.Remove(inv);
                if (inv.Key != null) Invoke(inv.Key, inv.Value.Key, null);
            }
            foreach (Coroutine co in s_coroutines.ToArray()) if (co.m_lastFrame != Time.frameCount) co.Step();
            s_coroutines.RemoveAll(c => c.m_done);
            BeforeGui?.Invoke();
            // Unity may call OnGUI several times a frame, once per GUI event such as layout and
            // repaint. Here it is called once.
            ForEachLive(LiveBehaviours(), "OnGUI");
            AfterGui?.Invoke();
            EndOfFrame?.Invoke();
            foreach (var d in s_destroys.FindAll(d => d.Value <= Time.time))
            {
                s_destroys.Remove(d);
                DestroyNow(d.Key);
            }
            SceneManagement.SceneManager.LoadPending();
            if (s_quitPending && !QuitRequested)
            {
                Broadcast("OnApplicationQuit");
                QuitRequested = true;
            }
        }

        public static void Broadcast(string message, params object[] args)
        {
            foreach (Behaviour b in LiveBehaviours())
            {
                if (b.isActiveAndEnabled) Invoke(b, message, args);
            }
        }

        /// <summary>Calls a message on one component by reflection; exceptions are logged and the frame goes on.</summary>
        public static bool Invoke(Component c, string message, object[] args)
        {
            MethodInfo m = FindMethod(c.GetType(), message);
            if (m == null) return false;
            int count = m.GetParameters().Length;
            if (count != 0 && (args == null || args.Length != count))
            {
                Debug.LogError("Message " + message + " of " + c.GetType().Name + " takes " + count + " arguments.");
                return true;
            }
            try
            {
                object result = m.Invoke(c, count == 0 ? null : args);
                if (result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            catch (ArgumentException ex) { Debug.LogException(ex); }
            return true;
        }

        private static MethodInfo FindMethod(Type type, string message)
        {
            string key = type.FullName + ":" + message;
            if (s_methods.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = Array.Find(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly), mi => mi.Name == message);
                if (found != null) break;
            }
            s_methods[key] = found;
            return found;
        }

        private static List<Behaviour> LiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.m_destroyed) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is Behaviour b && !b.m_destroyed) list.Add(b);
                }
            }
            return list;
        }

        private static void ForEachLive(List<Behaviour> behaviours, string message)
        {
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_destroyed && b.isActiveAndEnabled && b.m_started) Invoke(b, message, null);
            }
        }

        internal static void ForTree(GameObject go, Action<Component> action)
        {
            foreach (Component c in go.m_components.ToArray()) action(c);
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.gameObject.m_active) ForTree(child.gameObject, action);
            }
        }

        internal static void Enable(Component c)
        {
            if (!(c is Behaviour b) || b.m_destroyed) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Invoke(b, "Awake", null);
            }
            if (b.enabled && !b.m_onEnabled)
            {
                b.m_onEnabled = true;
                Invoke(b, "OnEnable", null);
            }
        }

        internal static void Disable(Component c)
        {
            if (!(c is Behaviour b) || !b.m_onEnabled) return;
            b.m_onEnabled = false;
            Invoke(b, "OnDisable", null);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyNow(c);
                go.m_destroyed = true;
                go.transform.SetParent(null, false);
                s_objects.Remove(go);
                return;
            }
            var comp = (Component)obj;
            if (comp is Behaviour b && b.m_awoken)
            {
                Disable(b);
                Invoke(b, "OnDestroy", null);
            }
            comp.m_destroyed = true;
            if (!(comp is Transform)) comp.gameObject.m_components.Remove(comp);
        }

        // Clones a tree of objects and components (fields are copied afterwards by CopyFields).
        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, new Transform());
            copy.m_active = source.m_active;
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.isStatic = source.isStatic;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.m_gameObject = copy;
                if (clone is Behaviour b) b.m_enabled = ((Behaviour)c).m_enabled;
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.m_children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // Copies the serialized fields (public or [SerializeField]) of every cloned component, as the engine does.
        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map)
            {
                if (!(pair.Key is Component) || pair.Key is Transform) continue;
                for (Type t = pair.Key.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                {
                    if (t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine" && t != pair.Key.GetType()) break;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsInitOnly) continue;
                        f.SetValue(pair.Value, CopyValue(f.GetValue(pair.Key), map));
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            // Unity does not serialize delegates or instances of classes lacking [Serializable],
            // so its clones keep what their own initializers set. Here such fields (see also the
            // IsSerializable check below) share the original's reference.
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (!value.GetType().IsSerializable) return value;
            object clone = Activator.CreateInstance(value.GetType(), true);
            foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                f.SetValue(clone, CopyValue(f.GetValue(value), map));
            }
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string m_name;
        public string name { get { return m_name; } }
        public bool isLoaded { get { return m_name != null; } }
        public static bool operator ==(Scene a, Scene b) { return a.m_name == b.m_name; }
        public static bool operator !=(Scene a, Scene b) { return a.m_name != b.m_name; }
        public override bool Equals(object other) { return other is Scene s && s == this; }
        public override int GetHashCode() { return m_name == null ? 0 : m_name.GetHashCode(); }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        private static Scene s_active;
        internal static string s_pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in only: the game host registers how each scene's contents are built.</summary>
        public static void RegisterSceneBuilder(string sceneName, Action build) { s_builders[sceneName] = build; }
        public static Scene GetActiveScene() { return s_active; }
        public static void LoadScene(string sceneName)
        {
            if (!s_builders.ContainsKey(sceneName)) throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded.");
            s_pending = sceneName;
        }

        internal static void LoadPending()
        {
            if (s_pending == null) return;
            string sceneName = s_pending;
            foreach (GameObject go in EngineLoop.AllObjects)
            {
                if (go.transform.parent == null && !go.m_dontDestroy) EngineLoop.DestroyNow(go);
            }
            var before = new HashSet<GameObject>(EngineLoop.AllObjects);
            EngineLoop.s_building = true;
            try { s_builders[sceneName](); }
            finally { EngineLoop.s_building = false; }
            foreach (GameObject go in EngineLoop.AllObjects)
            {
                if (!before.Contains(go) && go.transform.parent == null) go.Activate();
            }
            s_active = new Scene { m_name = sceneName };
            s_pending = null;
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
