// Stand-in for the Unity engine's object model (UnityEngine core module): Object, GameObject,
// Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, Time, Debug and Application,
// with the engine's frame loop in Engine. A plain stand-in written for this project from the
// plug-in's calls; it is not Unity's code, draws nothing and runs in one process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>
    /// Only the one-type form exists here; Unity's RequireComponent also has constructors that take
    /// two or three types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Object
    {
        static int nextId;
        internal bool m_Destroyed;
        readonly int m_Id = ++nextId;
        string m_Name = "";

        public string name { get { return NameOf(); } set { SetName(value); } }
        internal virtual string NameOf() { return m_Name; }
        internal virtual void SetName(string n) { m_Name = n; }
        public int GetInstanceID() { return m_Id; }
        public override int GetHashCode() { return m_Id; }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here and any object is destroyed; Unity refuses to
            // destroy an asset unless it is true.
            if (!IsNull(obj)) Engine.DestroyNow(obj);
        }
        /// <summary>
        /// Empty here, since no scenes are loaded; in Unity it keeps the object alive when a new
        /// scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null, false, null); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Engine.Clone(original, parent, worldPositionStays, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Clone(original, null, false, Tuple.Create(position, rotation));
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in FindObjectsOfType(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (GameObject go in Engine.Scene.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) list.Add(go);
                foreach (Component c in go.components)
                    if (c && type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) list.Add(c);
            }
            return list.ToArray();
        }

        internal virtual void OnDestroyedByEngine() { m_Destroyed = true; }
        internal virtual Object CopyForInstantiate()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            Engine.CopyFields(this, copy, new Dictionary<Object, Object>());
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Messages.Of(type).Call(so, "Awake");
            Engine.Messages.Of(type).Call(so, "OnEnable");
            return so;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_Transform;
        bool m_Active = true;
        /// <summary>
        /// Any int is kept here; Unity only accepts layers 0 to 31 and logs an error for any other
        /// value.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be set here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.gameObject = this;
            components.Add(m_Transform);
            Engine.Scene.Add(this);
        }
        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (Type t in types) AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }
        public bool activeSelf { get { return m_Active; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_Active) return false;
                Transform p = m_Transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        public bool CompareTag(string t) { return tag == t; }

        internal void SetActiveQuiet(bool value) { m_Active = value; }
        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_Transform;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_Transform)) return m_Transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                m_Transform.ReplaceWith(t);
                return t;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in m_Transform.children.ToArray())
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            foreach (Transform child in m_Transform.children.ToArray())
                child.gameObject.Collect(list, includeInactive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        public GameObject gameObject { get { return m_GameObject; } internal set { m_GameObject = value; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }
        internal override string NameOf() { return m_GameObject != null ? m_GameObject.name : base.NameOf(); }
        internal override void SetName(string n) { if (m_GameObject != null) m_GameObject.name = n; else base.SetName(n); }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_Started, m_EnableCalled;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Engine.Enable(this); else Engine.Disable(this);
            }
        }
        internal void SetEnabledQuiet(bool value) { m_Enabled = value; }
        public bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = Norm(value); hasChanged = true; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get { return m_LocalRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }
        public Vector3 lossyScale
        {
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public void Rotate(Vector3 euler, Space space)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (space == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            if (m_Parent != null) m_Parent.children.Remove(this);
            m_Parent = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
                else m_LocalScale = ws;
            }
            hasChanged = true;
            Engine.ActivationChanged(gameObject, was);
        }
        static float Div(float a, float b) { return Mathf.Abs(b) < 1e-9f ? a : a / b; }

        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount { get { return children.Count; } }
        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException here; Unity throws a
        /// UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// A root transform always gives 0 here; Unity gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() { return m_Parent == null ? 0 : m_Parent.children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here; Unity moves it among the scene's root
            // objects.
            if (m_Parent == null) return;
            m_Parent.children.Remove(this);
            m_Parent.children.Insert(Mathf.Clamp(index, 0, m_Parent.children.Count), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        /// <summary>Puts another transform (a RectTransform) in this one's place on its object.</summary>
        internal void ReplaceWith(Transform t)
        {
            t.gameObject = gameObject;
            t.m_LocalPosition = m_LocalPosition;
            t.m_LocalRotation = m_LocalRotation;
            t.m_LocalScale = m_LocalScale;
            t.m_Parent = m_Parent;
            if (m_Parent != null) m_Parent.children[m_Parent.children.IndexOf(this)] = t;
            foreach (Transform c in children) { c.m_Parent = t; t.children.Add(c); }
            children.Clear();
            gameObject.components[gameObject.components.IndexOf(this)] = t;
            gameObject.m_Transform = t;
            m_Destroyed = true;
        }
    }

    public enum Space { World, Self }

    public static class Time
    {
        public static float time, deltaTime, fixedTime, unscaledTime, unscaledDeltaTime, realtimeSinceStartup, timeSinceLevelLoad;
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
        public static bool inFixedTimeStep;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void LogException(Exception e) { Write(LogType.Exception, e); }

        internal static void Write(LogType type, object message)
        {
            string text = message is Exception e ? e.ToString() : (message ?? "Null").ToString();
            Console.WriteLine(text);
            Application.Raise(text, message is Exception ex ? ex.StackTrace : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isFocused = true;
        internal static void Raise(string c, string s, LogType t) { logMessageReceived?.Invoke(c, s, t); }
    }

    /// <summary>
    /// The stand-in's engine: the scene's objects, the lifecycle messages, the frame loop,
    /// destroying and cloning. Driven by StandIn.Driver.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        internal static event Action AfterFixed, AfterLate;

        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
            readonly Type type;
            readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
            public readonly int order;
            public readonly bool fixedUpdate, update, lateUpdate;

            Messages(Type t)
            {
                type = t;
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                order = attr != null ? attr.order : 0;
                fixedUpdate = Find("FixedUpdate") != null;
                update = Find("Update") != null;
                lateUpdate = Find("LateUpdate") != null;
            }
            public static Messages Of(Type t)
            {
                if (!cache.TryGetValue(t, out Messages m)) cache[t] = m = new Messages(t);
                return m;
            }
            public MethodInfo Find(string name)
            {
                if (methods.TryGetValue(name, out MethodInfo mi)) return mi;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (mi != null) break;
                }
                methods[name] = mi;
                return mi;
            }
            public void Call(Object target, string name)
            {
                MethodInfo mi = Find(name);
                if (mi == null) return;
                try { mi.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        internal static void Awaken(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Messages.Of(c.GetType()).Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !b.m_Destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.m_EnableCalled) return;
            b.m_EnableCalled = true;
            Messages.Of(b.GetType()).Call(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_EnableCalled) return;
            b.m_EnableCalled = false;
            Messages.Of(b.GetType()).Call(b, "OnDisable");
        }

        /// <summary>Runs Awake/OnEnable or OnDisable on the subtree whose active state changed.</summary>
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            Walk(go, now);
        }

        static void Walk(GameObject go, bool active)
        {
            if (!go.activeSelf && active) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (active) Awaken(c);
                else if (c is Behaviour b) Disable(b);
            }
            foreach (Transform child in go.transform.children.ToArray()) Walk(child.gameObject, active);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) DestroyObject(go, true);
            else if (obj is Transform t) DestroyObject(t.gameObject, true);
            else if (obj is Component c) DestroyComponent(c);
            else obj.OnDestroyedByEngine();
        }

        static void DestroyObject(GameObject go, bool detach)
        {
            if (go.m_Destroyed) return;
            foreach (Transform child in go.transform.children.ToArray()) DestroyObject(child.gameObject, false);
            foreach (Component c in go.components.ToArray())
                if (!(c is Transform)) DestroyComponent(c);
            if (detach && go.transform.m_Parent != null) go.transform.m_Parent.children.Remove(go.transform);
            go.transform.OnDestroyedByEngine();
            go.OnDestroyedByEngine();
            Scene.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Behaviour b) Disable(b);
            if (c.m_Awoken) Messages.Of(c.GetType()).Call(c, "OnDestroy");
            c.OnDestroyedByEngine();
            if (c.gameObject != null) c.gameObject.components.Remove(c);
        }

        static List<Behaviour> Live()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in Scene.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is Behaviour b && b.enabled && b.m_Awoken && !b.m_Destroyed) list.Add(b);
            }
            // Stable order: execution order first, then the order the objects were made in.
            var indexed = new List<KeyValuePair<int, Behaviour>>();
            for (int i = 0; i < list.Count; i++) indexed.Add(new KeyValuePair<int, Behaviour>(i, list[i]));
            indexed.Sort((a, b) =>
            {
                int oa = Messages.Of(a.Value.GetType()).order, ob = Messages.Of(b.Value.GetType()).order;
                return oa != ob ? oa.CompareTo(ob) : a.Key.CompareTo(b.Key);
            });
            return indexed.ConvertAll(p => p.Value);
        }

        static void RunStarts(List<Behaviour> live)
        {
            foreach (Behaviour b in live)
            {
                if (b.m_Started || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                Messages.Of(b.GetType()).Call(b, "Start");
            }
        }

        static void Phase(string message)
        {
            List<Behaviour> live = Live();
            RunStarts(live);
            foreach (Behaviour b in live)
            {
                if (!b.isActiveAndEnabled || !b.m_Started) continue;
                Messages m = Messages.Of(b.GetType());
                if (message == "FixedUpdate" ? m.fixedUpdate : message == "Update" ? m.update : m.lateUpdate)
                    m.Call(b, message);
            }
        }

        /// <summary>One frame of dt seconds: due fixed steps, Update, LateUpdate, pre-cull, destroys.</summary>
        internal static void Frame(float dt)
        {
            // What was destroyed between frames is gone before this frame starts.
            RunDestroys();
            float target = Time.time + dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.frameCount++;
            // Fixed steps are not capped here: a long dt runs every step that fits. For example,
            // with fixedTime equal to time, a dt of 1 runs 50 steps of 0.02. Unity first limits a
            // frame's time advance to Time.maximumDeltaTime.
            while (Time.timeScale > 0f && Time.fixedTime + Time.fixedDeltaTime <= target + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Phase("FixedUpdate");
                AfterFixed?.Invoke();
                Time.inFixedTimeStep = false;
            }
            Time.time = target;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            // This advances by the frame's dt, not by the wall clock as in Unity, so it keeps pace
            // with unscaledTime here.
            Time.realtimeSinceStartup += dt;
            Time.timeSinceLevelLoad += dt;
            Phase("Update");
            Phase("LateUpdate");
            AfterLate?.Invoke();
            RunDestroys();
        }

        static void RunDestroys()
        {
            foreach (var p in pendingDestroy.ToArray())
            {
                if (p.Value > Time.time + 1e-5f) continue;
                pendingDestroy.Remove(p);
                DestroyNow(p.Key);
            }
        }

        /// <summary>
        /// Instantiate: a GameObject (or a component's GameObject) is copied with its children and
        /// components; serialized fields are copied and references into the copied tree are
        /// pointed at the copies. Other objects (a ScriptableObject, a Mesh) are copied field by field.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> place)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (source == null)
            {
                // A copied ScriptableObject gets no Awake or OnEnable here; Unity sends both to an
                // instantiated ScriptableObject.
                Object copy = original.CopyForInstantiate();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(source, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            clone.name = source.name + "(Clone)";
            Transform ct = clone.transform;
            if (parent != null)
            {
                ct.m_Parent = parent;
                parent.children.Add(ct);
                if (worldStays)
                {
                    ct.position = source.transform.position;
                    ct.rotation = source.transform.rotation;
                }
            }
            if (place != null)
            {
                ct.position = place.Item1;
                ct.rotation = place.Item2;
            }
            if (clone.activeInHierarchy) Walk(clone, true);
            return map.TryGetValue(original, out Object result) ? result : clone;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.SetActiveQuiet(source.activeSelf);
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            if (!(st.GetType() == typeof(Transform)))
            {
                var rt = (Transform)Activator.CreateInstance(st.GetType(), true);
                t.ReplaceWith(rt);
                t = rt;
            }
            map[st] = t;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                if (c is Behaviour sb) ((Behaviour)nc).SetEnabledQuiet(sb.enabled);
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in st.children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.m_Parent = t;
                t.children.Add(cc.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        static List<FieldInfo> Serialized(Type type)
        {
            if (fieldCache.TryGetValue(type, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !t.IsValueType) continue;
                    if (!f.IsPublic && !Attribute.IsDefined(f, typeof(SerializeField)) && !(t.Namespace ?? "").StartsWith("UnityEngine")
                        && !IsStandInType(t)) continue;
                    if (!Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            fieldCache[type] = list;
            return list;
        }

        // The stand-in's own components keep their state in fields; all of it is copied.
        static bool IsStandInType(Type t) { return t.Assembly == typeof(Engine).Assembly; }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // An array or List whose elements are themselves arrays or Lists passes here and is
            // copied. Unity does not serialize nested arrays or Lists, so its Instantiate does not
            // copy such a field.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType && !t.IsValueType) return false;
            // Any struct passes here, even one without [Serializable]. Unity copies only its own
            // built-in structs and structs marked [Serializable].
            if (t.IsValueType) return true;
            return t.IsSerializable && !t.IsInterface && !t.IsAbstract;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Serialized(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null value stays null in the copy here. Unity's serializer gives a null string,
            // array, List or [Serializable] class field an empty value instead.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 8) return v;
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) list.Add(CopyValue(e, map, depth + 1));
                return list;
            }
            if (t.Namespace == "UnityEngine" && t.IsValueType) return v;
            object result = t.IsValueType ? v : Activator.CreateInstance(t, true);
            foreach (FieldInfo f in Serialized(t))
                f.SetValue(result, CopyValue(f.GetValue(v), map, depth + 1));
            return result;
        }
    }
}
