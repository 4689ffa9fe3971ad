// Stand-in for UnityEngine.ScriptableObject (engine): data objects created with CreateInstance (Awake and OnEnable run at creation).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Component.Invoke(o, Component.Message(type, "Awake"));
            Component.Invoke(o, Component.Message(type, "OnEnable"));
            return o;
        }
    }
}
