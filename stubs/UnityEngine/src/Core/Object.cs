// Stand-in for UnityEngine.Object: identity, "destroyed equals null", Instantiate, Destroy, Find (the engine is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int lastId;
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        // Destroy(obj, t) requests, carried out at the end of a frame once Time.time reaches the time.
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();

        int id;
        internal bool destroyed;
        string ownName = "";
        // A component's name is its GameObject's name.
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : ownName;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else ownName = value; }
        }
        public HideFlags hideFlags { get; set; }

        public Object() { Register(); }

        void Register()
        {
            id = ++lastId;
            Live.Add(this);
        }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool a = Alive(x), b = Alive(y);
            return a && b ? ReferenceEquals(x, y) : a == b;
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        internal static IEnumerable<Object> AllObjects() => Live.ToArray();

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Unlike Unity, which copies an object's serialized data, this is a shallow
                // memberwise copy, so lists, arrays and other reference-type fields stay shared
                // with the original.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject made;
            MonoBehaviour.quiet++;
            try
            {
                made = source.CloneTree(map);
                made.name = source.name + "(Clone)";
                foreach (var pair in map)
                    if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
                Transform t = made.transform;
                t.SetParent(parent, worldStays && !position.HasValue);
                if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            finally { MonoBehaviour.quiet--; }
            made.Refresh();
            return map[original];
        }

        // Copies a component's own fields (not the engine's bookkeeping), pointing references into the copy.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
            if (from is Transform ft) ((Transform)to).CopyLocal(ft);
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                if (t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform))
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (value is Object[] arr && arr.Any(x => x is not null && map.ContainsKey(x)))
            {
                var copy = (Object[])arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy[i] = (Object)Remap(copy[i], map);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object x in list) copy.Add(Remap(x, map));
                return copy;
            }
            return value;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) pending.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity acts only on root GameObjects or their components, and warns and does nothing
            // for others. This stub moves the whole root hierarchy of any object it is given.
            if (go != null) go.transform.root.gameObject.MoveToScene(SceneManager.dontDestroy);
        }

        // Carries out the Destroy requests that are due (end of frame).
        internal static void DestroyPending()
        {
            var due = pending.Where(p => p.at <= Time.time).ToList();
            pending.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        // ---- Find ----
        // Scene objects only: not destroyed, not in a prefab, not marked DontSave, active ones unless includeInactive.
        internal static IEnumerable<Object> SceneObjects(Type type, bool includeInactive)
        {
            foreach (Object o in Live.ToArray())
            {
                if (!type.IsInstanceOfType(o) || o.destroyed) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || !go.scene.IsValid() || (go.hideFlags & HideFlags.DontSave) != 0) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return o;
            }
        }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => SceneObjects(type, includeInactive).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            SceneObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            (T)SceneObjects(typeof(T), includeInactive).FirstOrDefault();
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        /// <summary>
        /// Unlike Unity, which asynchronously unloads assets that nothing references, this unloads
        /// nothing and returns an operation that is already finished.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }
    }
}
