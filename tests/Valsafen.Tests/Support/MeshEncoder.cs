// Encoder for the project's mesh format, the one ModelFormat.ModelLoader reads (first written by helper
// "nodes" from reading ModelLoader.cs, for the tests). It writes:
//  - version >= 7: the five-character magic (StringTable.Text537()), a 3-byte big-endian version,
//    then chunks [u32 size incl. 8-byte header][u16 type][u16 version=1] (big-endian):
//    Generic (1) = the vertex stream, BoneIndices (10), BoneWeights (11), MorphTargets (13);
//  - versions 1..6: the five-character magic, the 3-byte version and the vertex stream alone;
//  - version 0: the four-character magic (StringTable.Text536()) and the vertex stream.
// Input is in Unity space (as ModelLoader returns it): the encoder writes x negated and the first
// two indices of every triangle swapped, which ModelLoader undoes. Versions below 4 also carry an
// XrgcMaterial (colour/scale fields quantized to 8 bits). Colours and UVs must have one entry per
// vertex. Vertices are renumbered in first-use order of the index stream (the format requires it),
// unreferenced ones last; Encode returns the new order in `order` (order[newIndex] = oldIndex).
//
// Note on UVs: ModelLoader divides every UV of a strip by 2^bits; the encoder matches it.
using System;
using System.Collections.Generic;
using System.IO;
using Strings;
using UnityEngine;

namespace Valsafen.Tests.Support
{
    internal sealed class MeshInput
    {
        public Vector3[] Vertices;
        public Vector3[] Normals;          // null: (0,0,1) is written
        public List<Vector2[]> Uvs;        // null or empty: no UV channel
        public Color[] Colors;             // null: no colours (versions >= 5 only)
        public int[] Triangles;
        public BoneWeight[] BoneWeights;   // null: no skin chunks (versions >= 7 only)
        public List<(string Name, Vector3[] DeltaPositions, Vector3[] DeltaNormals)> BlendShapes; // versions >= 7 only
        public Valsafen.XrgcMaterial Material; // versions < 4 only; null writes a default one
    }

    internal static class MeshEncoder
    {
        private const int UvPlaneBits = 16; // versions >= 6

        /// <summary>
        /// Encode works in three stages. It mirrors the winding of each triangle, renumbers the
        /// vertices by first use, and codes the vertex stream. It then wraps the stream in the
        /// header for the requested version. For version 7 and above it adds the optional skin and
        /// morph chunks, which reuse the same order array so every per-vertex record lines up with
        /// the renumbered stream.
        /// </summary>
        public static byte[] Encode(MeshInput mesh, int version, out int[] order)
        {
            // A null Vertices or Triangles is treated as empty. An empty mesh still yields one
            // zero-sized strip, which EncodeStream skips, so the stream holds only its header
            // fields.
            Vector3[] srcVerts = mesh.Vertices ?? Array.Empty<Vector3>();
            int[] srcTris = mesh.Triangles ?? Array.Empty<int>();
            int n = srcVerts.Length;

            // File order of the indices: first two of each triangle swapped.
            var fileIndices = new int[srcTris.Length];
            // The t + 2 guard stops a partial last triangle from reading past the array.
            for (int t = 0; t + 2 < srcTris.Length; t += 3)
            {
                // Swapping the first two indices reverses the winding. For example, Unity triangle
                // (4, 9, 1) is written as (9, 4, 1), which keeps faces pointing outward once x is
                // negated.
                fileIndices[t] = srcTris[t + 1];
                fileIndices[t + 1] = srcTris[t];
                fileIndices[t + 2] = srcTris[t + 2];
            }

            // Renumber vertices by first use; unreferenced vertices go last.
            var newIndexOf = new int[n];
            // -1 marks a vertex that has not been numbered yet. Every index in Triangles must lie
            // in 0..n-1, or this lookup throws.
            for (int i = 0; i < n; i++) newIndexOf[i] = -1;
            var orderList = new List<int>(n);
            foreach (int idx in fileIndices)
            {
                // Example: file indices 5, 2, 7, 2, 5, 9 number vertex 5 as 0, 2 as 1, 7 as 2 and
                // 9 as 3, so order starts 5, 2, 7, 9.
                if (newIndexOf[idx] < 0) { newIndexOf[idx] = orderList.Count; orderList.Add(idx); }
            }
            int referenced = orderList.Count;
            for (int i = 0; i < n; i++)
            {
                // Unreferenced vertices keep their original relative order after the referenced
                // ones.
                if (newIndexOf[i] < 0) { newIndexOf[i] = orderList.Count; orderList.Add(i); }
            }
            order = orderList.ToArray();
            var indices = new int[fileIndices.Length];
            // After renumbering, each index is either at most the largest index seen so far or
            // exactly one more. The index coder in EncodeStream depends on this.
            for (int i = 0; i < indices.Length; i++) indices[i] = newIndexOf[fileIndices[i]];

            // The stream is built first because its length goes into the Generic chunk header for
            // version 7 and above.
            byte[] stream = EncodeStream(mesh, version, order, indices, referenced);

            var output = new MemoryStream();
            if (version == 0)
            {
                WriteAscii(output, StringTable.Text536());
                output.Write(stream, 0, stream.Length);
                return output.ToArray();
            }
            WriteAscii(output, StringTable.Text537());
            // The version is written as three big-endian bytes, so version 7 becomes 00 00 07.
            output.WriteByte((byte)(version >> 16));
            output.WriteByte((byte)(version >> 8));
            output.WriteByte((byte)version);
            if (version < 7)
            {
                output.Write(stream, 0, stream.Length);
                return output.ToArray();
            }
            WriteChunk(output, 1, stream);
            // The bone index and bone weight chunks are always written as a pair from the same
            // BoneWeights array.
            if (mesh.BoneWeights != null)
            {
                WriteChunk(output, 10, EncodeBoneIndices(mesh.BoneWeights, order));
                WriteChunk(output, 11, EncodeBoneWeights(mesh.BoneWeights, order));
            }
            // An empty blend-shape list writes no morph chunk at all.
            if (mesh.BlendShapes != null && mesh.BlendShapes.Count > 0)
            {
                WriteChunk(output, 13, EncodeMorphTargets(mesh.BlendShapes, order));
            }
            return output.ToArray();
        }

        // ---------------------------------------------------------------- vertex stream

        private static byte[] EncodeStream(MeshInput mesh, int kind, int[] order, int[] indices, int referenced)
        {
            // The kind argument is the file version, and it picks every version-dependent field
            // below.
            var w = new BitWriter();
            int n = order.Length;
            // Positions are gathered in the new vertex order and mirrored into file space, so the
            // bounds and quantization see the same values the reader gets back.
            var pos = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 v = mesh.Vertices[order[i]];
                pos[i] = new Vector3(-v.x, v.y, v.z);
            }

            // Bounds in file space: minX, maxX, minY, maxY, minZ, maxZ.
            Vector3 min = n > 0 ? pos[0] : Vector3.zero, max = min;
            // With no vertices both bounds stay at zero.
            for (int i = 1; i < n; i++)
            {
                min = new Vector3(Math.Min(min.x, pos[i].x), Math.Min(min.y, pos[i].y), Math.Min(min.z, pos[i].z));
                max = new Vector3(Math.Max(max.x, pos[i].x), Math.Max(max.y, pos[i].y), Math.Max(max.z, pos[i].z));
            }
            w.Float(min.x); w.Float(max.x); w.Float(min.y); w.Float(max.y); w.Float(min.z); w.Float(max.z);

            int uvCount = mesh.Uvs?.Count ?? 0;
            // UVs are scaled by 2^planeBits, which is 2^16 for version 6 and above and 2^11 below
            // that.
            int planeBits = kind >= 6 ? UvPlaneBits : 11;
            var uvOffX = new float[uvCount];
            var uvOffY = new float[uvCount];
            for (int c = 0; c < uvCount; c++)
            {
                // For each UV channel, the offset sits one plane step below the channel's smallest
                // u and v. That keeps (uv - offset) * 2^bits - 0.5 at about 0.5 or more for every
                // UV, so the quantized values start near zero. Math.Max below absorbs any rounding
                // to -1. Each channel needs one UV per vertex.
                float mx = float.MaxValue, my = float.MaxValue;
                foreach (Vector2 uv in mesh.Uvs[c]) { mx = Math.Min(mx, uv.x); my = Math.Min(my, uv.y); }
                if (n == 0) { mx = 0; my = 0; }
                uvOffX[c] = mx - 1f / (1 << planeBits);
                uvOffY[c] = my - 1f / (1 << planeBits);
            }
            // Versions 1 to 5 store one offset pair shared by all channels, the smallest over the
            // channels, and each scale is written as 1.
            if (kind >= 1 && kind < 6)
            {
                // One offset pair for all channels.
                float ox = uvCount > 0 ? Min(uvOffX) : 0f, oy = uvCount > 0 ? Min(uvOffY) : 0f;
                for (int c = 0; c < uvCount; c++) { uvOffX[c] = ox; uvOffY[c] = oy; }
                w.Float(ox); w.Float(1f); w.Float(oy); w.Float(1f);
            }
            else if (kind >= 6)
            {
                // From version 6 on, the channel count is written once here instead of in every
                // strip, and each channel gets its own offsets.
                w.Bits(uvCount, 16);
                for (int c = 0; c < uvCount; c++) { w.Float(uvOffX[c]); w.Float(1f); w.Float(uvOffY[c]); w.Float(1f); }
            }
            else if (uvCount > 0)
            {
                // Version 0 has no offsets.
                for (int c = 0; c < uvCount; c++) { uvOffX[c] = 0f; uvOffY[c] = 0f; }
            }

            // Versions below 3 quantize positions to 11 bits, which is 0..2047. Absolute values
            // are still written in 16-bit fields below.
            int posBits = kind >= 3 ? 16 : 11;
            // Versions 3 and up carry three 8-bit fields, each holding 16, the same width that
            // posBits uses for those versions.
            if (kind >= 3) { w.Bits(16, 8); w.Bits(16, 8); w.Bits(16, 8); }
            if (kind >= 6) { w.Bits(UvPlaneBits, 8); w.Bits(UvPlaneBits, 8); }
            // Only versions below 4 embed a material, and a null one is replaced by a
            // default-constructed XrgcMaterial.
            if (kind < 4) WriteMaterial(w, mesh.Material ?? new Valsafen.XrgcMaterial(), kind);

            // One colour below full alpha makes every colour in the mesh carry an alpha byte.
            bool hasColor = kind >= 5 && mesh.Colors != null;
            bool hasAlpha = false;
            if (hasColor) foreach (Color c in mesh.Colors) if (c.a < 1f) hasAlpha = true;

            // Quantized positions.
            int qmax = (1 << posBits) - 1;
            // Each axis maps its bounds onto 0..qmax. For example, with bounds 0..2 and 16 bits, a
            // coordinate of 1 gives 32767.5, which rounds to 32768. A flat axis, where hi equals
            // lo, quantizes to 0.
            var q = new int[n, 3];
            for (int i = 0; i < n; i++)
            {
                for (int a = 0; a < 3; a++)
                {
                    float lo = a == 0 ? min.x : a == 1 ? min.y : min.z;
                    float hi = a == 0 ? max.x : a == 1 ? max.y : max.z;
                    float p = a == 0 ? pos[i].x : a == 1 ? pos[i].y : pos[i].z;
                    q[i, a] = hi > lo ? (int)Math.Round((p - lo) / (hi - lo) * qmax) : 0;
                }
            }

            // Strips: split the triangles so each strip introduces at most 65535 vertices and
            // holds at most 65535 triangles; unreferenced vertices join the last strip.
            var strips = new List<(int FirstTri, int TriCount, int FirstVert, int VertCount)>();
            {
                // Strips are filled greedily. For each triangle, nextVert rises to one past its
                // largest index. A triangle is moved to the next strip if that would make the
                // current strip introduce more than 65535 vertices. Triangles may still refer back
                // to vertices from earlier strips.
                int tri = 0, nextVert = 0, triCount = indices.Length / 3;
                // The strips.Count == 0 test guarantees at least one strip even when there are no
                // triangles, so unreferenced vertices still have somewhere to go.
                while (tri < triCount || strips.Count == 0)
                {
                    int startTri = tri, startVert = nextVert;
                    while (tri < triCount && tri - startTri < 65535)
                    {
                        int newMax = nextVert;
                        for (int k = 0; k < 3; k++) newMax = Math.Max(newMax, indices[tri * 3 + k] + 1);
                        if (newMax - startVert > 65535) break;
                        nextVert = newMax;
                        tri++;
                    }
                    strips.Add((startTri, tri - startTri, startVert, nextVert - startVert));
                    if (tri >= triCount) break;
                }
                // The leftover, unreferenced vertices extend the last strip. If that would push
                // its count past 65535, they go into a new strip with no triangles instead.
                var last = strips[strips.Count - 1];
                int extra = n - nextVert;
                if (extra > 0)
                {
                    if (last.VertCount + extra > 65535) strips.Add((triCount, 0, nextVert, extra));
                    else strips[strips.Count - 1] = (last.FirstTri, last.TriCount, last.FirstVert, last.VertCount + extra);
                }
            }

            // Both values span all strips. decoded holds every index written so far, for the
            // repeat codes, and lastFaceIndex is the highest index seen so far.
            var decoded = new List<int>();
            int lastFaceIndex = -1;
            foreach (var strip in strips)
            {
                // A strip with neither vertices nor triangles, as in an empty mesh, is skipped and
                // writes nothing.
                if (strip.VertCount == 0)
                {
                    if (strip.TriCount == 0) continue;
                    throw new InvalidOperationException("a strip needs at least one vertex");
                }
                // The first vertex of a strip is written absolutely, and later vertices are deltas
                // from their predecessor.
                int v0 = strip.FirstVert;
                var uvPos = new int[uvCount];
                var uvPos2 = new int[uvCount];
                // First vertex.
                w.Bits(q[v0, 0], 16); w.Bits(q[v0, 1], 16); w.Bits(q[v0, 2], 16);
                // Normals, UVs and colours are looked up through order, because the input arrays
                // keep the original vertex numbering.
                WriteNormal(w, mesh.Normals, order[v0]);
                // Versions up to 5 repeat the UV channel count in every strip.
                if (kind <= 5) w.Bits(uvCount, 16);
                for (int c = 0; c < uvCount; c++)
                {
                    Vector2 uv = mesh.Uvs[c][order[v0]];
                    float d = 1 << planeBits;
                    uvPos[c] = Math.Max(0, (int)Math.Round((uv.x - uvOffX[c]) * d - 0.5f));
                    uvPos2[c] = Math.Max(0, (int)Math.Round((uv.y - uvOffY[c]) * d - 0.5f));
                    // Absolute UV values take 16 bits in version 0 and 24 bits in later versions.
                    int bits = kind < 1 ? 16 : 24;
                    w.Bits(uvPos[c], bits); w.Bits(uvPos2[c], bits);
                }
                w.Bits(strip.VertCount, 16);
                w.Bits(strip.TriCount, 16);
                if (kind >= 5)
                {
                    // Versions 5 and up carry a per-strip colour flag. When colours are present,
                    // the next byte is 4 with alpha and 0 without, and WriteColor then emits four
                    // or three bytes.
                    w.Bits(hasColor ? 1 : 0, 8);
                    if (hasColor)
                    {
                        w.Bits(hasAlpha ? 4 : 0, 8);
                        WriteColor(w, mesh.Colors[order[v0]], hasAlpha);
                    }
                }
                // Other vertices.
                for (int v = v0 + 1; v < v0 + strip.VertCount; v++)
                {
                    for (int a = 0; a < 3; a++)
                    {
                        // A delta in -127..127 is stored as delta + 127. For example, going from
                        // 1000 to 1010 stores 137. Otherwise 255 is written as an escape, followed
                        // by the absolute 16-bit value.
                        int delta = q[v, a] - q[v - 1, a];
                        if (delta >= -127 && delta <= 127) w.Bits(delta + 127, 8);
                        else { w.Bits(255, 8); w.Bits(q[v, a], 16); }
                    }
                    WriteNormal(w, mesh.Normals, order[v]);
                    for (int c = 0; c < uvCount; c++)
                    {
                        Vector2 uv = mesh.Uvs[c][order[v]];
                        float d = 1 << planeBits;
                        int nx = Math.Max(0, (int)Math.Round((uv.x - uvOffX[c]) * d - 0.5f));
                        int ny = Math.Max(0, (int)Math.Round((uv.y - uvOffY[c]) * d - 0.5f));
                        // The running UV values are updated by WriteUvDelta, so each delta is
                        // taken against the previous vertex of the same strip.
                        WriteUvDelta(w, ref uvPos[c], nx, kind);
                        WriteUvDelta(w, ref uvPos2[c], ny, kind);
                    }
                    if (hasColor) WriteColor(w, mesh.Colors[order[v]], hasAlpha);
                }
                // Indices.
                for (int i = strip.FirstTri * 3; i < (strip.FirstTri + strip.TriCount) * 3; i++)
                {
                    // Index codes work as follows. A 0 bit means the next new vertex. The prefix 1
                    // plus two bits means a repeat of the index one, two or three places back. The
                    // code 1, 11 means a back-reference of lastFaceIndex - idx in 5 bits, or the
                    // escape 31 followed by 16 bits. For example, with lastFaceIndex 10 and idx 3
                    // not among the last three, the bits are 1, 11, 00111.
                    int idx = indices[i];
                    int cnt = decoded.Count;
                    if (idx == lastFaceIndex + 1) { w.Bits(0, 1); lastFaceIndex++; }
                    else if (idx > lastFaceIndex) throw new InvalidOperationException("index out of first-use order");
                    else if (cnt >= 1 && decoded[cnt - 1] == idx) { w.Bits(1, 1); w.Bits(0, 2); }
                    else if (cnt >= 2 && decoded[cnt - 2] == idx) { w.Bits(1, 1); w.Bits(1, 2); }
                    else if (cnt >= 3 && decoded[cnt - 3] == idx) { w.Bits(1, 1); w.Bits(2, 2); }
                    else
                    {
                        int delta = lastFaceIndex - idx;
                        w.Bits(1, 1); w.Bits(3, 2);
                        if (delta < 31) w.Bits(delta, 5);
                        else
                        {
                            if (delta > 65535) throw new InvalidOperationException("back-reference longer than 65535");
                            w.Bits(31, 5); w.Bits(delta, 16);
                        }
                    }
                    decoded.Add(idx);
                }
                // Every strip starts on a byte boundary. Padding bits stay zero.
                w.Align();
            }
            return w.ToArray();
        }

        /// <summary>
        /// Returns float.MaxValue for an empty array. It is only called when there is at least one
        /// UV channel.
        /// </summary>
        private static float Min(float[] values)
        {
            float m = float.MaxValue;
            foreach (float v in values) m = Math.Min(m, v);
            return m;
        }

        /// <summary>
        /// In both branches, previous becomes the new value, so the next delta is measured from it.
        /// The escape repeats the absolute value at the same width as the strip's first UV.
        /// </summary>
        private static void WriteUvDelta(BitWriter w, ref int previous, int value, int kind)
        {
            int delta = value - previous;
            if (delta >= -127 && delta <= 127) w.Bits(delta + 127, 8);
            else { w.Bits(255, 8); w.Bits(value, kind < 1 ? 16 : 24); }
            previous = value;
        }

        private static void WriteColor(BitWriter w, Color c, bool alpha)
        {
            w.Bits(Fixed8(c.r), 8); w.Bits(Fixed8(c.g), 8); w.Bits(Fixed8(c.b), 8);
            if (alpha) w.Bits(Fixed8(c.a), 8);
        }

        /// <summary>
        /// Clamps to 0..1 and scales to 0..255. For example, 0.5 gives 127.5, which rounds to 128.
        /// </summary>
        private static int Fixed8(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        /// <summary>Octahedral normal, 8 bits per component, in file space (x negated).</summary>
        private static void WriteNormal(BitWriter w, Vector3[] normals, int vertex)
        {
            // Each normal is projected onto the octahedron by dividing by |x| + |y| + |z|. A zero
            // normal falls back to +z.
            Vector3 n = normals != null ? normals[vertex] : new Vector3(0, 0, 1);
            float x = -n.x, y = n.y, z = n.z;
            float l1 = Math.Abs(x) + Math.Abs(y) + Math.Abs(z);
            if (l1 <= 0f) { x = 0; y = 0; z = 1; l1 = 1; }
            x /= l1; y /= l1; z /= l1;
            // A normal in the lower hemisphere is folded into the outer triangles of the square.
            // For example, (0, 0, -1) becomes (1, 1) and is written as 255, 255. Straight up, (0,
            // 0, 1), is written as 128, 128.
            if (z < 0f)
            {
                float fx = (1 - Math.Abs(y)) * (x >= 0 ? 1f : -1f);
                float fy = (1 - Math.Abs(x)) * (y >= 0 ? 1f : -1f);
                x = fx; y = fy;
            }
            w.Bits(Fixed8(x * 0.5f + 0.5f), 8);
            w.Bits(Fixed8(y * 0.5f + 0.5f), 8);
        }

        /// <summary>
        /// Map and UV-set indices are written plus one, so -1 (none) becomes 0. Any value below -1
        /// or above 254 makes BitWriter throw.
        /// </summary>
        private static void WriteMaterial(BitWriter w, Valsafen.XrgcMaterial m, int kind)
        {
            w.Bits(Fixed8(m.albedo.x), 8); w.Bits(Fixed8(m.albedo.y), 8); w.Bits(Fixed8(m.albedo.z), 8); w.Bits(Fixed8(m.albedo.w), 8);
            w.Bits(m.albedoMap + 1, 8); w.Bits(m.albedoUvs + 1, 8);
            w.Bits(Fixed8(m.emissiveScale.x), 8); w.Bits(Fixed8(m.emissiveScale.y), 8); w.Bits(Fixed8(m.emissiveScale.z), 8);
            w.Bits(m.emissiveMap + 1, 8); w.Bits(m.emissiveUvs + 1, 8);
            w.Bits(Fixed8(m.metalness), 8); w.Bits(Fixed8(m.roughness), 8);
            w.Bits(m.metalRoughnessMap + 1, 8); w.Bits(m.metalRoughnessUvs + 1, 8);
            w.Bits(Fixed8(m.normalScale), 8); w.Bits(m.normalMap + 1, 8); w.Bits(m.normalUvs + 1, 8);
            w.Bits(Fixed8(m.occlusionScale), 8); w.Bits(m.occlusionMap + 1, 8); w.Bits(m.occlusionUvs + 1, 8);
            if (kind >= 2)
            {
                // ModelLoader reads these two raw (no -1 shift).
                w.Bits(Math.Max(0, m.lightMap), 8); w.Bits(Math.Max(0, m.lightUvs), 8);
                w.Bits(m.lightMapRGBM ? 1 : 0, 8);
            }
            // alphaMode goes out unchanged and must fit in 0..255.
            w.Bits(m.alphaMode, 8);
            if (kind >= 3) w.Bits(m.doubleSided ? 1 : 0, 8);
        }

        // ---------------------------------------------------------------- chunks

        private static void WriteChunk(Stream output, int type, byte[] body)
        {
            // The size counts the 8-byte header. For example, a 100-byte body gives 108, written
            // as 00 00 00 6C. The type follows as two bytes and the chunk version 1 as 00 01.
            uint size = (uint)(body.Length + 8);
            output.WriteByte((byte)(size >> 24)); output.WriteByte((byte)(size >> 16));
            output.WriteByte((byte)(size >> 8)); output.WriteByte((byte)size);
            output.WriteByte((byte)(type >> 8)); output.WriteByte((byte)type);
            output.WriteByte(0); output.WriteByte(1);
            output.Write(body, 0, body.Length);
        }

        private static void WriteBigEndian(Stream s, long value, int bytes)
        {
            // Writes the low bytes of value, most significant first.
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(value >> (8 * i)));
        }

        /// <summary>Runs of equal entries: 4 indices (2 bytes each) and a 2-byte vertex count.</summary>
        private static byte[] EncodeBoneIndices(BoneWeight[] weights, int[] order)
        {
            var s = new MemoryStream();
            // Both bytes hold 2, matching the 2-byte values and 2-byte run counts that follow.
            s.WriteByte(2); s.WriteByte(2);
            // Entries are visited in the new vertex order, so BoneWeights needs one entry for each
            // original vertex.
            WriteRuns(s, order.Length, i =>
            {
                BoneWeight b = weights[order[i]];
                return new long[] { b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3 };
            }, 2);
            return s.ToArray();
        }

        /// <summary>Runs of equal entries: 4 weights (2 bytes each, 0..65535) and a 2-byte count.</summary>
        private static byte[] EncodeBoneWeights(BoneWeight[] weights, int[] order)
        {
            var s = new MemoryStream();
            s.WriteByte(2); s.WriteByte(2);
            WriteRuns(s, order.Length, i =>
            {
                BoneWeight b = weights[order[i]];
                return new long[] { W16(b.weight0), W16(b.weight1), W16(b.weight2), W16(b.weight3) };
            }, 2);
            return s.ToArray();
        }

        /// <summary>
        /// For example, a weight of 0.5 gives 32767.5, which rounds to 32768. Weights outside 0..1
        /// are clamped first.
        /// </summary>
        private static long W16(float w) => (long)Math.Round(Math.Clamp(w, 0f, 1f) * 65535f);

        /// <summary>
        /// Runs of identical entries are collapsed. For example, A, A, A, B is written as A with
        /// count 3, then B with count 1. Runs are capped at 65535 so the count fits in two bytes,
        /// and a count of zero writes nothing. The entry callback builds a new array on every call.
        /// </summary>
        private static void WriteRuns(Stream s, int count, Func<int, long[]> entry, int valueBytes)
        {
            int i = 0;
            while (i < count)
            {
                long[] e = entry(i);
                int run = 1;
                while (i + run < count && run < 65535 && SameEntry(e, entry(i + run))) run++;
                foreach (long v in e) WriteBigEndian(s, v, valueBytes);
                WriteBigEndian(s, run, 2);
                i += run;
            }
        }

        /// <summary>
        /// Assumes both entries have the same length.
        /// </summary>
        private static bool SameEntry(long[] a, long[] b)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Position offsets quantized to 16 bits inside each target's own bounds (file space),
        /// delta-coded like the vertex stream; normal offsets as three little-endian floats.
        /// </summary>
        private static byte[] EncodeMorphTargets(List<(string Name, Vector3[] DeltaPositions, Vector3[] DeltaNormals)> shapes, int[] order)
        {
            // After the three 8-bit fields of 16, the shape count is a 16-bit field, so more than
            // 65535 shapes throws.
            var w = new BitWriter();
            w.Bits(16, 8); w.Bits(16, 8); w.Bits(16, 8);
            w.Bits(shapes.Count, 16);
            const int qmax = 65535;
            foreach (var shape in shapes)
            {
                // Each target is coded over every vertex in the new order, without strips.
                // DeltaPositions, and DeltaNormals when present, need one entry per vertex.
                int n = order.Length;
                var p = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    Vector3 d = shape.DeltaPositions[order[i]];
                    p[i] = new Vector3(-d.x, d.y, d.z);
                }
                // Flag 0x1 announces a name and 0x4 announces normal offsets.
                int flags = (shape.Name != null ? 0x1 : 0) | (shape.DeltaNormals != null ? 0x4 : 0);
                w.Bits(flags, 8);
                if (shape.Name != null)
                {
                    // Names are written as UTF-8 bytes followed by a terminating zero byte.
                    foreach (byte b in System.Text.Encoding.UTF8.GetBytes(shape.Name)) w.Bits(b, 8);
                    w.Bits(0, 8);
                }
                Vector3 min = n > 0 ? p[0] : Vector3.zero, max = min;
                for (int i = 1; i < n; i++)
                {
                    min = new Vector3(Math.Min(min.x, p[i].x), Math.Min(min.y, p[i].y), Math.Min(min.z, p[i].z));
                    max = new Vector3(Math.Max(max.x, p[i].x), Math.Max(max.y, p[i].y), Math.Max(max.z, p[i].z));
                }
                // Read back as v = min + q / 65535 * (max - min), then x negated.
                w.Float(min.x); w.Float(max.x); w.Float(min.y); w.Float(max.y); w.Float(min.z); w.Float(max.z);
                // Only the first vertex of each target is written absolutely. Every later vertex
                // uses the same delta-and-escape code as the vertex stream.
                int[] prev = null;
                for (int i = 0; i < n; i++)
                {
                    var cur = new int[3];
                    for (int a = 0; a < 3; a++)
                    {
                        float lo = a == 0 ? min.x : a == 1 ? min.y : min.z;
                        float hi = a == 0 ? max.x : a == 1 ? max.y : max.z;
                        float v = a == 0 ? p[i].x : a == 1 ? p[i].y : p[i].z;
                        cur[a] = hi > lo ? (int)Math.Round((v - lo) / (hi - lo) * qmax) : 0;
                    }
                    if (prev == null) { w.Bits(cur[0], 16); w.Bits(cur[1], 16); w.Bits(cur[2], 16); }
                    else
                    {
                        for (int a = 0; a < 3; a++)
                        {
                            int delta = cur[a] - prev[a];
                            if (delta >= -127 && delta <= 127) w.Bits(delta + 127, 8);
                            else { w.Bits(255, 8); w.Bits(cur[a], 16); }
                        }
                    }
                    prev = cur;
                }
                // Every field in this chunk is a multiple of eight bits, so these floats land on
                // byte boundaries.
                if (shape.DeltaNormals != null)
                {
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 d = shape.DeltaNormals[order[i]];
                        w.Float(-d.x); w.Float(d.y); w.Float(d.z);
                    }
                }
            }
            w.Align();
            return w.ToArray();
        }

        private static void WriteAscii(Stream s, string text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>MSB-first bit writer, the order ModelLoader's bits() reads.</summary>
        private sealed class BitWriter
        {
            /// <summary>
            /// Bytes are allocated only as bits arrive, so a partly filled last byte is kept and
            /// its low bits stay zero.
            /// </summary>
            private readonly List<byte> bytes = new List<byte>();
            private int bitPos; // bits used in the last byte (0 = byte boundary)

            /// <summary>
            /// Values are checked against the field width, then written most significant bit first.
            /// For example, Bits(5, 3) on an empty writer produces the byte 0xA0 and leaves bitPos
            /// at 3.
            /// </summary>
            public void Bits(int value, int count)
            {
                if (count < 32 && (value < 0 || value >= (1 << count)))
                    throw new ArgumentOutOfRangeException(nameof(value), value + " does not fit in " + count + " bits");
                for (int i = count - 1; i >= 0; i--)
                {
                    if (bitPos == 0) bytes.Add(0);
                    int bit = (value >> i) & 1;
                    bytes[bytes.Count - 1] |= (byte)(bit << (7 - bitPos));
                    // bitPos wraps to 0 after the eighth bit, so the next bit opens a new byte.
                    bitPos = (bitPos + 1) & 7;
                }
            }

            /// <summary>Four bytes in little-endian order, as ReadSingle reads them.</summary>
            public void Float(float value)
            {
                // Each byte goes through Bits, so a float written after an odd number of bits
                // straddles byte boundaries.
                foreach (byte b in BitConverter.GetBytes(value)) Bits(b, 8);
            }

            /// <summary>
            /// Only the position is reset. The next Bits call starts a fresh byte, and the unused
            /// bits of the current byte remain zero.
            /// </summary>
            public void Align() { bitPos = 0; }

            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
