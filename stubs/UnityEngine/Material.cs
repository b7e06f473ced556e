// Stand-in for the Unity engine: Material, Shader, MaterialPropertyBlock and textures. Shaders are
// names with property lists that the game stand-in registers (Shader.Register, stand-in only).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        readonly HashSet<int> m_Properties = new HashSet<int>();

        Shader(string name)
        {
            this.name = name;
            m_Persistent = true;
        }

        /// <summary>
        /// Nothing in the class sets this, so every shader here reports 2000. In Unity the value
        /// comes from the shader's Queue tag.
        /// </summary>
        public int renderQueue { get; private set; } = 2000;

        public static Shader Find(string name)
        {
            return name != null && s_Shaders.TryGetValue(name, out Shader s) && s != null ? s : null;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        // Stand-in only: makes a shader findable by name, declaring its properties (added to any already declared).
        public static Shader Register(string name, params string[] propertyNames)
        {
            Shader s = Find(name);
            if (s == null) s_Shaders[name] = s = new Shader(name);
            foreach (string p in propertyNames) s.m_Properties.Add(PropertyToID(p));
            return s;
        }

        internal bool Declares(int id) => m_Properties.Contains(id);
    }

    // Colours and vectors are kept as Vector4, floats and ints as float, as Unity keeps them.
    internal static class PropertyValues
    {
        internal static Color GetColor(Dictionary<int, object> values, int id, Color fallback)
        {
            return values.TryGetValue(id, out object v) && v is Vector4 c ? (Color)c : fallback;
        }

        internal static float GetFloat(Dictionary<int, object> values, int id)
        {
            return values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        }

        internal static Texture GetTexture(Dictionary<int, object> values, int id)
        {
            return values.TryGetValue(id, out object v) ? v as Texture : null;
        }
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<int, object> m_Values = new Dictionary<int, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { m_Shader = value; }
        }

        // -1 (the default) means the shader's queue.
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; }
            set { m_RenderQueue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            set { SetTextureOffset("_MainTex", value); }
        }

        /// <summary>
        /// Any value set on the material also counts here, so SetFloat with a name the shader does
        /// not declare makes this true. Unity's HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID) || (m_Shader != null && m_Shader.Declares(nameID));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => m_Values[nameID] = (Vector4)value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        // An unset colour the shader declares reads white, the usual shader default.
        public Color GetColor(int nameID) => PropertyValues.GetColor(m_Values, nameID, HasProperty(nameID) ? Color.white : Color.clear);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => PropertyValues.GetFloat(m_Values, nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => PropertyValues.GetTexture(m_Values, nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        // Scale and offset live in "<name>_ST" as (scale.x, scale.y, offset.x, offset.y).
        Vector4 GetST(string name)
        {
            return m_Values.TryGetValue(Shader.PropertyToID(name + "_ST"), out object v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            m_Values[Shader.PropertyToID(name + "_ST")] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void SetColor(int nameID, Color value) => m_Values[nameID] = (Vector4)value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            if (other == null) return;
            foreach (var pair in other.m_Values) m_Values[pair.Key] = pair.Value;
        }
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mip chain are ignored, and pixels are always kept as one Color32 array of
        /// width times height. Unity honours the requested format and allocates the mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of the texture");
            }
            colors.CopyTo(m_Pixels, 0);
        }

        /// <summary>
        /// This does nothing here. Unity uploads the pixels to the GPU and, when
        /// makeNoLongerReadable is true, drops the CPU-side copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }
    }
}
