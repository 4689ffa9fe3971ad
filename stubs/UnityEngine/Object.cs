// Stand-in for UnityEngine.Object (engine): identity, name, Unity's null rules, Destroy/Instantiate and object look-ups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> assets = new();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new();
        [NonSerialized] internal int id;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objName = "";
        [NonSerialized] HideFlags flags;

        public Object() { Register(); }
        internal void Register()
        {
            id = ++nextId;
            if (this is GameObject g) GameObject.all.Add(g);
            else if (this is not Component) assets.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName;
        internal virtual void SetName(string value) => objName = value;
        public HideFlags hideFlags { get => flags; set => flags = value; }
        public int GetInstanceID() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        // Life cycle: Destroy is carried out at the end of the frame (Engine.Step), or after t seconds.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) pendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored, so assets are always destroyed here; Unity
        /// refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            // A non-root target marks its root in this stub; Unity acts only on root GameObjects
            // or components on them, and only warns for others.
            if (g) g.transform.root.gameObject.dontDestroyOnLoad = true;
        }
        internal static void DestroyNow(Object obj) { if (obj) obj.OnDestroyNow(); }
        internal virtual void OnDestroyNow() { destroyed = true; assets.Remove(this); }
        internal static void ProcessDestroys()
        {
            float now = Time.time + 1e-5f;
            var due = pendingDestroy.Where(p => p.at <= now).ToList();
            pendingDestroy.RemoveAll(p => p.at <= now);
            foreach (var p in due) DestroyNow(p.obj);
        }

        // Look-ups over live objects.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            foreach (var g in GameObject.all.ToArray())
            {
                if (!g || !(includeInactive || g.activeInHierarchy)) continue;
                if (g is T tg) yield return tg;
                foreach (var c in g.components.ToArray()) if (c && c is T t) yield return t;
            }
            if (typeof(T) == typeof(GameObject) || typeof(Component).IsAssignableFrom(typeof(T))) yield break;
            foreach (var o in assets.ToArray()) if (o && o is T t) yield return t;
        }

        // Instantiate: clones a GameObject (or a component's GameObject) with its components and children, or an asset.
        public static Object Instantiate(Object original) => Clone(original, null, true, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            if (srcGo == null)
            {
                var copy = NewInstance(original.GetType());
                copy.name = original.name + "(Clone)";
                map[original] = copy;
                CopyFields(original, copy, map);
                return copy;
            }
            var root = Build(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToArray()) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            Transform st = srcGo.transform, t = root.transform;
            if (parent == null || worldStays) { t.lp = st.position; t.lr = st.rotation; t.ls = st.lossyScale; }
            if (parent != null) t.Attach(parent, worldStays);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            if (root.activeInHierarchy) GameObject.Activate(root);
            return map[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.transform.GetType(), false) { tag = src.tag, layer = src.layer };
            g.activeSelfField = src.activeSelf;
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (var c in src.components) if (c && c is not Transform) map[c] = g.Attach(c.GetType());
            foreach (Transform child in src.transform.kids)
            {
                var cg = Build(child.gameObject, map);
                cg.transform.par = g.transform;
                g.transform.kids.Add(cg.transform);
            }
            return g;
        }

        static Object NewInstance(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(t, true);
            var o = (Object)RuntimeHelpers.GetUninitializedObject(t);
            o.objName = ""; o.Register();
            return o;
        }

        // Engine types copy all their state; game and mod types copy what Unity serializes (public or [SerializeField]).
        static bool IsEngine(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro") || t.Namespace.StartsWith("Unity."));
        static readonly object Skip = new();

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    var v = CopyValue(f.GetValue(src), map, engine, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool engine, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (v is Array a)
            {
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = CopyValue(a.GetValue(i), map, engine, depth); if (e == Skip) return Skip; r.SetValue(e, i); }
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) { var e = CopyValue(x, map, engine, depth); if (e == Skip) return Skip; r.Add(e); }
                return r;
            }
            if (engine)
            {
                if (v is ICollection && t.Namespace == "System.Collections.Generic")
                    try { return Activator.CreateInstance(t, v); } catch { }
                return v;
            }
            // Nesting stops at depth 7 here; Unity's serializer allows plain classes to nest to a
            // depth of 10.
            if (depth >= 7 || (t.Attributes & TypeAttributes.Serializable) == 0 || v is Delegate || t.Namespace?.StartsWith("System") == true) return Skip;
            var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
