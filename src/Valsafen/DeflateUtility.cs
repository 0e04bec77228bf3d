using System.IO;
using System.IO.Compression;

namespace Valsafen
{
    /// <summary>
    /// Decompresses the compressed views of a model file: zlib streams (RFC 1950).
    /// </summary>
    internal static class DeflateUtility
    {
        /// <summary>
        /// The decompressed bytes, or null for damaged input.
        /// </summary>
        public static byte[] DecompressBytes(byte[] data)
        {
            try
            {
                using (var input = new MemoryStream(data, false))
                using (var inflater = new ZLibStream(input, CompressionMode.Decompress))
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
    }
}
