// The model file ("container") layout. All integers are little-endian; text is UTF-8.
//
// Header, at offset 0, HeaderSize bytes (writers use 256; the loader reads the first 256 bytes
// and hands them to ReadHeader, so the fields and the version must fit in them):
//   offset  size  field
//    0      4     magic: the number 0xC3A517E9 (bytes E9 17 A5 C3)    HeaderReader.Magic
//    4      4     layout version: 1                                   HeaderReader.FormatVersion
//    8      4     HeaderSize: where the entry table starts (at least 24 + version length)
//   12      4     MetadataSize: the entry table's length in bytes
//   16      4     EntryCount: the number of entries in the table
//   20      4     version length: 0 for none, else the byte length of the version that follows
//   24      n     Version: the model's cache key, BackgroundTasks.CompactHash(
//                 BackgroundTasks.HashToHex(cacheHash)) (16 characters); the loader refuses a
//                 file whose key differs from the model's. With no version nothing is checked.
//   24+n    ..    zero bytes up to HeaderSize
//
// Entry table, at HeaderSize, MetadataSize bytes: EntryCount entries, one after another:
//   2       name length in bytes (unsigned)
//   n       Name (the view names are the StringTable members BackgroundTasks looks up)
//   8       Offset of the view's bytes from the start of the file (signed, >= 0)
//   8       Length of the view's bytes as stored (signed, >= 0)
//   1       flags: bit 0 set = the stored bytes are compressed (a zlib stream, RFC 1950); the
//           other bits are 0
//
// Data: the views' bytes, anywhere after the entry table, in any order.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App.Materials
{
    internal static class HeaderReader
    {
        public const uint Magic = 0xC3A517E9;
        public const int FormatVersion = 1;

        /// <summary>
        /// The bytes before the version.
        /// </summary>
        private const int FixedSize = 24;

        /// <summary>
        /// Reads the header from the first bytes of a file. Throws InvalidDataException when the
        /// bytes are not a header of this layout.
        /// </summary>
        public static FileHeader ReadHeader(byte[] first256Bytes)
        {
            ReadOnlySpan<byte> bytes = first256Bytes;
            if (bytes.Length < FixedSize || ReadUInt32(bytes, 0) != Magic || ReadUInt32(bytes, 4) != FormatVersion)
            {
                throw new InvalidDataException();
            }

            int versionLength = (int)ReadUInt32(bytes, 20);
            return new FileHeader
            {
                HeaderSize = (int)ReadUInt32(bytes, 8),
                MetadataSize = (int)ReadUInt32(bytes, 12),
                EntryCount = (int)ReadUInt32(bytes, 16),
                Version = versionLength == 0 ? null : Encoding.UTF8.GetString(first256Bytes, FixedSize, versionLength),
            };
        }

        /// <summary>
        /// Reads the entry table from a buffer holding the file from its start at least up to
        /// HeaderSize + MetadataSize.
        /// </summary>
        public static Task<List<ResourceHandle>> ReadEntriesAsync(FileHeader header, MemoryStream buffer, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReadOnlySpan<byte> table = new ReadOnlySpan<byte>(buffer.GetBuffer(), 0, (int)buffer.Length).Slice(header.HeaderSize, header.MetadataSize);
            var entries = new List<ResourceHandle>();
            int at = 0;
            for (int i = 0; i < header.EntryCount; i++)
            {
                int nameLength = table[at] | (table[at + 1] << 8);
                at += 2;
                string name = Encoding.UTF8.GetString(table.Slice(at, nameLength));
                at += nameLength;
                long offset = ReadInt64(table, at);
                long length = ReadInt64(table, at + 8);
                byte flags = table[at + 16];
                at += 17;
                entries.Add(new ResourceHandle(name, offset, length, (flags & 1) != 0));
            }
            return Task.FromResult(entries);
        }

        private static uint ReadUInt32(ReadOnlySpan<byte> bytes, int at)
        {
            return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at, 4));
        }

        private static long ReadInt64(ReadOnlySpan<byte> bytes, int at)
        {
            return System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(at, 8));
        }
    }
}
