// Stand-in for KtxUnity: opens a KTX2 file, reads its size and orientation, and gives a blank texture
// of that size (no Basis/KTX transcoding). Written from its callers and the KTX 2.0 specification;
// not KtxUnity's code.
using System;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;

namespace KtxUnity
{
    public enum ErrorCode
    {
        Success,
        UnsupportedVersion,
        LoadingFailed
    }

    [Flags]
    public enum TextureOrientation
    {
        /// <summary>
        /// KTX's default: X to the right, Y down.
        /// </summary>
        KTX_DEFAULT = 0,
        X_LEFT = 1,
        Y_UP = 2
    }

    public class TextureResult
    {
        public Texture2D texture;
        public TextureOrientation orientation;
    }

    public class KtxTexture : IDisposable
    {
        static readonly byte[] Identifier = { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A };

        int m_Width;
        int m_Height;
        TextureOrientation m_Orientation;
        bool m_Open;

        /// <summary>
        /// Reads the header (pixelWidth, pixelHeight at bytes 20 and 24) and the KTXorientation key.
        /// </summary>
        public ErrorCode Open(NativeSlice<byte> data)
        {
            byte[] bytes = new byte[data.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = data[i];
            }
            if (bytes.Length < 80)
            {
                return ErrorCode.LoadingFailed;
            }
            for (int i = 0; i < Identifier.Length; i++)
            {
                if (bytes[i] != Identifier[i])
                {
                    return ErrorCode.UnsupportedVersion;
                }
            }
            m_Width = (int)BitConverter.ToUInt32(bytes, 20);
            m_Height = Math.Max(1, (int)BitConverter.ToUInt32(bytes, 24));
            m_Orientation = ReadOrientation(bytes);
            m_Open = m_Width > 0;
            return m_Open ? ErrorCode.Success : ErrorCode.LoadingFailed;
        }

        public Task<TextureResult> LoadTexture2D(bool linear, uint layer = 0, uint faceSlice = 0, uint mipLevel = 0, bool mipChain = true)
        {
            if (!m_Open)
            {
                return Task.FromResult<TextureResult>(null);
            }
            int width = Math.Max(1, m_Width >> (int)mipLevel);
            int height = Math.Max(1, m_Height >> (int)mipLevel);
            var result = new TextureResult
            {
                texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain, linear),
                orientation = m_Orientation
            };
            return Task.FromResult(result);
        }

        public void Dispose()
        {
            m_Open = false;
        }

        /// <summary>
        /// The key/value data (offset and length at bytes 56 and 60) may hold "KTXorientation" with a
        /// value such as "rd" or "ru": 'l' flips X, 'u' means Y up.
        /// </summary>
        static TextureOrientation ReadOrientation(byte[] bytes)
        {
            var orientation = TextureOrientation.KTX_DEFAULT;
            int offset = (int)BitConverter.ToUInt32(bytes, 56);
            int end = offset + (int)BitConverter.ToUInt32(bytes, 60);
            if (offset <= 0 || end > bytes.Length)
            {
                return orientation;
            }
            while (offset + 4 <= end)
            {
                int length = (int)BitConverter.ToUInt32(bytes, offset);
                int start = offset + 4;
                if (length <= 0 || start + length > end)
                {
                    break;
                }
                int zero = Array.IndexOf(bytes, (byte)0, start, length);
                if (zero > start && Encoding.ASCII.GetString(bytes, start, zero - start) == "KTXorientation")
                {
                    string value = Encoding.ASCII.GetString(bytes, zero + 1, start + length - zero - 1).TrimEnd('\0');
                    if (value.Length > 0 && value[0] == 'l')
                    {
                        orientation |= TextureOrientation.X_LEFT;
                    }
                    if (value.Length > 1 && value[1] == 'u')
                    {
                        orientation |= TextureOrientation.Y_UP;
                    }
                }
                offset = start + ((length + 3) & ~3);
            }
            return orientation;
        }
    }
}
