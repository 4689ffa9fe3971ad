// Stand-in for UnityEngine.Component (engine): owner GameObject, component look-ups, and the life cycle messages sent by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, enabledCalled, started;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }
        /// <summary>
        /// Only the strings are compared, so a tag that is not defined just gives false here, while
        /// Unity reports an error for it.
        /// </summary>
        public bool CompareTag(string tag) => go.tag == tag;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);

        // Life cycle (driven by GameObject activation, Behaviour.enabled, Destroy and Engine.Step).
        internal virtual bool IsEnabled => true;
        internal void Wake()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; Send("Awake"); }
            if (!destroyed && IsEnabled && !enabledCalled && go.activeInHierarchy) { enabledCalled = true; Send("OnEnable"); }
        }
        internal void Sleep()
        {
            if (enabledCalled) { enabledCalled = false; Send("OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
        internal void Kill()
        {
            if (destroyed) return;
            if (awoken) Send("OnDestroy");
            destroyed = true;
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
        }
        internal override void OnDestroyNow()
        {
            // Destroying a Transform is ignored without a message here, while Unity logs an error
            // for it.
            if (destroyed || this is Transform) return;
            if (enabledCalled) { enabledCalled = false; Send("OnDisable"); }
            Kill();
            go.components.Remove(this);
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static readonly string[] frameMessages = { "Start", "Update", "FixedUpdate", "LateUpdate", "OnGUI" };
        internal static readonly List<Component> scripted = new();
        internal static void Track(Component c)
        {
            foreach (var m in frameMessages) if (Message(c.GetType(), m) != null) { scripted.Add(c); return; }
        }
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) { found = m; break; }
            return messages[(type, name)] = found;
        }
        internal object Send(string name) => Invoke(this, Message(GetType(), name));
        // A message that takes the other collider (OnTriggerEnter).
        internal void Send(string name, Collider arg) => Invoke(this, GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null), arg);
        internal static object Invoke(object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e); }
            catch (Exception e) { Engine.Report(e); }
            return null;
        }
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (destroyed || !awoken || go == null || !go.activeInHierarchy) return;
                if (value && !enabledCalled) { enabledCalled = true; Send("OnEnable"); }
                else if (!value && enabledCalled) { enabledCalled = false; Send("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => enabledField && !destroyed && go != null && go.activeInHierarchy;
        internal override bool IsEnabled => enabledField;
    }
}
