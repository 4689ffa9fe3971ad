// Stand-in for UnityEngine.GameObject (engine): components, active hierarchy, tags, layers, scene, life cycle on (de)activation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool activeSelfField = true, dontDestroyOnLoad;
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name, typeof(Transform), true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, Type transformType, bool unused) { this.name = name; Attach(transformType); }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy
        {
            get { if (destroyed) return false; for (var t = transform; t != null; t = t.par) if (!t.go.activeSelfField) return false; return true; }
        }
        public SceneManagement.Scene scene => transform.root.gameObject.dontDestroyOnLoad ? SceneManagement.SceneManager.dontDestroyScene : SceneManagement.SceneManager.GetActiveScene();
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfField == value) return;
            bool before = activeInHierarchy;
            activeSelfField = value;
            if (before != activeInHierarchy) { if (value) Activate(this); else Deactivate(this); }
        }

        internal static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray()) { if (!g.activeInHierarchy) return; c.Wake(); }
            foreach (var k in g.transform.kids.ToArray()) if (k.go.activeSelfField && g.activeInHierarchy) Activate(k.go);
        }
        internal static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray()) c.Sleep();
            foreach (var k in g.transform.kids.ToArray()) if (k.go.activeSelfField) Deactivate(k.go);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not handled here, unlike Unity's
        /// AddComponent.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            var c = Attach(componentType);
            if (activeInHierarchy) c.Wake();
            return c;
        }
        internal Component Attach(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            components.Add(c);
            Component.Track(c);
            return c;
        }
        Transform ReplaceTransform(Type t)
        {
            var old = transform;
            if (t.IsInstanceOfType(old)) return old;
            var n = (Transform)Activator.CreateInstance(t, true);
            n.go = this; n.lp = old.lp; n.lr = old.lr; n.ls = old.ls; n.par = old.par;
            n.kids.AddRange(old.kids);
            foreach (var k in n.kids) k.par = n;
            if (n.par != null) n.par.kids[n.par.kids.IndexOf(old)] = n;
            components[0] = n;
            old.destroyed = true;
            return n;
        }

        public T GetComponent<T>() { foreach (var c in components) if (!c.destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, false); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, includeInactive, false); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.par)
                if (includeInactive || t.go.activeInHierarchy) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.par) if (includeInactive || t.go.activeInHierarchy) l.AddRange(t.go.GetComponents<T>());
            return l.ToArray();
        }
        bool Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (destroyed || !(includeInactive || activeInHierarchy)) return false;
            foreach (var c in components) if (!c.destroyed && c is T t) { list.Add(t); if (firstOnly) return true; }
            foreach (var k in transform.kids) if (k.go.Collect(list, includeInactive, firstOnly) && firstOnly) return true;
            return false;
        }

        /// <summary>
        /// This compares the whole name only, whereas Unity's Find also accepts a path with
        /// slashes.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        /// <summary>
        /// This gives null for an undefined tag, whereas Unity throws.
        /// </summary>
        public static GameObject FindWithTag(string tag) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => all.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();

        internal override void OnDestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate(this);
            var t = transform;
            t.par?.kids.Remove(t);
            t.par = null;
            Kill(this);
        }
        static void Kill(GameObject g)
        {
            foreach (var c in g.components.ToArray()) c.Kill();
            foreach (var k in g.transform.kids.ToArray()) Kill(k.go);
            g.destroyed = true;
            all.Remove(g);
        }
    }
}
