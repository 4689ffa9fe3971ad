// Stand-in for Unity's Animator and its parameter types: stores parameters (created when first set), speed, update mode and playback time.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal = 0, Fixed = 1, AnimatePhysics = 1, UnscaledTime = 2 }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly List<AnimatorControllerParameter> defs = new List<AnimatorControllerParameter>();
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public float playbackTime { get; private set; }
        public AnimatorControllerParameter[] parameters => defs.ToArray();

        // CRC-32 of the name, as Unity's hash.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        // Declares a parameter as a controller would; Set* of an unknown name declares it too.
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            if (defs.Any(p => p.nameHash == StringToHash(name))) return;
            defs.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        void Set(int id, object value, AnimatorControllerParameterType type, string name)
        {
            // Unlike Unity, which logs a warning and changes nothing when a Set call names a
            // parameter the controller does not have, this stub adds that parameter with the given
            // type and stores the value.
            if (name != null) AddParameter(name, type);
            values[id] = value;
        }

        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public void SetBool(string name, bool value) => Set(StringToHash(name), value, AnimatorControllerParameterType.Bool, name);
        public void SetBool(int id, bool value) => Set(id, value, AnimatorControllerParameterType.Bool, null);
        public void SetFloat(string name, float value) => Set(StringToHash(name), value, AnimatorControllerParameterType.Float, name);
        public void SetFloat(int id, float value) => Set(id, value, AnimatorControllerParameterType.Float, null);
        public void SetInteger(string name, int value) => Set(StringToHash(name), value, AnimatorControllerParameterType.Int, name);
        public void SetInteger(int id, int value) => Set(id, value, AnimatorControllerParameterType.Int, null);
        /// <summary>
        /// A trigger set here stays true until ResetTrigger or Rebind clears it, because nothing in
        /// this stub consumes it, unlike Unity, where a transition that fires on the trigger resets
        /// it.
        /// </summary>
        public void SetTrigger(string name) => Set(StringToHash(name), true, AnimatorControllerParameterType.Trigger, name);
        public void SetTrigger(int id) => Set(id, true, AnimatorControllerParameterType.Trigger, null);
        public void ResetTrigger(string name) => values[StringToHash(name)] = false;
        public void ResetTrigger(int id) => values[id] = false;

        // Returns every parameter to its default and the playback to the start.
        public void Rebind()
        {
            values.Clear();
            foreach (var p in defs)
                values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)(p.type == AnimatorControllerParameterType.Bool && p.defaultBool);
            playbackTime = 0f;
        }

        /// <summary>
        /// Unity's Update steps the controller's state machine; this stub only adds deltaTime times
        /// speed to playbackTime.
        /// </summary>
        public void Update(float deltaTime) { if (enabled) playbackTime += deltaTime * speed; }
    }
}
