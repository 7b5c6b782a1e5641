// Stand-in for the Unity engine (UnityEngine): textures as plain pixel holders, no GPU upload.
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public class Texture : Object
    {
        [SerializeField] internal int m_Width;
        [SerializeField] internal int m_Height;
        [SerializeField] FilterMode m_FilterMode = FilterMode.Bilinear;
        [SerializeField] TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;

        public int width => m_Width;
        public int height => m_Height;

        public FilterMode filterMode
        {
            get => m_FilterMode;
            set => m_FilterMode = value;
        }

        public TextureWrapMode wrapMode
        {
            get => m_WrapMode;
            set => m_WrapMode = value;
        }
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;

        Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        /// <summary>
        /// The format, mip-chain and linear arguments are ignored and pixels are always kept as
        /// Color values, unlike Unity, which allocates the texture in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
        }

        Color[] Pixels => m_Pixels ??= new Color[width * height];

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range reads are clamped or wrapped by the wrap mode, as in Unity.
            x = Wrap(x, width);
            y = Wrap(y, height);
            return Pixels[y * width + x];
        }

        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Mathf.Clamp(v, 0, size - 1);
            v %= size;
            return v < 0 ? v + size : v;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < Pixels.Length; i++) Pixels[i] = colors[i];
        }

        // Uploads to the GPU in Unity; the pixels here are already where they are read from.
        public void Apply()
        {
        }
    }
}
