// Stand-in for UnityEngine.Object: names, "fake null" for destroyed objects, Instantiate (a deep
// clone of a GameObject tree with in-tree references remapped), Destroy / DestroyImmediate and
// FindObjectsByType. Nothing is serialised; clones are made by reflection over fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable SYSLIB0050 // [Serializable] / [NonSerialized] decide what Instantiate copies, as in Unity

namespace UnityEngine
{
    /// <summary>How FindObjectsByType sorts (ignored: registry order).</summary>
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Marks a private field as copied by Instantiate (all fields are copied anyway).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Base of every engine object.</summary>
    public class Object
    {
        string _name = "";

        /// <summary>Set once destroyed: ==, != and bool then treat the object as null.</summary>
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---- Destroy ----

        /// <summary>Destroys at the end of the current frame (EngineLoop.Step).</summary>
        public static void Destroy(Object obj)
        {
            if (obj) EngineLoop.pendingDestroy.Add(obj);
        }
        /// <summary>
        /// The delay t is ignored, so the object goes at the end of the current frame; Unity waits
        /// t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);

        /// <summary>Destroys now: OnDisable/OnDestroy run and the object leaves its parent or component list.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'."); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }
        /// <summary>
        /// allowDestroyingAssets is ignored; Unity refuses to destroy an asset unless it is true,
        /// but this stub treats every object the same.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        /// <summary>No scenes are loaded, so nothing is ever unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find ----

        /// <summary>Live components of T on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Clone(original, parent, false, c => { c.position = position; c.rotation = rotation; });
        }

        /// <summary>Deep-clones the GameObject tree of `original` (a GameObject or a component of one) under `parent`.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays, null);

        static T Clone<T>(T original, Transform parent, bool worldPositionStays, Action<Transform> place) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // A plain asset (Sprite, Mesh, ScriptableObject...): shallow field copy.
                var copy = (Object)MakeInstance(original.GetType());
                var m = new Dictionary<object, object> { [original] = copy };
                CopyFields(original, copy, original.GetType(), typeof(Object), m);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneShell(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, pair.Value, c.GetType(), StopType(c), map);
            root.name = src.name + "(Clone)";
            Transform rt = root.transform;
            if (worldPositionStays && parent != null)
            {
                Transform st = src.transform;
                Vector3 pos = st.position; Quaternion rot = st.rotation; Vector3 ls = st.lossyScale;
                rt.SetParentRaw(parent);
                rt.position = pos; rt.rotation = rot;
                Vector3 ps = parent.lossyScale;
                rt.localScale = new Vector3(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z));
            }
            else if (parent != null) rt.SetParentRaw(parent);
            place?.Invoke(rt);
            if (root.activeInHierarchy) root.ActivationChanged(true);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        static float Div(float a, float b) => b == 0 ? a : a / b;

        /// <summary>Creates the clone's GameObjects and (empty) components, recording original → clone.</summary>
        static GameObject CloneShell(GameObject src, Dictionary<object, object> map)
        {
            Transform st = src.transform;
            var go = new GameObject(src.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.activeSelfRaw = src.activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[st] = go.transform;
            go.transform.CopyPoseFrom(st);
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)MakeInstance(c.GetType());
                if (cc is Behaviour cb && c is Behaviour ob) cb.enabledRaw = ob.enabledRaw;
                go.AttachRaw(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.children)
            {
                GameObject cg = CloneShell(child.gameObject, map);
                cg.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        static Type StopType(Component c) => c is MonoBehaviour ? typeof(MonoBehaviour) : c is Behaviour ? typeof(Behaviour) : typeof(Component);

        internal static object MakeInstance(Type t)
        {
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        /// <summary>Copies the instance fields declared from `type` up to (not including) `stop`.</summary>
        static void CopyFields(object from, object to, Type type, Type stop, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied except [NonSerialized] and delegate fields,
                    // including private fields without [SerializeField] and readonly fields; Unity
                    // copies only serialized fields, so in a Unity clone the others keep their
                    // initializer values.
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
        }

        /// <summary>Value for a cloned field: engine objects remapped into the clone when they belong to it,
        /// arrays and lists copied element-wise, serialisable plain classes deep-copied, other collections
        /// shallow-copied, everything else shared.</summary>
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType && !ContainsRefs(v.GetType())) return v;
            if (map.TryGetValue(v, out object done)) return done;
            Type t = v.GetType();
            if (v is Object) return v;
            if (v is Delegate || v is Type || v is MemberInfo) return v;
            if (t.IsArray)
            {
                var a = (Array)v;
                Type et = t.GetElementType();
                if (et.IsValueType && !ContainsRefs(et)) return a.Clone();
                var na = Array.CreateInstance(et, a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (t.IsValueType)
            {
                object boxed = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, boxed, t, typeof(object), map);
                return boxed;
            }
            // Unity does not serialize dictionaries or sets, so in a Unity clone such a field
            // keeps its initializer value; here it gets a shallow copy of the original's contents.
            if ((t.Namespace ?? "").StartsWith("System"))
            {
                // Other collections (dictionaries, sets...): a shallow copy through a copy constructor.
                ConstructorInfo cc = t.GetConstructors().FirstOrDefault(c =>
                {
                    var ps = c.GetParameters();
                    return ps.Length == 1 && ps[0].ParameterType.IsInterface && ps[0].ParameterType.IsGenericType && ps[0].ParameterType.IsAssignableFrom(t);
                });
                object copy = cc != null ? cc.Invoke(new[] { v }) : v;
                map[v] = copy;
                return copy;
            }
            if (t.IsSerializable)
            {
                object copy = MakeInstance(t);
                map[v] = copy;
                CopyFields(v, copy, t, typeof(object), map);
                return copy;
            }
            // A field holding a class that is not [Serializable] ends up pointing at the
            // original's object, so the clone and the original share it; Unity does not serialize
            // such a field, and in a Unity clone it keeps its initializer value.
            return v;
        }

        static readonly Dictionary<Type, bool> refStructs = new Dictionary<Type, bool>();
        static bool ContainsRefs(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (refStructs.TryGetValue(t, out bool r)) return r;
            refStructs[t] = false;
            r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                 .Any(f => !f.FieldType.IsValueType || ContainsRefs(f.FieldType));
            refStructs[t] = r;
            return r;
        }
    }
}
