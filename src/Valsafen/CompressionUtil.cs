using System.IO;

namespace Valsafen
{
    internal static class CompressionUtil
    {
        /// <summary>
        /// Reads the rest of a compressed stream and gives its decompressed content as a
        /// read-only stream at position 0. Throws InvalidDataException for damaged data.
        /// </summary>
        public static Stream CreateUncompressedStream(Stream compressed)
        {
            byte[] bytes;
            using (var copy = new MemoryStream())
            {
                compressed.CopyTo(copy);
                bytes = DeflateUtility.DecompressBytes(copy.ToArray());
            }
            if (bytes == null)
            {
                throw new InvalidDataException();
            }
            return new MemoryStream(bytes, false);
        }
    }
}
