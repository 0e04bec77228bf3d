// Stand-in for the Unity engine: ImageConversion.LoadImage. PNG and JPEG are decoded by the NuGet
// package StbImageSharp. Not Unity's code.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        /// <summary>
        /// Replaces the texture's size, format and pixels with the image's: PNG becomes ARGB32,
        /// JPEG RGB24, as in Unity. Returns false for data that is neither.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            bool png = data != null && data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P';
            bool jpeg = data != null && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg)
            {
                return false;
            }
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            // stb gives the top row first; Unity's textures hold the bottom row first.
            int width = image.Width;
            int height = image.Height;
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            tex.SetImage(width, height, png ? TextureFormat.ARGB32 : TextureFormat.RGB24, pixels);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
