// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: the component
// model (AddComponent / GetComponent*), activation, and the by-name lifecycle messages (Awake,
// OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) plus Invoke timers driven by EngineLoop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A node of the scene: a Transform plus components.</summary>
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject (the registry EngineLoop walks).</summary>
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfRaw = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            AttachRaw(transform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy => !destroyed && activeSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfRaw) return;
            bool was = activeInHierarchy;
            activeSelfRaw = value;
            if (activeInHierarchy != was) ActivationChanged(!was);
        }

        /// <summary>This object's activeInHierarchy flipped: tell its behaviours and its active children.</summary>
        internal void ActivationChanged(bool active)
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && !c.destroyed)
                {
                    if (active) b.Activate(); else b.Deactivate();
                    if (destroyed || activeInHierarchy != active) return;
                }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelfRaw && !child.destroyed) child.gameObject.ActivationChanged(active);
        }

        // ---- components ----

        internal void AttachRaw(Component c)
        {
            c.gameObject = this;
            c.transform = transform;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // Adding a RectTransform turns the plain Transform into one, as in Unity.
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            var c = (Component)MakeInstance(componentType);
            AttachRaw(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            Transform old = transform;
            t.CopyPoseFrom(old);
            foreach (Transform child in old.children.ToArray()) child.SetParentRaw(t);
            Transform p = old.parent;
            int index = old.GetSiblingIndex();
            old.SetParentRaw(null);
            components[components.IndexOf(old)] = t;
            old.destroyed = true;
            transform = t;
            t.gameObject = this;
            t.transform = t;
            foreach (Component c in components) c.transform = t;
            if (p != null) { t.SetParentRaw(p); t.SetSiblingIndex(index); }
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.Kill();
            components.Remove(c);
            c.destroyed = true;
        }

        IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        /// <summary>
        /// Unity throws an ArgumentException when T is neither a Component nor an interface; this
        /// stub filters with OfType, so such a T gives default instead.
        /// </summary>
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Live.Where(type.IsInstanceOfType).ToArray();

        /// <summary>This object and its descendants, depth first in sibling order.</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        // ---- destruction ----

        internal void DestroyTree()
        {
            if (destroyed) return;
            if (activeInHierarchy) ActivationChanged(false);
            Kill();
            transform.SetParentRaw(null);
        }

        void Kill()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) b.Kill();
                c.destroyed = true;
            }
            destroyed = true;
            all.Remove(this);
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get; internal set; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    /// <summary>A component that can be enabled or disabled; runs the lifecycle messages.</summary>
    public class Behaviour : Component
    {
        internal bool enabledRaw = true;
        internal bool awoken, onEnabled, started;

        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (value == enabledRaw) return;
                enabledRaw = value;
                if (destroyed || !awoken || !gameObject.activeInHierarchy) return;
                if (value && !onEnabled) { onEnabled = true; Send("OnEnable"); }
                else if (!value && onEnabled) { onEnabled = false; Send("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledRaw && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (!destroyed && enabledRaw && !onEnabled && gameObject.activeInHierarchy) { onEnabled = true; Send("OnEnable"); }
        }
        internal void Deactivate()
        {
            if (onEnabled) { onEnabled = false; Send("OnDisable"); }
        }
        /// <summary>Being destroyed now: OnDisable, then OnDestroy if it ever woke.</summary>
        internal void Kill()
        {
            if (destroyed) return;
            Deactivate();
            if (awoken) Send("OnDestroy");
            destroyed = true;
            EngineLoop.invokes.RemoveAll(i => i.target == this);
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the parameterless instance method `message` (any visibility, any base type), logging exceptions as Unity does.</summary>
        internal void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null) return;
            // A message declared as returning IEnumerator (such as a coroutine Start) is invoked
            // here, but the returned iterator is dropped, so its body never runs; Unity runs such
            // a Start as a coroutine.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = m;
        }
    }

    /// <summary>Base of scripts: adds Invoke timers.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls `methodName` once after `time` seconds of frame time.</summary>
        public void Invoke(string methodName, float time) =>
            EngineLoop.invokes.Add(new EngineLoop.Timer { target = this, method = methodName, due = Time.time + time, rate = -1 });

        /// <summary>Calls `methodName` after `time` seconds, then every `repeatRate` seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.invokes.Add(new EngineLoop.Timer { target = this, method = methodName, due = Time.time + time, rate = repeatRate });

        public void CancelInvoke(string methodName) => EngineLoop.invokes.RemoveAll(i => i.target == this && i.method == methodName);
        public void CancelInvoke() => EngineLoop.invokes.RemoveAll(i => i.target == this);
    }
}
