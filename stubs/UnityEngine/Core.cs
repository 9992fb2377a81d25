// Stand-in for the Unity engine's core (objects, components, transforms, frame loop); not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks a non-public field that Object.Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// <summary>Base of every engine object: name, id, Unity null semantics, Instantiate and Destroy.</summary>
    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => m_name;

        internal virtual void SetName(string value) => m_name = value;

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => m_instanceId;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x);
            bool yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, default, default);

        /// <summary>Destroys the object at the end of the current frame, or <paramref name="t"/> seconds of game time later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj))
            {
                EngineLoop.ScheduleDestroy(obj, t);
            }
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyNow();
            }
        }

        /// <summary>The stand-in has a single scene and no scene loads, so this only exists for callers.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>All live, active-in-hierarchy components (or GameObjects) of type T.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T tg)
                {
                    result.Add(tg);
                }
                foreach (Component c in go.m_components)
                {
                    if (c is T tc)
                    {
                        result.Add(tc);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>Engine-side destruction; overridden by GameObject, Component and ScriptableObject.</summary>
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }
    }

    /// <summary>Node of the scene: a name, a Transform, components and an active flag.</summary>
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    if (!t.gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf != value)
            {
                m_activeSelf = value;
                Lifecycle.Refresh(this);
            }
        }

        internal void SetActiveSilently(bool value) => m_activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component (and those its [RequireComponent] names that are missing); Awake runs if active.</summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb)
            {
                Lifecycle.Sync(mb, activeInHierarchy);
            }
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c) && !c.m_destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>Component whose type name is <paramref name="type"/>, or null.</summary>
        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
            {
                if (c.GetType().Name == type && !c.m_destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            Collect(list, false, false);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        private void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            // Only the searched object and what lies below it count, as for a prefab asset, which sits
            // outside the scene and so has no active parents.
            if (!includeInactive && children && !activeSelf)
            {
                return;
            }
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    list.Add(t);
                }
            }
            if (children)
            {
                foreach (Transform child in transform.m_children)
                {
                    child.gameObject.Collect(list, true, includeInactive);
                }
            }
        }

        internal override void DestroyNow() => Lifecycle.DestroyTree(this);
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (m_gameObject != null)
            {
                m_gameObject.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal override void DestroyNow() => Lifecycle.DestroyComponent(this);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled != value)
                {
                    m_enabled = value;
                    if (this is MonoBehaviour mb && m_gameObject != null)
                    {
                        Lifecycle.Sync(mb, m_gameObject.activeInHierarchy);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    /// <summary>Script component: gets Awake/Start/Update/... messages and runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_onEnabled;
        internal bool m_started;
        internal Lifecycle.Messages m_messages;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            co.Advance();
            if (!co.m_done)
            {
                EngineLoop.s_coroutines.Add(co);
            }
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_owner == this)
            {
                routine.m_done = true;
            }
        }

        internal void StopOwnCoroutines()
        {
            foreach (Coroutine co in EngineLoop.s_coroutines)
            {
                if (co.m_owner == this)
                {
                    co.m_done = true;
                }
            }
        }
    }

    /// <summary>Data asset not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only Awake is sent here, while Unity also sends OnEnable to a newly created
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.Send(so, Lifecycle.Messages.Of(so.GetType()).Awake);
            return so;
        }

        /// <summary>
        /// Only OnDestroy is sent here, while Unity sends OnDisable to a ScriptableObject before
        /// OnDestroy.
        /// </summary>
        internal override void DestroyNow()
        {
            Lifecycle.Send(this, Lifecycle.Messages.Of(GetType()).OnDestroy);
            m_destroyed = true;
        }
    }

    /// <summary>Position, rotation and scale of a GameObject, relative to its parent.</summary>
    public sealed class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        /// <summary>World scale, ignoring skew from rotated non-uniform parents.</summary>
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws its own "Transform child out of bounds" exception.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        /// <summary>Enumerates the direct children (a snapshot).</summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent != m_parent)
            {
                Reparent(parent, worldPositionStays);
                Lifecycle.Refresh(gameObject);
            }
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent != null ? m_parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        private static float Div(float a, float b) => b != 0f ? a / b : 0f;

        internal void CopyLocalPose(Transform from)
        {
            m_localPosition = from.m_localPosition;
            m_localRotation = from.m_localRotation;
            m_localScale = from.m_localScale;
        }
    }

    /// <summary>Suspends a coroutine for a span of game time.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    /// <summary>A running coroutine: a stack of nested enumerators and what it waits for.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        private double m_resumeAt;
        private Coroutine m_waitFor;
        private int m_lastFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        /// <summary>Called each frame by EngineLoop; resumes the routine when what it waits for is over.</summary>
        internal void Tick()
        {
            if (m_done)
            {
                return;
            }
            if (m_owner == null || !m_owner.gameObject.activeInHierarchy)
            {
                m_done = true;
                return;
            }
            if (m_lastFrame == Time.frameCount || Time.s_time + 1e-5 < m_resumeAt)
            {
                return;
            }
            if (m_waitFor != null)
            {
                // Let the awaited routine run first so this one resumes in the frame it ends.
                m_waitFor.Tick();
                if (!m_waitFor.m_done)
                {
                    return;
                }
                m_waitFor = null;
            }
            Advance();
        }

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Advance()
        {
            m_lastFrame = Time.frameCount;
            while (!m_done)
            {
                if (m_stack.Count == 0)
                {
                    m_done = true;
                    return;
                }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        m_resumeAt = Time.s_time + w.m_Seconds;
                        return;
                    case IEnumerator nested:
                        m_stack.Push(nested);
                        continue;
                    case Coroutine other:
                        m_waitFor = other.m_done ? null : other;
                        return;
                    // Any other yielded value, null included, resumes the routine on the next
                    // frame. For null this matches Unity, but Unity's frame-point instructions
                    // such as WaitForFixedUpdate and WaitForEndOfFrame wait for their own point in
                    // the frame, and this stub does not have them.
                    default:
                        return;
                }
            }
        }
    }

    /// <summary>Game time; advanced only by EngineLoop.</summary>
    public static class Time
    {
        internal static double s_time;

        public static float time => (float)s_time;

        public static float deltaTime { get; internal set; }

        public static float fixedDeltaTime { get; internal set; } = 0.02f;

        public static int frameCount { get; internal set; }
    }

    /// <summary>Console logging.</summary>
    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);

        public static void LogException(Exception exception) =>
            LogError((exception as TargetInvocationException)?.InnerException ?? exception);
    }

    /// <summary>Player preferences kept in memory.</summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this dictionary for the life of the process. Unity's PlayerPrefs are
        /// written to disk and survive a restart.
        /// </summary>
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue = "") =>
            s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void SetString(string key, string value) => s_values[key] = value;
    }

    /// <summary>
    /// The stand-in's frame loop, the only thing that advances game time. One Step runs
    /// FixedUpdate, Update, coroutines, LateUpdate and the pending destroys.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Fixed step used by Run.</summary>
        private const float FixedStep = 0.02f;

        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double due)> s_pendingDestroy = new List<(Object, double)>();

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            // Each Step sets fixedDeltaTime to the frame's dt and runs FixedUpdate exactly once.
            // Unity keeps fixedDeltaTime as its own setting and runs FixedUpdate zero or more
            // times per frame to keep up with game time.
            Time.fixedDeltaTime = dt;
            Time.s_time += dt;
            Time.frameCount++;
            RunPhase(m => m.FixedUpdate);
            RunPhase(m => m.Update);
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                co.Tick();
            }
            s_coroutines.RemoveAll(c => c.m_done);
            RunPhase(m => m.LateUpdate);
            FlushDestroys();
        }

        /// <summary>Runs frames of FixedStep until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FixedStep));
            for (int i = 0; i < frames; i++)
            {
                Step(FixedStep);
            }
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            s_pendingDestroy.Add((obj, Time.s_time + Math.Max(0f, t)));
        }

        private static void FlushDestroys()
        {
            double now = Time.s_time + 1e-6;
            List<(Object obj, double due)> ready = s_pendingDestroy.FindAll(p => p.due <= now);
            s_pendingDestroy.RemoveAll(p => p.due <= now);
            foreach ((Object obj, double _) in ready)
            {
                Object.DestroyImmediate(obj);
            }
        }

        private static void RunPhase(Func<Lifecycle.Messages, MethodInfo> pick)
        {
            Lifecycle.RunStarts();
            foreach (MonoBehaviour mb in Lifecycle.s_behaviours.ToArray())
            {
                MethodInfo m = pick(mb.m_messages);
                if (m != null && mb.m_started && !mb.m_destroyed && mb.isActiveAndEnabled)
                {
                    Lifecycle.Send(mb, m);
                }
            }
        }
    }

    /// <summary>Message dispatch, activation and destruction of components (engine internals).</summary>
    internal static class Lifecycle
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();

        /// <summary>Cached message methods of one script type.</summary>
        internal sealed class Messages
        {
            private static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

            public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnDestroy;

            public static Messages Of(Type type)
            {
                if (!s_cache.TryGetValue(type, out Messages m))
                {
                    m = new Messages
                    {
                        Awake = Find(type, "Awake"),
                        OnEnable = Find(type, "OnEnable"),
                        OnDisable = Find(type, "OnDisable"),
                        Start = Find(type, "Start"),
                        Update = Find(type, "Update"),
                        FixedUpdate = Find(type, "FixedUpdate"),
                        LateUpdate = Find(type, "LateUpdate"),
                        OnDestroy = Find(type, "OnDestroy")
                    };
                    s_cache[type] = m;
                }
                return m;
            }

            private static MethodInfo Find(Type type, string name)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        return m;
                    }
                }
                return null;
            }
        }

        /// <summary>Calls a message method; an exception is logged and the frame goes on, as in Unity.</summary>
        internal static void Send(Object target, MethodInfo method)
        {
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Brings the scripts of a subtree in line with its active/enabled state (Awake, OnEnable, OnDisable).</summary>
        internal static void Refresh(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Sync(mb, active);
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                Refresh(child.gameObject);
            }
        }

        /// <summary>Awake once when first active; OnEnable/OnDisable on changes; coroutines stop when inactive.</summary>
        internal static void Sync(MonoBehaviour mb, bool active)
        {
            if (mb.m_destroyed)
            {
                return;
            }
            if (active && !mb.m_awoken)
            {
                mb.m_awoken = true;
                mb.m_messages = Messages.Of(mb.GetType());
                s_behaviours.Add(mb);
                s_pendingStart.Add(mb);
                Send(mb, mb.m_messages.Awake);
            }
            bool on = active && mb.enabled && !mb.m_destroyed;
            if (on && !mb.m_onEnabled)
            {
                mb.m_onEnabled = true;
                Send(mb, Messages.Of(mb.GetType()).OnEnable);
            }
            else if (!on && mb.m_onEnabled)
            {
                mb.m_onEnabled = false;
                Send(mb, Messages.Of(mb.GetType()).OnDisable);
            }
            if (!active)
            {
                mb.StopOwnCoroutines();
            }
        }

        /// <summary>Calls Start on awake scripts that are active and enabled and have not started yet.</summary>
        internal static void RunStarts()
        {
            if (s_pendingStart.Count == 0)
            {
                return;
            }
            foreach (MonoBehaviour mb in s_pendingStart.ToArray())
            {
                if (mb.m_destroyed)
                {
                    s_pendingStart.Remove(mb);
                }
                else if (mb.isActiveAndEnabled)
                {
                    s_pendingStart.Remove(mb);
                    mb.m_started = true;
                    Send(mb, mb.m_messages.Start);
                }
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_destroyed)
            {
                return;
            }
            if (c is Transform && c.m_gameObject != null && !c.m_gameObject.m_destroyed)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            if (c is MonoBehaviour mb)
            {
                Messages msgs = Messages.Of(mb.GetType());
                if (mb.m_onEnabled)
                {
                    mb.m_onEnabled = false;
                    Send(mb, msgs.OnDisable);
                }
                mb.StopOwnCoroutines();
                if (mb.m_awoken)
                {
                    Send(mb, msgs.OnDestroy);
                }
                s_behaviours.Remove(mb);
            }
            c.m_destroyed = true;
            if (!(c is Transform))
            {
                c.m_gameObject?.m_components.Remove(c);
            }
        }

        internal static void DestroyTree(GameObject root)
        {
            if (root.m_destroyed)
            {
                return;
            }
            var tree = new List<GameObject>();
            Gather(root, tree);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_onEnabled)
                    {
                        mb.m_onEnabled = false;
                        Send(mb, Messages.Of(mb.GetType()).OnDisable);
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (!(c is Transform))
                    {
                        DestroyComponent(c);
                    }
                }
                go.m_destroyed = true;
                go.transform.m_destroyed = true;
                GameObject.s_all.Remove(go);
            }
            root.transform.m_parent?.m_children.Remove(root.transform);
            root.transform.m_parent = null;
        }

        private static void Gather(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.m_children)
            {
                Gather(child.gameObject, tree);
            }
        }
    }

    /// <summary>Object.Instantiate: copies a GameObject tree (or a single asset) the way Unity's serializer would.</summary>
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool posed, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                Lifecycle.Send(copy, Lifecycle.Messages.Of(copy.GetType()).Awake);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            if (parent != null)
            {
                clone.transform.Reparent(parent, posed);
            }
            else if (!posed)
            {
                // Without a parent the clone keeps the original's world pose.
                clone.transform.position = sourceGo.transform.position;
                clone.transform.rotation = sourceGo.transform.rotation;
            }
            if (posed)
            {
                clone.transform.position = position;
                clone.transform.rotation = rotation;
            }
            Lifecycle.Refresh(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.SetActiveSilently(source.activeSelf);
            go.transform.CopyLocalPose(source.transform);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                CloneTree(child.gameObject, map).transform.Reparent(go.transform, false);
            }
            return go;
        }

        /// <summary>Fields Unity would serialize: public or [SerializeField], not static/readonly/[NonSerialized].</summary>
        private static FieldInfo[] Fields(Type type)
        {
            if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                    && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(flags))
                    {
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
                            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                s_fields[type] = fields;
            }
            return fields;
        }

        /// <summary>Field types Unity's serializer keeps (Dictionary, HashSet, delegates, interfaces are left as constructed).</summary>
        private static bool IsSerializable(Type t)
        {
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(t.GetGenericArguments()[0]);
            }
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t));
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            if (from is Behaviour fb)
            {
                ((Behaviour)to).m_enabled = fb.m_enabled;
            }
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                case string _:
                case ValueType _:
                    return value;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    }
                    return copy;
                }
                case IList list:
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        copy.Add(CopyValue(item, map, depth + 1));
                    }
                    return copy;
                }
            }
            if (depth >= MaxDepth)
            {
                return null;
            }
            Type type = value.GetType();
            object clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so that `using UnityEngine.SceneManagement;` in src resolves.</summary>
    public struct Scene
    {
    }
}
