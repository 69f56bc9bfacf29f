// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour with their life-cycle messages (the engine is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject constructing;
        GameObject owner;

        public Component()
        {
            // A component made with new outside the code that sets constructing gets a null owner
            // here, so gameObject is null and transform, tag and the GetComponent calls throw.
            // Unity creates components through AddComponent and logs a warning when a
            // MonoBehaviour is made with new.
            owner = constructing;
        }

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => owner.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour m) m.Refresh();
            }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Every MonoBehaviour not yet destroyed, in creation order.
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int quiet;
        internal bool awoken, started, live;

        public MonoBehaviour() { All.Add(this); }

        public bool useGUILayout { get; set; } = true;

        // A Unity message: a parameterless method of that name anywhere on the class hierarchy, public or not.
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found)) return found;
            // The lookup finds only parameterless methods. A message that Unity sends with an
            // argument, such as OnCollisionEnter(Collision), is therefore never found through this
            // lookup.
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        internal bool Send(string message)
        {
            MethodInfo m = Message(GetType(), message);
            if (m == null) return false;
            try
            {
                // A Start that returns IEnumerator runs as a coroutine.
                if (m.Invoke(this, null) is IEnumerator routine && message == "Start") StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            return true;
        }

        // Awake the first time the object is active in the hierarchy; OnEnable/OnDisable when that and enabled change.
        internal void Refresh()
        {
            if (quiet > 0 || destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Send("Awake");
                if (destroyed) return;
                active = gameObject.activeInHierarchy;
            }
            if (!active) StopAllCoroutines();
            bool want = active && enabledSelf;
            if (want == live) return;
            live = want;
            Send(want ? "OnEnable" : "OnDisable");
        }

        // Called once when the behaviour is destroyed.
        internal void Finish()
        {
            if (live)
            {
                live = false;
                Send("OnDisable");
            }
            StopAllCoroutines();
            if (awoken) Send("OnDestroy");
            All.Remove(this);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Coroutine.Running.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Coroutine.Running.Where(c => c.owner == this && c.root == routine).ToArray()) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutine.Running.Where(c => c.owner == this).ToArray()) c.Stop();
        }
    }
}
