// Stand-in for the Unity engine: ImageConversion.LoadImage. PNG is decoded for real; for JPEG only
// the size is read and the texture is left blank (black, opaque). Not Unity's code.
using System;
using System.IO;
using System.IO.Compression;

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
            if (data == null || data.Length == 0)
            {
                return false;
            }
            try
            {
                if (Png.IsPng(data))
                {
                    Color32[] pixels = Png.Decode(data, out int width, out int height);
                    tex.SetImage(width, height, TextureFormat.ARGB32, pixels);
                }
                else if (Jpeg.TryReadSize(data, out int width, out int height))
                {
                    var pixels = new Color32[width * height];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = new Color32(0, 0, 0, 255);
                    }
                    tex.SetImage(width, height, TextureFormat.RGB24, pixels);
                }
                else
                {
                    return false;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            tex.Apply(true, markNonReadable);
            return true;
        }

        private static class Jpeg
        {
            /// <summary>
            /// Walks the marker segments up to the first start-of-frame and reads its size.
            /// </summary>
            public static bool TryReadSize(byte[] data, out int width, out int height)
            {
                width = 0;
                height = 0;
                if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                {
                    return false;
                }
                int pos = 2;
                while (pos + 4 <= data.Length)
                {
                    if (data[pos] != 0xFF)
                    {
                        return false;
                    }
                    byte marker = data[pos + 1];
                    if (marker == 0xFF)
                    {
                        pos++;
                        continue;
                    }
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    {
                        pos += 2;
                        continue;
                    }
                    if (marker == 0xD9 || marker == 0xDA)
                    {
                        return false;
                    }
                    int length = (data[pos + 2] << 8) | data[pos + 3];
                    bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (startOfFrame)
                    {
                        if (pos + 9 > data.Length)
                        {
                            return false;
                        }
                        height = (data[pos + 5] << 8) | data[pos + 6];
                        width = (data[pos + 7] << 8) | data[pos + 8];
                        return width > 0 && height > 0;
                    }
                    pos += 2 + length;
                }
                return false;
            }
        }

        private static class Png
        {
            private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

            public static bool IsPng(byte[] data)
            {
                if (data.Length < Signature.Length)
                {
                    return false;
                }
                for (int i = 0; i < Signature.Length; i++)
                {
                    if (data[i] != Signature[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Decodes every colour type and bit depth, interlaced or not. Rows come out bottom
            /// first, as Unity stores textures.
            /// </summary>
            public static Color32[] Decode(byte[] data, out int width, out int height)
            {
                width = 0;
                height = 0;
                int bitDepth = 0, colorType = 0, interlace = 0;
                byte[] palette = null;
                byte[] transparency = null;
                var compressed = new MemoryStream();
                int pos = Signature.Length;
                while (pos + 8 <= data.Length)
                {
                    int length = ReadInt(data, pos);
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (length < 0 || body + length > data.Length)
                    {
                        throw new InvalidDataException("PNG chunk runs past the end of the data.");
                    }
                    switch (type)
                    {
                        case "IHDR":
                            width = ReadInt(data, body);
                            height = ReadInt(data, body + 4);
                            bitDepth = data[body + 8];
                            colorType = data[body + 9];
                            interlace = data[body + 12];
                            break;
                        case "PLTE":
                            palette = new byte[length];
                            Array.Copy(data, body, palette, 0, length);
                            break;
                        case "tRNS":
                            transparency = new byte[length];
                            Array.Copy(data, body, transparency, 0, length);
                            break;
                        case "IDAT":
                            compressed.Write(data, body, length);
                            break;
                    }
                    if (type == "IEND")
                    {
                        break;
                    }
                    pos = body + length + 4;
                }
                if (width <= 0 || height <= 0)
                {
                    throw new InvalidDataException("PNG has no valid header.");
                }
                int channels = colorType switch
                {
                    0 => 1,
                    2 => 3,
                    3 => 1,
                    4 => 2,
                    6 => 4,
                    _ => throw new InvalidDataException("Unknown PNG colour type.")
                };
                if (colorType == 3 && palette == null)
                {
                    throw new InvalidDataException("Paletted PNG without a palette.");
                }

                compressed.Position = 0;
                byte[] raw;
                using (var inflater = new ZLibStream(compressed, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    inflater.CopyTo(output);
                    raw = output.ToArray();
                }

                var image = new Color32[width * height];
                int offset = 0;
                if (interlace == 0)
                {
                    DecodePass(raw, ref offset, width, height, 0, 0, 1, 1, bitDepth, colorType, channels, palette, transparency, image, width, height);
                }
                else
                {
                    int[] xs = { 0, 4, 0, 2, 0, 1, 0 };
                    int[] ys = { 0, 0, 4, 0, 2, 0, 1 };
                    int[] dx = { 8, 8, 4, 4, 2, 2, 1 };
                    int[] dy = { 8, 8, 8, 4, 4, 2, 2 };
                    for (int p = 0; p < 7; p++)
                    {
                        int passWidth = (width - xs[p] + dx[p] - 1) / dx[p];
                        int passHeight = (height - ys[p] + dy[p] - 1) / dy[p];
                        if (passWidth > 0 && passHeight > 0)
                        {
                            DecodePass(raw, ref offset, passWidth, passHeight, xs[p], ys[p], dx[p], dy[p], bitDepth, colorType, channels, palette, transparency, image, width, height);
                        }
                    }
                }
                return image;
            }

            private static void DecodePass(byte[] raw, ref int offset, int passWidth, int passHeight, int x0, int y0, int dx, int dy,
                int bitDepth, int colorType, int channels, byte[] palette, byte[] transparency, Color32[] image, int width, int height)
            {
                int bitsPerPixel = channels * bitDepth;
                int rowBytes = (passWidth * bitsPerPixel + 7) / 8;
                int filterStride = Math.Max(1, bitsPerPixel / 8);
                var previous = new byte[rowBytes];
                var row = new byte[rowBytes];
                for (int y = 0; y < passHeight; y++)
                {
                    int filter = raw[offset++];
                    Array.Copy(raw, offset, row, 0, rowBytes);
                    offset += rowBytes;
                    Unfilter(filter, row, previous, filterStride);
                    for (int x = 0; x < passWidth; x++)
                    {
                        Color32 c = ReadPixel(row, x, bitDepth, colorType, channels, palette, transparency);
                        int ix = x0 + x * dx;
                        int iy = y0 + y * dy;
                        image[(height - 1 - iy) * width + ix] = c;
                    }
                    var swap = previous;
                    previous = row;
                    row = swap;
                }
            }

            private static void Unfilter(int filter, byte[] row, byte[] previous, int stride)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    int left = i >= stride ? row[i - stride] : 0;
                    int up = previous[i];
                    int upLeft = i >= stride ? previous[i - stride] : 0;
                    int add = filter switch
                    {
                        0 => 0,
                        1 => left,
                        2 => up,
                        3 => (left + up) >> 1,
                        4 => Paeth(left, up, upLeft),
                        _ => throw new InvalidDataException("Unknown PNG filter.")
                    };
                    row[i] = (byte)(row[i] + add);
                }
            }

            private static int Paeth(int a, int b, int c)
            {
                int p = a + b - c;
                int pa = Math.Abs(p - a);
                int pb = Math.Abs(p - b);
                int pc = Math.Abs(p - c);
                if (pa <= pb && pa <= pc)
                {
                    return a;
                }
                return pb <= pc ? b : c;
            }

            /// <summary>
            /// Sample s of pixel x, scaled to 8 bits (16-bit samples keep their high byte).
            /// </summary>
            private static int Sample(byte[] row, int x, int s, int bitDepth, int channels, bool scale)
            {
                int index = x * channels + s;
                int value;
                switch (bitDepth)
                {
                    case 8:
                        return row[index];
                    case 16:
                        return row[index * 2];
                    default:
                        int bit = index * bitDepth;
                        value = (row[bit >> 3] >> (8 - bitDepth - (bit & 7))) & ((1 << bitDepth) - 1);
                        return scale ? value * 255 / ((1 << bitDepth) - 1) : value;
                }
            }

            private static int RawSample(byte[] row, int x, int s, int bitDepth, int channels)
            {
                int index = x * channels + s;
                if (bitDepth == 16)
                {
                    return (row[index * 2] << 8) | row[index * 2 + 1];
                }
                return Sample(row, x, s, bitDepth, channels, false);
            }

            private static Color32 ReadPixel(byte[] row, int x, int bitDepth, int colorType, int channels, byte[] palette, byte[] transparency)
            {
                switch (colorType)
                {
                    case 0:
                    {
                        byte g = (byte)Sample(row, x, 0, bitDepth, 1, true);
                        byte a = 255;
                        if (transparency != null && transparency.Length >= 2 && RawSample(row, x, 0, bitDepth, 1) == ((transparency[0] << 8) | transparency[1]))
                        {
                            a = 0;
                        }
                        return new Color32(g, g, g, a);
                    }
                    case 2:
                    {
                        byte a = 255;
                        if (transparency != null && transparency.Length >= 6
                            && RawSample(row, x, 0, bitDepth, 3) == ((transparency[0] << 8) | transparency[1])
                            && RawSample(row, x, 1, bitDepth, 3) == ((transparency[2] << 8) | transparency[3])
                            && RawSample(row, x, 2, bitDepth, 3) == ((transparency[4] << 8) | transparency[5]))
                        {
                            a = 0;
                        }
                        return new Color32((byte)Sample(row, x, 0, bitDepth, 3, true), (byte)Sample(row, x, 1, bitDepth, 3, true), (byte)Sample(row, x, 2, bitDepth, 3, true), a);
                    }
                    case 3:
                    {
                        int index = Sample(row, x, 0, bitDepth, 1, false);
                        if (index * 3 + 2 >= palette.Length)
                        {
                            throw new InvalidDataException("PNG palette index out of range.");
                        }
                        byte a = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
                        return new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], a);
                    }
                    case 4:
                    {
                        byte g = (byte)Sample(row, x, 0, bitDepth, 2, true);
                        return new Color32(g, g, g, (byte)Sample(row, x, 1, bitDepth, 2, true));
                    }
                    default:
                        return new Color32((byte)Sample(row, x, 0, bitDepth, 4, true), (byte)Sample(row, x, 1, bitDepth, 4, true), (byte)Sample(row, x, 2, bitDepth, 4, true), (byte)Sample(row, x, 3, bitDepth, 4, true));
                }
            }

            private static int ReadInt(byte[] data, int pos)
            {
                return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            }
        }
    }
}
