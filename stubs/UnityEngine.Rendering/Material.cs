// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock as holders of
// named properties (set and read back by name or by id); no rendering.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        // Each distinct property name gets its own id for the whole run, as in Unity.
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                // Ids here are small numbers handed out from 1 in the order names are first seen,
                // so the same name can get a different id in another run; in Unity the engine
                // assigns the ids.
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    s_Names.Add(name);
                    id = s_Names.Count;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (s_Ids)
            {
                return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : "";
            }
        }

        // Shaders are known by name; the same name gives the same shader.
        public static Shader Find(string name)
        {
            lock (s_Found)
            {
                // Any name gives a shader here, made on first request, so Find never returns null;
                // Unity's Shader.Find returns null for a name that matches no shader.
                if (!s_Found.TryGetValue(name, out Shader shader))
                {
                    shader = new Shader { name = name };
                    s_Found[name] = shader;
                }
                return shader;
            }
        }
    }

    // The property values shared by Material and MaterialPropertyBlock, keyed by property id.
    internal sealed class PropertyTable
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal T Get<T>(int id)
        {
            return values.TryGetValue(id, out object v) && v is T t ? t : default;
        }

        internal void CopyFrom(PropertyTable other)
        {
            values.Clear();
            foreach (KeyValuePair<int, object> kv in other.values) values[kv.Key] = kv.Value;
        }
    }

    public class Material : Object, ISerializationCallbackReceiver
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        // A property as saved (in data, and through Instantiate): its name and the value of its kind.
        [System.Serializable]
        internal class SavedProperty
        {
            public string name;
            public float floatValue;
            public Color colorValue;
            public Vector4 vectorValue;
            public Texture textureValue;
            public string kind;
        }

        [SerializeField] Shader m_Shader;
        [SerializeField] System.Collections.Generic.List<SavedProperty> m_SavedProperties = new System.Collections.Generic.List<SavedProperty>();
        internal PropertyTable m_Properties = new PropertyTable();

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        // A copy of the source with its own property values.
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            m_Properties.CopyFrom(source.m_Properties);
        }

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True only once a value has been set on this material or read in from saved data; Unity's
        /// HasProperty asks whether the material's shader declares the property, whether or not it
        /// was set.
        /// </summary>
        public bool HasProperty(int nameID) => m_Properties.values.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.Get<float>(nameID);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.Get<Color>(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.values[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.Get<Vector4>(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Properties.Get<Texture>(nameID);

        // A texture's scale and offset live in "<name>_ST" (scale in xy, offset in zw), as in Unity.
        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetTextureST(name);
            SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector4 st = GetTextureST(name);
            return new Vector2(st.z, st.w);
        }

        Vector4 GetTextureST(string name)
        {
            int id = Shader.PropertyToID(name + "_ST");
            return HasProperty(id) ? GetVector(id) : new Vector4(1f, 1f, 0f, 0f);
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            m_SavedProperties.Clear();
            foreach (KeyValuePair<int, object> kv in m_Properties.values)
            {
                SavedProperty p = new SavedProperty { name = Shader.IDToName(kv.Key) };
                switch (kv.Value)
                {
                    case float f: p.kind = "Float"; p.floatValue = f; break;
                    case Color c: p.kind = "Color"; p.colorValue = c; break;
                    case Vector4 v: p.kind = "Vector"; p.vectorValue = v; break;
                    default: p.kind = "Texture"; p.textureValue = kv.Value as Texture; break;
                }
                m_SavedProperties.Add(p);
            }
        }

        // A saved property without a kind is the one of its values that is set.
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            m_Properties.values.Clear();
            foreach (SavedProperty p in m_SavedProperties)
            {
                int id = Shader.PropertyToID(p.name);
                switch (p.kind)
                {
                    case "Float": m_Properties.values[id] = p.floatValue; break;
                    case "Color": m_Properties.values[id] = p.colorValue; break;
                    case "Vector": m_Properties.values[id] = p.vectorValue; break;
                    case "Texture": m_Properties.values[id] = p.textureValue; break;
                    default:
                        if (p.textureValue != null) m_Properties.values[id] = p.textureValue;
                        else if (p.colorValue != default) m_Properties.values[id] = p.colorValue;
                        else if (p.vectorValue != default) m_Properties.values[id] = p.vectorValue;
                        else m_Properties.values[id] = p.floatValue;
                        break;
                }
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyTable m_Properties = new PropertyTable();

        public bool isEmpty => m_Properties.values.Count == 0;

        public void Clear() => m_Properties.values.Clear();

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.Get<float>(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.Get<Color>(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.values[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.Get<Vector4>(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Properties.Get<Texture>(nameID);
    }
}
