// Stand-in for the Unity engine: Texture, Texture2D, TextureFormat, FilterMode, TextureWrapMode.
// Pixels are held on the CPU as RGBA bytes. Not Unity's code.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        BC6H = 24,
        BC7 = 25,
        BC4 = 26,
        BC5 = 27,
        ETC_RGB4 = 34,
        ETC2_RGB = 45,
        ETC2_RGBA1 = 46,
        ETC2_RGBA8 = 47,
        ASTC_4x4 = 48,
        ASTC_5x5 = 49,
        ASTC_6x6 = 50,
        ASTC_8x8 = 51,
        ASTC_10x10 = 52,
        ASTC_12x12 = 53,
        RG16 = 62,
        R8 = 63
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width
        {
            get { return m_Width; }
            set { throw new NotSupportedException("Texture width can not be set."); }
        }

        public virtual int height
        {
            get { return m_Height; }
            set { throw new NotSupportedException("Texture height can not be set."); }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode
        {
            get { return wrapModeU; }
            set
            {
                wrapModeU = value;
                wrapModeV = value;
            }
        }

        public TextureWrapMode wrapModeU { get; set; }

        public TextureWrapMode wrapModeV { get; set; }

        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture dimensions must be positive.");
            }
            name = string.Empty;
            format = textureFormat;
            mipmapCount = mipChain ? MipCount(width, height) : 1;
            isLinear = linear;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        public int mipmapCount { get; private set; }

        public bool isLinear { get; }

        public bool isReadable { get; private set; } = true;

        public bool Reinitialize(int width, int height)
        {
            return Reinitialize(width, height, format, mipmapCount > 1);
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            this.format = format;
            mipmapCount = hasMipMap ? MipCount(width, height) : 1;
            Resize(width, height);
            return true;
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("The array size does not match the texture size.", nameof(colors));
            }
            m_Pixels = (Color32[])colors.Clone();
        }

        public Color[] GetPixels()
        {
            var result = new Color[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = ToColor(m_Pixels[i]);
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("The array size does not match the texture size.", nameof(colors));
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = ToColor32(colors[i]);
            }
        }

        public Color GetPixel(int x, int y)
        {
            x = Math.Clamp(x, 0, m_Width - 1);
            y = Math.Clamp(y, 0, m_Height - 1);
            return ToColor(m_Pixels[y * m_Width + x]);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
            {
                m_Pixels[y * m_Width + x] = ToColor32(color);
                }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        /// <summary>
        /// Takes the top mip level of data in this texture's format. RGBA32, ARGB32, BGRA32, RGB24,
        /// R8 and Alpha8 become pixels; other (compressed) formats leave the pixels blank.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int count = m_Width * m_Height;
            int stride = format switch
            {
                TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 => 4,
                TextureFormat.RGB24 => 3,
                TextureFormat.R8 or TextureFormat.Alpha8 => 1,
                _ => 0
            };
            if (stride == 0)
            {
                return;
            }
            if (data.Length < count * stride)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < count; i++)
            {
                int o = i * stride;
                m_Pixels[i] = format switch
                {
                    TextureFormat.RGBA32 => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.R8 => new Color32(data[o], 0, 0, 255),
                    _ => new Color32(0, 0, 0, data[o])
                };
            }
        }

        /// <summary>
        /// Replaces size, format and pixels at once (used by image loading).
        /// </summary>
        internal void SetImage(int width, int height, TextureFormat textureFormat, Color32[] pixels)
        {
            format = textureFormat;
            if (mipmapCount > 1)
            {
                mipmapCount = MipCount(width, height);
            }
            m_Width = width;
            m_Height = height;
            m_Pixels = pixels ?? new Color32[width * height];
        }

        private void Resize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
        }

        private static int MipCount(int width, int height)
        {
            int size = Math.Max(width, height);
            int count = 1;
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }

        private static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        private static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        }
    }
}
