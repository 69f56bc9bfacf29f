// Stand-in for UnityEngine's GameObject (the engine is not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeOwn = true;
        internal SceneManager.Info sceneInfo;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneInfo = SceneManager.active;
            Make(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        // A GameObject built for Instantiate: no Transform yet and no life-cycle calls.
        GameObject(bool bare) { }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity rejects a tag that is not defined in the Tag
        /// Manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => new Scene(transform.root.gameObject.sceneInfo);
        public bool activeSelf => activeOwn;
        // A prefab (no scene) is never active in a hierarchy, so its scripts don't wake.
        public bool activeInHierarchy => !destroyed && activeOwn && (transform.parent == null ? sceneInfo != null : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeOwn == value) return;
            activeOwn = value;
            Refresh();
        }

        // Brings the life cycle of this object and its children up to date (Awake, OnEnable, OnDisable).
        internal void Refresh()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour m) m.Refresh();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                Transform old = transform;
                var made = (Transform)Make(componentType);
                components.Remove(made);
                components[0] = made;
                made.TakeOver(old);
                old.MarkDestroyed();
                return made;
            }
            Component c = Make(componentType);
            if (c is MonoBehaviour m) m.Refresh();
            return c;
        }

        internal Component Make(Type type)
        {
            Component.constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                components.Add(c);
                return c;
            }
            finally { Component.constructing = null; }
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            if (c is MonoBehaviour m) m.Finish();
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            SetActive(false);
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour m) m.Finish();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in components.ToArray()) c.MarkDestroyed();
            MarkDestroyed();
        }

        internal void MoveToScene(SceneManager.Info info) => sceneInfo = info;

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = name, layer = layer, tag = tag, activeOwn = activeOwn, hideFlags = hideFlags };
            copy.sceneInfo = SceneManager.active;
            map[this] = copy;
            foreach (Component c in components) map[c] = copy.Make(c.GetType());
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();

        IEnumerable<Component> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components) yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.gameObject.Below(includeInactive)) yield return c;
        }

        IEnumerable<Component> Above(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) yield return c;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Below(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Below(includeInactive).OfType<T>());
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Below(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type type) => Above(false).FirstOrDefault(type.IsInstanceOfType);

        // ---- look-ups ----
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string[] parts = name.Trim('/').Split('/', 2);
                foreach (GameObject root in Roots())
                    if (root.name == parts[0] && root.activeInHierarchy)
                    {
                        Transform t = root.transform.Find(parts[1]);
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return (GameObject)SceneObjects(typeof(GameObject), false).FirstOrDefault(o => o.name == name);
        }

        /// <summary>
        /// A tag that no object uses just gives an empty array here, while Unity throws a
        /// UnityException when the tag is not defined in the Tag Manager.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            SceneObjects(typeof(GameObject), false).Cast<GameObject>().Where(g => g.tag == tag).ToArray();

        static IEnumerable<GameObject> Roots() =>
            SceneObjects(typeof(GameObject), false).Cast<GameObject>().Where(g => g.transform.parent == null);
    }
}
