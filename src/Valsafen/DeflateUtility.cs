using System.IO;
using System.IO.Compression;

namespace Valsafen
{
    /// <summary>
    /// Decompresses the compressed views of a model file: zlib streams (RFC 1950), and raw
    /// deflate (RFC 1951) where the zlib header is absent.
    /// </summary>
    internal static class DeflateUtility
    {
        /// <summary>
        /// The decompressed bytes, or null for null or damaged input.
        /// </summary>
        public static byte[] DecompressBytes(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                using (var input = new MemoryStream(data, false))
                using (Stream inflater = HasZlibHeader(data)
                           ? new ZLibStream(input, CompressionMode.Decompress)
                           : new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    inflater.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// A zlib header: method 8 (deflate), window of at most 32 KiB, check bits making the
        /// first two bytes a multiple of 31.
        /// </summary>
        private static bool HasZlibHeader(byte[] data)
        {
            return data.Length >= 2 && (data[0] & 0x0F) == 8 && (data[0] >> 4) <= 7 && ((data[0] << 8) | data[1]) % 31 == 0;
        }
    }
}
