// Stand-in for the Unity engine: Texture, Texture2D, TextureFormat.
// Pixels are held on the CPU as RGBA bytes. Not Unity's code.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width
        {
            get { return m_Width; }
        }

        public virtual int height
        {
            get { return m_Height; }
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The linear argument is ignored in this stub, while Unity uses it to choose linear rather
        /// than sRGB sampling for the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture dimensions must be positive.");
            }
            name = string.Empty;
            format = textureFormat;
            mipmapCount = mipChain ? MipCount(width, height) : 1;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        public int mipmapCount { get; private set; }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_Pixels.Clone();
        }

        /// <summary>
        /// The body is empty in this stub, so nothing is uploaded, while Unity's Apply copies the
        /// CPU-side pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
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
    }
}
