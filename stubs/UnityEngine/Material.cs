// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: named properties stored by Shader.PropertyToID.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, Vector4> globals = new Dictionary<int, Vector4>();

        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = ids.Count + 1; return id; }
        }

        // The engine has every shader: a name always finds the same Shader object.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static Vector4 GetGlobalVector(int nameID) => globals.TryGetValue(nameID, out var v) ? v : default;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values;
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; values = new Dictionary<int, object>(); }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; values = new Dictionary<int, object>(source.values); name = source.name; }

        /// <summary>
        /// An unset property gives default(T) here, for example a color of all zeros, whereas Unity
        /// falls back to the default value the shader declares.
        /// </summary>
        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        // A property exists once it has been given a value.
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        /// <summary>
        /// Unity answers from the properties the shader declares, so a declared property that was
        /// never set is found there but not here.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is int i ? i : Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => values[nameID] = (float)value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        // Scale and offset are kept per texture property; scale defaults to (1, 1).
        public Vector2 GetTextureScale(string name) => values.TryGetValue(Shader.PropertyToID(name + "_ST.scale"), out var v) ? (Vector2)v : Vector2.one;
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public Vector2 GetTextureOffset(string name) => Get<Vector2>(Shader.PropertyToID(name + "_ST.offset"));
        public void SetTextureOffset(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.offset")] = value;
    }
}
