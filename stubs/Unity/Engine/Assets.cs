// Stand-in for the Unity engine: the asset types (textures, sprites, materials, shaders, fonts, text assets, meshes);
// plain data holders that keep what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        DefaultHDR = 9
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        /// <summary>A blank texture standing for art that is not here.</summary>
        internal static Texture2D Placeholder(string name)
        {
            Texture2D texture = new Texture2D(32, 32);
            texture.name = name;
            return texture;
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            this.format = format;
            m_Pixels = new Color[m_Width * m_Height];
        }

        public TextureFormat format { get; private set; }

        public Color GetPixel(int x, int y)
        {
            // Coordinates outside the texture are always clamped to its edge here, where Unity
            // follows the texture's wrap mode, which by default repeats them.
            x = Mathf.Clamp(x, 0, m_Width - 1);
            y = Mathf.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        internal override void OnShallowCloned()
        {
            m_Pixels = (Color[])m_Pixels.Clone();
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Temporary = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            foreach (RenderTexture texture in s_Temporary)
            {
                if (texture.m_Width == width && texture.m_Height == height && texture.depth == depthBuffer && texture.format == format)
                {
                    s_Temporary.Remove(texture);
                    return texture;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Temporary.Contains(temp))
            {
                s_Temporary.Add(temp);
            }
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot;
        private float m_PixelsPerUnit = 100f;
        private Vector4 m_Border;

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                return null;
            }
            Sprite sprite = new Sprite();
            sprite.m_Texture = texture;
            sprite.m_Rect = rect;
            sprite.m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            sprite.m_PixelsPerUnit = pixelsPerUnit;
            sprite.m_Border = border;
            return sprite;
        }

        /// <summary>A blank sprite standing for art that is not here.</summary>
        internal static Sprite Placeholder(string name)
        {
            Texture2D texture = Texture.Placeholder(name);
            Sprite sprite = Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        public Texture2D texture
        {
            get { return m_Texture; }
        }

        public Rect rect
        {
            get { return m_Rect; }
        }

        public Rect textureRect
        {
            get { return m_Rect; }
        }

        public float pixelsPerUnit
        {
            get { return m_PixelsPerUnit; }
        }

        public Vector4 border
        {
            get { return m_Border; }
        }

        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit);
                Vector2 center = new Vector2((m_Rect.width / 2f - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height / 2f - m_Pivot.y) / m_PixelsPerUnit);
                return new Bounds(center, new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();

        private Shader()
        {
        }

        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it cannot find, but this stub always returns a
            // new Shader carrying whatever name is passed.
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }

        public static void SetGlobalFloat(string name, float value)
        {
            s_Globals[name] = value;
        }

        public static void SetGlobalVector(string name, Vector4 value)
        {
            s_Globals[name] = value;
        }

        public static void SetGlobalColor(string name, Color value)
        {
            s_Globals[name] = value;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        private Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Properties = new Dictionary<string, object>(source.m_Properties);
            m_Offsets = new Dictionary<string, Vector2>(source.m_Offsets);
            m_Scales = new Dictionary<string, Vector2>(source.m_Scales);
        }

        public Shader shader { get; set; }

        internal override void OnShallowCloned()
        {
            m_Properties = new Dictionary<string, object>(m_Properties);
            m_Offsets = new Dictionary<string, Vector2>(m_Offsets);
            m_Scales = new Dictionary<string, Vector2>(m_Scales);
        }

        public bool HasProperty(string name)
        {
            // Unity answers from the properties the shader declares, but this stub only reports
            // names that have been set on this material or copied into it.
            return m_Properties.ContainsKey(name) || m_Offsets.ContainsKey(name) || m_Scales.ContainsKey(name);
        }

        private T GetValue<T>(string name, T fallback)
        {
            object value;
            return m_Properties.TryGetValue(name, out value) && value is T ? (T)value : fallback;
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
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public void SetColor(string name, Color value) { m_Properties[name] = value; }
        public Color GetColor(string name) { return GetValue(name, Color.white); }
        public void SetFloat(string name, float value) { m_Properties[name] = value; }
        public void SetVector(string name, Vector4 value) { m_Properties[name] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { m_Properties[name] = value; }
        public void SetTexture(string name, Texture value) { m_Properties[name] = value; }
        public Texture GetTexture(string name) { return GetValue<Texture>(name, null); }
        public void SetTextureOffset(string name, Vector2 value) { m_Offsets[name] = value; }

        public Vector2 GetTextureOffset(string name)
        {
            Vector2 value;
            return m_Offsets.TryGetValue(name, out value) ? value : Vector2.zero;
        }

        public void SetTextureScale(string name, Vector2 value) { m_Scales[name] = value; }

        public Vector2 GetTextureScale(string name)
        {
            Vector2 value;
            return m_Scales.TryGetValue(name, out value) ? value : Vector2.one;
        }
    }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes ?? new byte[0];
        }

        public string text
        {
            get
            {
                int start = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, start, m_Bytes.Length - start);
            }
        }

        public byte[] bytes
        {
            get { return (byte[])m_Bytes.Clone(); }
        }

        public override string ToString()
        {
            return text;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }

        /// <summary>Empties the mesh (its geometry is missing art here, so only its bounds are kept).</summary>
        public void Clear()
        {
            bounds = new Bounds();
        }
    }

    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        /// <summary>A silent clip standing for audio that is not here.</summary>
        internal static AudioClip Placeholder(string name)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            return clip;
        }
    }
}
