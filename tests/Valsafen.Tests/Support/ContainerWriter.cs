using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Materials;
using Newtonsoft.Json;
using Strings;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// Writes a model container in the layout documented at the top of
    /// src/App/Materials/HeaderReader.cs: a 256-byte header (magic, layout version 1, header size,
    /// entry-table size, entry count, optional version string), the entry table (name, offset,
    /// length, flags), then the views' bytes in the order they were added.
    ///
    ///   var bytes = new ContainerWriter()
    ///       .AddConfig(new { version = "0.0.6", ... })     // the view StringTable.Text672()
    ///       .Add("n0" + StringTable.Text69(), meshBytes)    // any other view
    ///       .ToBytes(ContainerWriter.VersionFor(hash));     // or Write(path, version)
    ///
    /// A view added with compressed = true is stored as a zlib stream with flag bit 0 set. With
    /// version null (the default) the header carries no version and the loader checks none.
    /// </summary>
    internal sealed class ContainerWriter
    {
        public const int HeaderSize = 256;

        private readonly List<(string Name, byte[] Stored, bool Compressed)> views = new List<(string, byte[], bool)>();

        public ContainerWriter Add(string name, byte[] bytes, bool compressed = false)
        {
            views.Add((name, compressed ? Zlib(bytes) : bytes, compressed));
            return this;
        }

        /// <summary>
        /// Adds a value serialised as JSON (Newtonsoft, nulls left out) under the name.
        /// </summary>
        public ContainerWriter AddJson(string name, object value, bool compressed = false)
        {
            string json = value as string ?? JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Add(name, Encoding.UTF8.GetBytes(json), compressed);
        }

        /// <summary>
        /// Adds the configuration view (StringTable.Text672()) that VrmGltfParser.Parse reads:
        /// an object with version ("0.0.6"), boundingBox {minX..maxZ}, children (nodes, each with
        /// boundingBox, geometry/material/triangleCounts arrays with one entry per LOD, optional
        /// instances, children), materials {name: XrgcMaterial fields}, textures [{index, lods:
        /// [{file, width, height}]}], meshes {geometry view name: {file, triangleCount,
        /// vramUsage}}. A string is stored as given.
        /// </summary>
        public ContainerWriter AddConfig(object config, bool compressed = false)
        {
            return AddJson(StringTable.Text672(), config, compressed);
        }

        /// <summary>
        /// The version string the loader expects for a model whose cache hash is the given one.
        /// </summary>
        public static string VersionFor(string cacheHash)
        {
            return BackgroundTasks.CompactHash(BackgroundTasks.HashToHex(cacheHash ?? string.Empty));
        }

        public void Write(string path, string version = null)
        {
            File.WriteAllBytes(path, ToBytes(version));
        }

        public byte[] ToBytes(string version = null)
        {
            byte[] versionBytes = version == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(version);
            if (24 + versionBytes.Length > HeaderSize)
            {
                throw new ArgumentException(nameof(version));
            }

            var table = new MemoryStream();
            var t = new BinaryWriter(table);
            int tableSize = 0;
            foreach (var view in views)
            {
                tableSize += 2 + Encoding.UTF8.GetByteCount(view.Name) + 8 + 8 + 1;
            }
            long offset = HeaderSize + tableSize;
            foreach (var view in views)
            {
                byte[] name = Encoding.UTF8.GetBytes(view.Name);
                t.Write((ushort)name.Length);
                t.Write(name);
                t.Write(offset);
                t.Write((long)view.Stored.Length);
                t.Write((byte)(view.Compressed ? 1 : 0));
                offset += view.Stored.Length;
            }
            t.Flush();

            var output = new MemoryStream();
            var w = new BinaryWriter(output);
            w.Write(HeaderReader.Magic);
            w.Write((uint)HeaderReader.FormatVersion);
            w.Write((uint)HeaderSize);
            w.Write((uint)tableSize);
            w.Write((uint)views.Count);
            w.Write((uint)versionBytes.Length);
            w.Write(versionBytes);
            w.Write(new byte[HeaderSize - 24 - versionBytes.Length]);
            w.Write(table.ToArray());
            foreach (var view in views)
            {
                w.Write(view.Stored);
            }
            w.Flush();
            return output.ToArray();
        }

        /// <summary>A bounding box as the config JSON writes it.</summary>
        public static object Box(float minX, float minY, float minZ, float maxX, float maxY, float maxZ) => new { minX, minY, minZ, maxX, maxY, maxZ };

        public static byte[] Zlib(byte[] bytes)
        {
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
            {
                zlib.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        /// <summary>
        /// A PNG of one colour (8-bit RGBA), for texture views.
        /// </summary>
        public static byte[] SolidPng(int width, int height, byte r, byte g, byte b, byte a = 255)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    raw.WriteByte(r);
                    raw.WriteByte(g);
                    raw.WriteByte(b);
                    raw.WriteByte(a);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0), width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;
            header[9] = 6;
            WritePngChunk(png, "IHDR", header);
            WritePngChunk(png, "IDAT", Zlib(raw.ToArray()));
            WritePngChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WritePngChunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            png.Write(length);
            byte[] typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            png.Write(typeAndData);
            var crc = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typeAndData));
            png.Write(crc);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
