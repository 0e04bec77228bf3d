/*
 * Decodes a bit-packed binary mesh format into a MeshData. Load recognises the file by its leading
 * bytes and version. Versions below 7 are decoded as one geometry stream covering the rest of the
 * data. Later versions are walked as size-prefixed chunks, and readChunk sends geometry,
 * bone-index, bone-weight and morph-target chunks to their own readers. The stream readers share
 * one bit cursor passed by ref and read most-significant bit first through bits, while chunk
 * headers and skin tables use byte offsets with big-endian reads. The geometry chunk must come
 * before morph targets, because its returned vertex count sizes each blend shape; the two skin
 * chunks fill different fields of the same BoneWeights list, and X is mirrored with triangle
 * winding swapped on the way into Unity types.
 */
using App.Materials;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Valsafen;
using Strings;

namespace ModelFormat
{
	internal class ModelLoader
	{
		/// <summary>
		/// Byte length of a chunk header as readHeader lays it out: 4 bytes size, 2 type, 2
		/// version. A chunk's payload starts this many bytes after its first byte, and any chunk
		/// whose Size is below it ends the chunk walk in Load.
		/// </summary>
		private const int HeaderSize = 8;

		internal enum HeaderKind : ushort
		{
			Standard = 1,
		}

		internal enum SkinHeaderKind : ushort
		{
			Standard = 1,
		}

		/// <summary>
		/// Chunk kinds that readChunk dispatches on; Reserved and any other value have no decoder,
		/// so Load steps over them using their Size.
		/// </summary>
		internal enum ChunkType : ushort
		{
			Generic = 1,
			BoneIndices = 10,
			BoneWeights = 11,
			Reserved = 12,
			MorphTargets = 13,
		}

		internal enum MorphHeaderKind : ushort
		{
			Standard = 1,
		}

		internal enum ExtraHeaderKind : ushort
		{
			Standard = 1,
		}

		internal struct ChunkHeader
		{
			// Size of chunk includes header.
			// Next chunk begins 'Size' bytes after start of this chunk.
			public uint Size;
			/// <summary>
			/// Compared against ChunkType values. The skin, weight and morph readers decode only
			/// when Version is 1; the Generic branch ignores it.
			/// </summary>
			public ushort Type;
			public ushort Version;
		}

		/// <summary>
		/// Three ints addressed by index 0 to 2, used both for per-axis quantized coordinates and
		/// for per-axis bit counts; any other index throws.
		/// </summary>
		internal struct PackedVector3
		{
			private int x;
			private int y;
			private int z;

			public PackedVector3(int x, int y, int z)
			{
				this.x = x;
				this.y = y;
				this.z = z;
			}

			public int this[int index]
			{
				get
				{
					switch (index)
					{
						case 0:
							return x;
						case 1:
							return y;
						case 2:
							return z;
						default:
							throw new Exception(StringTable.Text727());
					}
				}
				set
				{
					switch (index)
					{
						case 0:
							x = value;
							return;
						case 1:
							y = value;
							return;
						case 2:
							z = value;
							return;
						default:
							throw new Exception(StringTable.Text727());
					}
				}
			}
		}

		// IO

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static int bits(ref int pos, int count, byte[] data) 
		{ 
			// Reads count bits starting at bit offset pos, most significant first, and advances
			// pos by count. The first byte is masked to the bits after skip, later bytes are
			// appended whole, and the surplus low bits of the last byte are shifted away. Example:
			// pos 5, count 6 gives skip 5, end 11, byteCount 2, shift 5, so the result is the low
			// 3 bits of byte 0 followed by the top 3 bits of byte 1, and pos becomes 11.
			var firstByte = pos/8;
			var skip = pos-firstByte*8;
			var end = skip + count;
			var byteCount = (end + 7)/8;
			var shift = 8*byteCount - end;
			var value = data[firstByte] & (255 >> skip);

			for (var c = 1; c < byteCount; c++) 
			{    
				value <<= 8;
				value |= data[firstByte + c];
			}    

			value >>= shift;
			pos = pos + count;
			return value;
		}

		/// <summary>
		/// Combines count bytes from offset into an unsigned big-endian value; count 0 yields 0,
		/// and bytes 0x01, 0x02 give 258.
		/// </summary>
		private static ulong readBigEndian(byte[] data, ulong offset, ulong count)
		{
			var ret = 0UL;
			for(var i = 0UL; i < count; ++i)
			{
				ret = ret << 8;
				ret += data[offset + i];
			}
			return ret;
		}

		/// <summary>
		/// Reads the eight header bytes at a byte offset in the order size, type, version, all
		/// big-endian.
		/// </summary>
		private static ChunkHeader readHeader(byte[] array, ulong offset)
		{
			return new ChunkHeader
			{
				Size = (uint)readBigEndian(array, offset, 4),
				Type = (ushort)readBigEndian(array, offset + 4, 2),
				Version = (ushort)readBigEndian(array, offset + 6, 2),
			};
		}

		/// <summary>
		/// Maps an unsigned count-bit field onto 0..1 by dividing by 2^count − 1; with 8 bits, 0
		/// gives 0, 255 gives 1 and 128 gives about 0.502.
		/// </summary>
		private static float ReadFixed(ref int pos, int count, byte[] data)	
		{	
			return (float)ModelLoader.bits(ref pos, count, data) / ((1 << count) - 1);	
		}	

		private static int readUShort( ref int pos, byte[] data)
		{
			return ModelLoader.bits(ref pos, 16, data);
		}

		/// <summary>
		/// Pulls four bytes through bits, so the float may start at any bit position. The bytes go
		/// to BitConverter in stream order, so they are interpreted in the host's byte order.
		/// </summary>
		private static float ReadSingle(ref int pos, byte[] data)
		{
			byte[] v = new byte[4];

			for (int i = 0; i < 4; ++i)
			{
				v[i] = (byte)ModelLoader.bits(ref pos, 8, data);
			}

			return BitConverter.ToSingle(v, 0);
		}

		private static float readFixed8( ref int pos, byte[] data)
		{
			return ReadFixed(ref pos, 8, data);
		}

		/// <summary>
		/// Zero counts as positive, so the folding in INV_OCT_WRAP never multiplies a component by
		/// zero.
		/// </summary>
		private static float signNotZero(float value)
		{
			return value >= 0 ? 1.0f : -1.0f;
		}

		/// <summary>
		/// Reads a NUL-terminated UTF-8 string starting at the byte that contains pos. The cursor
		/// advances by whole bytes past the terminator, which is consumed but not returned.
		/// </summary>
		private static string readString( ref int pos, byte[] data)
		{
			var start = pos / 8;

			var end = start;
			while(data[end] != 0) { ++end; }

			pos = pos + (end + 1 - start) * 8;
			return Encoding.UTF8.GetString(data, start, end - start);
		}

		/// <summary>
		/// Three 8-bit per-axis bit counts for quantized positions.
		/// </summary>
		private static PackedVector3 valsafen3_stream_reader(ref int pos, byte[] data)
		{
			PackedVector3 r = new PackedVector3();
			for (int i = 0; i < 3; i++)
			{
				r[i] = ModelLoader.bits(ref pos, 8, data);
			}
			return r;
		}

		/// <summary>
		/// Turns each bit count n into the step 1/(2^n − 1), so a full-scale n-bit value times the
		/// step is exactly 1; the default of 11 bits gives 1/2047.
		/// </summary>
		private static Vector3 valsafen3_stream_dequant(PackedVector3 coeff)
		{
			var quant = new Vector3();
			for (int i = 0; i < 3; i++)
			{
				quant[i] = 1.0f / ((1 << coeff[i]) - 1);
			}
			return quant;
		}

		/// <summary>
		/// Six floats in the order minX, maxX, minY, maxY, minZ, maxZ.
		/// </summary>
		private static BoundingBox valsafen3_bounds_reader(ref int pos, byte[] data)
		{
			BoundingBox ret = new BoundingBox();
			ret.minX = ReadSingle(ref pos, data);
			ret.maxX = ReadSingle(ref pos, data);
			ret.minY = ReadSingle(ref pos, data);
			ret.maxY = ReadSingle(ref pos, data);
			ret.minZ = ReadSingle(ref pos, data);
			ret.maxZ = ReadSingle(ref pos, data);
			return ret;
		}

		/// <summary>
		/// Absolute quantized position: three 16-bit values.
		/// </summary>
		private static PackedVector3 readQuantizedPosition( ref int pos, byte[] data)
		{
			PackedVector3 r = new PackedVector3();
			for (int i = 0; i < 3; i++)
			{
				r[i] = ModelLoader.bits(ref pos, 16, data);
			}
			return r;
		}

		/// <summary>
		/// One code byte per component. Values 0 to 254 mean predi + byte − 127, a change of −127
		/// to +127; 255 escapes to an absolute 16-bit value that follows. Example: predi 1000 with
		/// byte 130 gives 1003, while byte 255 followed by 5000 gives 5000.
		/// </summary>
		private static int valsafen3_read_stream_delta( ref int pos, byte[] data, int predi)
		{
			int delta = ModelLoader.bits(ref pos, 8, data);
			return delta < 255 ? predi + delta - 127 : ModelLoader.bits(ref pos, 16, data);
		}

		/// <summary>
		/// Each axis is predicted from the previous vertex's value, so vertices must be decoded
		/// strictly in stream order.
		/// </summary>
		private static PackedVector3 readQuantizedPositionDelta(ref int pos, byte[] data, PackedVector3 lastPos)
		{
			PackedVector3 s = new PackedVector3();
			for (int i = 0; i < 3; i++)
			{
				s[i] = ModelLoader.valsafen3_read_stream_delta(ref pos, data, lastPos[i]);
			}
			return s;
		}

		/// <summary>
		/// Octahedral normal decoding. Inputs in 0..1 are stretched to −1..1; points outside the
		/// diamond |x| + |y| ≤ 1 are folded back and given a negative z. The result is normalized
		/// and X is negated to match the mirrored positions. Example: (0.5, 0.5) gives (0, 0, 1),
		/// and (1, 0.5) gives x 1, y 0, z 0, returned as (−1, 0, 0).
		/// </summary>
		private static Vector3 INV_OCT_WRAP(float x, float y) 
		{
			float normalX = x * 2 - 1;
			float normalY = y * 2 - 1;

			float vx = normalX;
			float vy = normalY;

			bool lowerHemisphere = (Mathf.Abs(normalX) + Mathf.Abs(normalY)) > 1;
			if(lowerHemisphere)
			{
				vx = (1-Mathf.Abs(normalY)) * ModelLoader.signNotZero(normalX);
				vy = (1-Mathf.Abs(normalX)) * ModelLoader.signNotZero(normalY);
			}

			float vz = (1-Mathf.Abs(vx)-Mathf.Abs(vy))*(lowerHemisphere ? -1 : 1); 
			float vl = Mathf.Sqrt(vx*vx + vy*vy + vz*vz);
			vx /= vl; vy /= vl; vz /= vl;
			return new Vector3(-vx, vy, vz);
		}

		/// <summary>
		/// Two 8-bit fixed-point coordinates, so each normal costs 16 bits.
		/// </summary>
		private static Vector3 readUVNormal( ref int pos, byte[] data)
		{
			var uvy = ModelLoader.ReadFixed(ref pos, 8, data);
			var uvz = ModelLoader.ReadFixed(ref pos, 8, data);
			return ModelLoader.INV_OCT_WRAP(uvy, uvz);
		}

		/// <summary>
		/// Uncompressed normal as three floats with X negated; morph targets use it.
		/// </summary>
		private static Vector3 readNormal(ref int pos, byte[] data)
		{
			var nx = ReadSingle(ref pos, data);
			var ny = ReadSingle(ref pos, data);
			var nz = ReadSingle(ref pos, data);
			return new Vector3(-nx, ny, nz);
		}

		/// <summary>
		/// Appends the dequantized x, y, z to a flat list without mirroring; valsafen3_read negates
		/// X later, when it builds the Vector3 array. Example: min 0, max 2, value 2047 with step
		/// 1/2047 gives 2.
		/// </summary>
		private static void valsafen3_genpos(List<float> verts, PackedVector3 pos, Vector3 quant, BoundingBox bounds) 
		{
			for(var i = 0; i < 3; i++)
			{
				verts.Add(bounds.getMin(i) + pos[i] * quant[i] * (bounds.getMax(i) - bounds.getMin(i)));
			}
		}	

		/// <summary>
		/// Same mapping as valsafen3_genpos, but it negates X at once because morph-target
		/// positions go straight into Vector3 arrays.
		/// </summary>
		private static Vector3 valsafen3_dequant(PackedVector3 pos, Vector3 quant, BoundingBox bounds)
		{
			var v = new Vector3();
			for (var i = 0; i < 3; i++)
			{
				var f = i == 0 ? -1.0f : 1.0f;
				v[i] = f * (bounds.getMin(i) + pos[i] * quant[i] * (bounds.getMax(i) - bounds.getMin(i)));
			}
			return v;
		}

		/// <summary>
		/// True only when every bit of flag is set in flags.
		/// </summary>
		private static bool hasFlag(int flags, int flag)
		{
			return (flags & flag) == flag;
		}

		/// <summary>
		/// Decodes one geometry stream of size bytes starting at byte start into mesh, and returns
		/// the total vertex count across all parts, or 0 for null or empty data. The header layout
		/// depends on version. A negative version skips the bounds and uses overrideBounds.
		/// Versions 1 to 5 carry one UV offset pair, versions 6 and above carry per-channel UV
		/// parameters and plane sizes, and versions below 4 carry an inline material. The body is a
		/// run of byte-aligned parts, each holding delta-coded vertices followed by triangle
		/// indices.
		/// </summary>
		private static int valsafen3_read(byte[] data,
		          ulong start,
		          ulong size, 
		          MeshData mesh, 
		          int version, 
		          BoundingBox overrideBounds )
		{
			if ( data == null || data.Length == 0)
			{
				return 0;
			}

			List<float> verts = new List<float>();
			List<Vector3> normals = new List<Vector3>();
			List<List<float>> uvs = new List<List<float>>();
			List<int> indices = new List<int>();
			List<Color> colors = new List<Color>();

			// Cursor and end are bit positions, that is, byte offsets times 8.
			int pos = (int)start * 8;
			// Shared by every part, so index numbering continues across parts and matches the
			// single flat vertex list; the first new-vertex code yields 0.
			int lastVertexIndex = -1;
			int dataend = (int)(start + size) * 8;

			// Only a negative version keeps overrideBounds. Any version of 0 or above reads bounds
			// from the stream, including chunked files, where readChunk passes an empty box.
			BoundingBox bounds = overrideBounds;
			if (version >= 0)
			{
				bounds = ModelLoader.valsafen3_bounds_reader(ref pos, data);
			}

			float uvOffsetX = 0f;
			float uvOffsetY = 0f;
			int num_uvs = 0;
			List<float> uvOffsetsX = new List<float>();
			List<float> uvScalesX = new List<float>();
			List<float> uvOffsetsY = new List<float>();
			List<float> uvScalesY = new List<float>();

			// Versions 1 to 5 read four floats, keeping the first and third as the U and V
			// offsets. Version 0 reads none and leaves both offsets at 0.
			if (version >= 1 && version < 6)
			{
				uvOffsetX = ModelLoader.ReadSingle(ref pos, data);
				ModelLoader.ReadSingle(ref pos, data);
				uvOffsetY = ModelLoader.ReadSingle(ref pos, data);
				ModelLoader.ReadSingle(ref pos, data);
			}
			else if (version >= 6)
			{
				// Version 6 and above: a 16-bit channel count, then per channel four floats in the
				// order offset U, scale U, offset V, scale V. Earlier versions read the channel
				// count in each part instead.
				num_uvs = ModelLoader.bits(ref pos, 16, data);
				for (int i = 0; i < num_uvs; i++)
				{
					uvOffsetsX.Add(ModelLoader.ReadSingle(ref pos, data));
					uvScalesX.Add(ModelLoader.ReadSingle(ref pos, data));
					uvOffsetsY.Add(ModelLoader.ReadSingle(ref pos, data));
					uvScalesY.Add(ModelLoader.ReadSingle(ref pos, data));
				}
			}

			// Bit counts per axis: 11 each unless version 3 or above stores them.
			PackedVector3 pos_quant = new PackedVector3(11, 11, 11);
			if (version >= 3)
			{
				pos_quant = ModelLoader.valsafen3_stream_reader(ref pos, data);
			}

			Vector3 posQuant = ModelLoader.valsafen3_stream_dequant(pos_quant);

			// Log2 of the UV grid size. A UV index i maps to offset + (i + 0.5) / 2^size, the
			// centre of a cell. Example: size 11 and index 0 give 0.5/2048, about 0.000244.
			int plane_xsize = 11;
			int plane_ysize = 11;
			if (version >= 6)
			{
				plane_xsize = ModelLoader.bits(ref pos, 8, data);
				plane_ysize = ModelLoader.bits(ref pos, 8, data);
			}

			// Only versions below 4 carry an inline material; for any other version mesh.Material
			// ends up null.
			XrgcMaterial material = null;
			if (version < 4)
			{
				material = new XrgcMaterial();
				material.albedo = new Vector4
				{
					x = ModelLoader.readFixed8(ref pos, data),
					y = ModelLoader.readFixed8(ref pos, data),
					z = ModelLoader.readFixed8(ref pos, data),
					w = ModelLoader.readFixed8(ref pos, data),
				};
				// Map and UV-set indices are stored plus one, so a stored 0 becomes −1; the
				// light-map fields below are taken as stored.
				material.albedoMap = ModelLoader.bits(ref pos, 8, data) - 1;
				material.albedoUvs = ModelLoader.bits(ref pos, 8, data) - 1;
				material.emissiveScale = new Vector3
				{
					x = ModelLoader.readFixed8(ref pos, data),
					y = ModelLoader.readFixed8(ref pos, data),
					z = ModelLoader.readFixed8(ref pos, data),
				};
				material.emissiveMap = ModelLoader.bits(ref pos, 8, data) - 1;
				material.emissiveUvs = ModelLoader.bits(ref pos, 8, data) - 1;
				material.metalness = ModelLoader.readFixed8(ref pos, data);
				material.roughness = ModelLoader.readFixed8(ref pos, data);
				material.metalRoughnessMap = ModelLoader.bits(ref pos, 8, data) - 1;
				material.metalRoughnessUvs = ModelLoader.bits(ref pos, 8, data) - 1;
				material.normalScale = ModelLoader.readFixed8(ref pos, data);
				material.normalMap = ModelLoader.bits(ref pos, 8, data) - 1;
				material.normalUvs = ModelLoader.bits(ref pos, 8, data) - 1;
				material.occlusionScale = ModelLoader.readFixed8(ref pos, data);
				material.occlusionMap = ModelLoader.bits(ref pos, 8, data) - 1;
				material.occlusionUvs = ModelLoader.bits(ref pos, 8, data) - 1;

				// Light-map fields exist from version 2 and the double-sided flag from version 3,
				// while alphaMode is read in every version of this block.
				if (version >= 2)
				{
					material.lightMap = ModelLoader.bits(ref pos, 8, data);
					material.lightUvs = ModelLoader.bits(ref pos, 8, data);
					material.lightMapRGBM = ModelLoader.bits(ref pos, 8, data) > 0;
				}

				material.alphaMode = (byte)ModelLoader.bits(ref pos, 8, data);

				if (version >= 3)
				{
					material.doubleSided = ModelLoader.bits(ref pos, 8, data) != 0;
				}
			}

			// From version 5, has_color and hasAlpha are set afresh by each part.
			bool has_color = false;
			int vertsize = 0;

			// The decoder is stateful i.e.
			// although the stream is byte-by-byte read, all sub-byte reads
			// from the same byte retrieved so far are accounted for.

			while (pos < dataend)
			{
				// Start of a part: its first vertex is stored absolutely, and later ones as deltas
				// from the vertex before.
				var spos = ModelLoader.readQuantizedPosition(ref pos, data);
				ModelLoader.valsafen3_genpos(verts, spos, posQuant, bounds);
				normals.Add(ModelLoader.readUVNormal(ref pos, data));

				if (version <= 5)
				{
					num_uvs = ModelLoader.bits(ref pos, 16, data);
				}

				// Channel lists only grow, up to the largest channel count any part has used.
				while (uvs.Count < num_uvs)
				{
					uvs.Add(new List<float>());
				}

				var uvpos = new List<int>();
				var uvpos2 = new List<int>();

				// Starting UV indices are 16 bits wide in version 0 and 24 bits from version 1.
				for (int uvi = 0; uvi < num_uvs; ++uvi)
				{
					if (version < 1)
					{
						uvpos.Add(ModelLoader.readUShort(ref pos, data));
						uvpos2.Add(ModelLoader.readUShort(ref pos, data));
					}
					else
					{
						uvpos.Add(ModelLoader.bits(ref pos, 24, data));
						uvpos2.Add(ModelLoader.bits(ref pos, 24, data));
					}
				}

				// Both counts are 16-bit fields, so a part holds at most 65535 vertices and 65535
				// triangles.
				int num_vertices = ModelLoader.bits(ref pos, 16, data);
				vertsize += num_vertices;

				int num_triangles = ModelLoader.bits(ref pos, 16, data);
				bool hasAlpha = false;
				if (version >= 5)
				{
					// Version 5 and above: a colour flag byte. When it is set, a mode byte
					// follows, where 4 or more means an alpha channel, then the first vertex's
					// colour as 8-bit fixed-point components; a missing alpha becomes 1.
					has_color = ModelLoader.bits(ref pos, 8, data) > 0;
					if (has_color)
					{
						hasAlpha = ModelLoader.bits(ref pos, 8, data) >= 4;

						float r = ModelLoader.ReadFixed(ref pos, 8, data);
						float g = ModelLoader.ReadFixed(ref pos, 8, data);
						float b = ModelLoader.ReadFixed(ref pos, 8, data);
						float alpha = hasAlpha ? ModelLoader.ReadFixed(ref pos, 8, data) : 1.0f;
						colors.Add(new Color(r, g, b, alpha));
					}
				}

				// First one retrieved explicitly.

				if (version >= 6)
				{
					// Version 6 uses per-channel offsets, while earlier versions share one offset
					// pair across all channels.
					for (int a = 0; a < num_uvs; ++a)
					{
						uvs[a].Add(uvOffsetsX[a] + (uvpos[a] + 0.5f) / (1 << plane_xsize));
						uvs[a].Add(uvOffsetsY[a] + (uvpos2[a] + 0.5f) / (1 << plane_ysize));
					}
				}
				else
				{
					for (int a = 0; a < num_uvs; ++a)
					{
						uvs[a].Add(uvOffsetX + (uvpos[a] + 0.5f) / (1 << plane_xsize));
						uvs[a].Add(uvOffsetY + (uvpos2[a] + 0.5f) / (1 << plane_ysize));
					}
				}

				// Now we loop.

				for (int j = 1; j < num_vertices; ++j)
				{
					// Each further vertex is stored as position delta, normal, UV deltas, then
					// colour, in that order.
					spos = ModelLoader.readQuantizedPositionDelta(ref pos, data, spos);
					normals.Add(ModelLoader.readUVNormal(ref pos, data));

					for (int a = 0; a < num_uvs; ++a)
					{
						// UV deltas use the same code byte as positions: the byte minus 127 gives
						// −127 to +127, and 255 (delta 128) escapes to an absolute index of 16
						// bits in version 0 or 24 bits otherwise.
						var deltaCode = ModelLoader.bits(ref pos, 8, data) - 127;
						if (deltaCode == 128)
						{
							uvpos[a] = ModelLoader.bits(ref pos, version < 1 ? 16 : 24, data);
						}
						else
						{
							uvpos[a] = uvpos[a] + deltaCode;
						}

						var deltaCode2 = ModelLoader.bits(ref pos, 8, data) - 127;
						if (deltaCode2 == 128)
						{
							uvpos2[a] = ModelLoader.bits(ref pos, version < 1 ? 16 : 24, data);
						}
						else
						{
							uvpos2[a] = uvpos2[a] + deltaCode2;
						}
					}

					ModelLoader.valsafen3_genpos(verts, spos, posQuant, bounds);

					if (version >= 5 & has_color)
					{
						float r = ModelLoader.ReadFixed(ref pos, 8, data);
						float g = ModelLoader.ReadFixed(ref pos, 8, data);
						float b = ModelLoader.ReadFixed(ref pos, 8, data);
						float alpha = hasAlpha ? ModelLoader.ReadFixed(ref pos, 8, data) : 1.0f;
						colors.Add(new Color(r, g, b, alpha));
					}

					if (version >= 6)
					{
						for (int a = 0; a < num_uvs; ++a)
						{
							uvs[a].Add(uvOffsetsX[a] + (uvpos[a] + 0.5f) / (1 << plane_xsize));
							uvs[a].Add(uvOffsetsY[a] + (uvpos2[a] + 0.5f) / (1 << plane_ysize));
						}
					}
					else
					{
						for (int a = 0; a < num_uvs; ++a)
						{
							uvs[a].Add(uvOffsetX + (uvpos[a] + 0.5f) / (1 << plane_xsize));
							uvs[a].Add(uvOffsetY + (uvpos2[a] + 0.5f) / (1 << plane_ysize));
						}
					}
				}

				// Three indices per triangle. A 0 bit means the next new vertex. A 1 bit is
				// followed by a 2-bit code: 0, 1 or 2 repeat the index emitted 1, 2 or 3 places
				// back, and 3 takes a 5-bit back-reference from lastVertexIndex, with 31 escaping
				// to a 16-bit one. Example: the bits 1, 11, 00011 add lastVertexIndex − 3.
				for (int j = 0; j < num_triangles * 3; j++)
				{
					if (ModelLoader.bits(ref pos, 1, data) == 0)
					{
						lastVertexIndex += 1;
						indices.Add(lastVertexIndex);
					}
					else
					{
						var code = ModelLoader.bits(ref pos, 2, data);
						if (code == 0)
						{
							// Codes 0 to 2 need at least one, two or three indices already
							// emitted, possibly by an earlier part.
							indices.Add(indices[indices.Count - 1]);
						}
						else
						if (code == 1)
						{
							indices.Add(indices[indices.Count - 2]);
						}
						else
						if (code == 2)
						{
							indices.Add(indices[indices.Count - 3]);
						}
						else
						{
							var delta = ModelLoader.bits(ref pos, 5, data);
							if (delta < 31)
							{
								indices.Add(lastVertexIndex - delta);
							}
							else
							{
								var deltaFull = ModelLoader.bits(ref pos, 16, data);
								indices.Add(lastVertexIndex - deltaFull);
							}
						}
					}
				}//should start from a new byte
			    
				// Rounds up to the next byte so the following part starts on a byte boundary; pos
				// 1003 becomes 1008.
				if (pos % 8 != 0)
				{
					pos += 8 - (pos % 8);
				}
			}

			// Reverse all triangles for Unity coord sys!
			for (int i = 0; i < indices.Count; i += 3)
			{
				// Swapping the first two indices of each triangle reverses its winding, which
				// offsets the mirror from negating X on positions and normals.
				var t = indices[i];
				indices[i] = indices[i + 1];
				indices[i + 1] = t;
			}

			mesh.Material = material;
			mesh.Triangles = indices.ToArray();
			mesh.Normals = normals.ToArray();
			mesh.Bounds = bounds;

			// The flat list holds x, y, z triples; X is negated here to mirror into Unity space.
			mesh.Vertices = new Vector3[verts.Count / 3];
			for (int i = 0; i < mesh.Vertices.Length; ++i)
			{
				mesh.Vertices[i].x = -verts[3 * i];
				mesh.Vertices[i].y = verts[3 * i + 1];
				mesh.Vertices[i].z = verts[3 * i + 2];
			}

			// Each channel list holds u, v pairs, one pair for each vertex of the parts that used
			// that channel.
			mesh.UvChannels = new List<Vector2[]>();
			for (int i = 0; i < uvs.Count; ++i)
			{
				var channel = new Vector2[uvs[i].Count / 2];
				for (int j = 0; j < channel.Length; ++j)
				{
					channel[j].x = uvs[i][2 * j];
					channel[j].y = uvs[i][2 * j + 1];
				}
				mesh.UvChannels.Add(channel);
			}

			// Null rather than an empty array when no part carried colours.
			mesh.Colors = colors.Count > 0 ? colors.ToArray() : null;

			// Sum of num_vertices over all parts; readChunk keeps it as the vertex count for morph
			// targets.
			return vertsize;
		}

		/// <summary>
		/// Bone-index chunk. After the header, one byte gives the width of each bone index and one
		/// the width of the run length. Each entry is four big-endian indices plus a run length,
		/// and those indices go to that many consecutive vertices. Example: widths 1 and 2 give
		/// 6-byte entries, and indices 3, 4, 0, 0 with run 10 fill vertices 0 to 9.
		/// </summary>
		private static void valsafen3_sob9_read_skin(byte[] array, ulong chunkStartOffset, MeshData mesh)
		{
			var chunkHeader = readHeader(array, chunkStartOffset);

			if (chunkHeader.Type == (ushort)ChunkType.BoneIndices && chunkHeader.Size > HeaderSize && chunkHeader.Version == 1)
			{
				if (mesh.BoneWeights == null)
				{
					mesh.BoneWeights = new List<BoneWeight>(mesh.Vertices == null ? 0 : mesh.Vertices.Length);
				}

				ulong offset = HeaderSize;
				var weightCount = 0;
				ulong indexBytes = array[chunkStartOffset + offset++];
				ulong countBytes = array[chunkStartOffset + offset++];
				ulong entrySize = 4UL * indexBytes + countBytes;

				// A zero entry size would never advance offset, so it ends the loop.
				while (entrySize > 0 && offset < chunkHeader.Size)
				{
					var j0 = readBigEndian(array, chunkStartOffset + offset, indexBytes);
					var j1 = readBigEndian(array, chunkStartOffset + offset + indexBytes, indexBytes);
					var j2 = readBigEndian(array, chunkStartOffset + offset + 2UL * indexBytes, indexBytes);
					var j3 = readBigEndian(array, chunkStartOffset + offset + 3UL * indexBytes, indexBytes);
					var vertexCount = (int)readBigEndian(array, chunkStartOffset + offset + 4UL * indexBytes, countBytes);
					offset += 4UL * indexBytes + countBytes;

					for (int vertSub = 0; vertSub < vertexCount; ++vertSub)
					{
						// The list grows on demand, so this chunk and the weights chunk can arrive
						// in either order, each filling only its own fields of the same entries.
						while (weightCount >= mesh.BoneWeights.Count)
						{
							mesh.BoneWeights.Add(new BoneWeight());
						}

						// The entry is read out, changed and stored back, so the update sticks
						// even when BoneWeight is a struct.
						var bw = mesh.BoneWeights[weightCount];
						bw.boneIndex0 = (int)j0;
						bw.boneIndex1 = (int)j1;
						bw.boneIndex2 = (int)j2;
						bw.boneIndex3 = (int)j3;
						mesh.BoneWeights[weightCount++] = bw;
					}
				}
			}
		}

		/// <summary>
		/// Bone-weight chunk, laid out like the bone-index chunk but with four weights per run.
		/// Each raw weight is divided by 2^(8·width) − 1, so with width 1, 255 becomes 1 and 128
		/// about 0.502.
		/// </summary>
		private static void valsafen3_sob9_read_weights(byte[] array, ulong chunkStartOffset, MeshData mesh)
		{
			var chunkHeader = readHeader(array, chunkStartOffset);

			if (chunkHeader.Type == (ushort)ChunkType.BoneWeights && chunkHeader.Size > HeaderSize && chunkHeader.Version == 1)
			{
				ulong offset = HeaderSize;
				var weightCount = 0;
				ulong weightBytes = array[chunkStartOffset + offset++];
				ulong countBytes = array[chunkStartOffset + offset++];
				float scale = (1UL << (int)weightBytes * 8) - 1;
				ulong entrySize = 4UL * weightBytes + countBytes;

				if (mesh.BoneWeights == null)
				{
					mesh.BoneWeights = new List<BoneWeight>(mesh.Vertices == null ? 0 : mesh.Vertices.Length);
				}

				while (entrySize > 0 && offset < chunkHeader.Size)
				{
					var w0 = readBigEndian(array, chunkStartOffset + offset, weightBytes) / scale;
					var w1 = readBigEndian(array, chunkStartOffset + offset + weightBytes, weightBytes) / scale;
					var w2 = readBigEndian(array, chunkStartOffset + offset + 2UL * weightBytes, weightBytes) / scale;
					var w3 = readBigEndian(array, chunkStartOffset + offset + 3UL * weightBytes, weightBytes) / scale;
					var vertexCount = (int)readBigEndian(array, chunkStartOffset + offset + 4UL * weightBytes, countBytes);
					offset += 4UL * weightBytes + countBytes;

					for (int vertSub = 0; vertSub < vertexCount; ++vertSub)
					{
						while (weightCount >= mesh.BoneWeights.Count)
						{
							mesh.BoneWeights.Add(new BoneWeight());
						}

						var bw = mesh.BoneWeights[weightCount];
						bw.weight0 = w0;
						bw.weight1 = w1;
						bw.weight2 = w2;
						bw.weight3 = w3;
						mesh.BoneWeights[weightCount++] = bw;
					}
				}
			}
		}

		/// <summary>
		/// Morph-target chunk: per-axis bit counts, a 16-bit shape count, then per shape a flags
		/// byte (bit 0 name, bit 1 an extra 32 bits that are skipped, bit 2 normals). Then come an
		/// optional NUL-terminated name, the shape's own bounds, vertSize delta-coded positions and
		/// optional float normals. vertSize must be the count returned for the geometry chunk and
		/// must be at least 1, so that chunk has to be read first.
		/// </summary>
		private static void valsafen3_sob9_read_shape_data(byte[] array,
			ulong chunkStartOffset,
			int vertSize,
			MeshData mesh)
		{
			var chunkHeader = readHeader(array, chunkStartOffset);
			// Bit cursor into the payload that follows the 8-byte header.
			var pos = (int)(chunkStartOffset + HeaderSize) * 8;

			if (chunkHeader.Type == (ushort)ChunkType.MorphTargets && chunkHeader.Size > HeaderSize && chunkHeader.Version == 1)
			{
				var posQuant = valsafen3_stream_dequant(valsafen3_stream_reader(ref pos, array));

				var shapeCount = bits(ref pos, 16, array);

				List<MeshPart> shapeChunks = new List<MeshPart>();

				for (int i = 0; i < shapeCount; ++i)
				{
					var shapeChunk = new MeshPart();

					var flags = bits(ref pos, 8, array);

					var hasName = ModelLoader.hasFlag(flags, 0x1);
					var hasFlagCompressed = ModelLoader.hasFlag(flags, 0x2);
					var hasFlagNormals = ModelLoader.hasFlag(flags, 0x4);

					if (hasName)
					{
						shapeChunk.Name = readString(ref pos, array);
					}

					if (hasFlagCompressed)
					{
						pos += 32;
					}

					var shapeBounds = valsafen3_bounds_reader(ref pos, array);

					// Position, Normal
					shapeChunk.Positions = new Vector3[vertSize];

					var lastStream = readQuantizedPosition(ref pos, array);

					shapeChunk.Positions[0] = valsafen3_dequant(lastStream, posQuant, shapeBounds);

					for(var j = 1; j < vertSize; ++j)
					{
						lastStream = readQuantizedPositionDelta(ref pos, array, lastStream);
						shapeChunk.Positions[j] = valsafen3_dequant(lastStream, posQuant, shapeBounds);
					}

					if (hasFlagNormals)
					{
						shapeChunk.Normals = new Vector3[vertSize];
						for (int j = 0; j < vertSize; ++j)
						{
							shapeChunk.Normals[j] = readNormal(ref pos, array);
						}
					}

					shapeChunks.Add(shapeChunk);
				}

				// Assignment replaces any earlier list, so with several morph chunks only the last
				// one's shapes remain.
				mesh.BlendShapes = shapeChunks;
			}
		}

		/// <summary>
		/// Decodes one chunk by its type and returns the header so Load can advance by Size.
		/// vertSize is set by a geometry chunk and read by a morph-target chunk. A Size below
		/// HeaderSize returns before any decoding.
		/// </summary>
		private static ChunkHeader readChunk( byte[] array,
			ulong chunkStartOffset,
			MeshData mesh,
		    int version,
		    ref int vertSize)
		{
			var chunkHeader = readHeader(array, chunkStartOffset);

			if (chunkHeader.Size < HeaderSize)
			{
				return chunkHeader;
			}

			if (chunkHeader.Type == (ushort)ChunkType.Generic)
			{
				// The payload starts after the header and excludes it. Version is at least 7 here,
				// so every version-6-and-above branch applies and no inline material is read.
				vertSize = valsafen3_read(array, chunkStartOffset + HeaderSize, chunkHeader.Size - HeaderSize, mesh, version, new BoundingBox()); 
			}
			else if (chunkHeader.Type == (ushort)ChunkType.BoneIndices)
			{
				valsafen3_sob9_read_skin(array, chunkStartOffset, mesh);
			}
			else if (chunkHeader.Type == (ushort)ChunkType.BoneWeights)
			{
				valsafen3_sob9_read_weights(array, chunkStartOffset, mesh);
			}
			else if (chunkHeader.Type == (ushort)ChunkType.MorphTargets)
			{
				valsafen3_sob9_read_shape_data(array, chunkStartOffset, vertSize, mesh);
			}

			return chunkHeader;
		}

		/// <summary>
		/// Detects the file kind from its leading bytes. One four-character signature means version
		/// 0 with data after 4 bytes; a five-character signature is followed by a 3-byte big-endian
		/// version. Any other start leaves version −1, decoded from byte 0 with overrideBounds.
		/// Both checks read five bytes, so shorter input throws.
		/// </summary>
		public static MeshData Load(byte[] data, BoundingBox overrideBounds)
		{
			int hdrMoveForward = 0;
			MeshData mesh = new MeshData();
			int version = -1;

			var fourCC = Encoding.ASCII.GetString(data, 0, 4);
			var fiveCC = Encoding.ASCII.GetString(data, 0, 5);

			if (fourCC == StringTable.Text536())
			{
				hdrMoveForward = 4 * 8;
				version = 0;
			}
			else if (fiveCC == StringTable.Text537())
			{
				hdrMoveForward = 5 * 8;
				// Example: bytes 0, 0, 7 give version 7, and hdrMoveForward ends at bit 64, which
				// is byte 8.
				version = bits(ref hdrMoveForward, 8, data) * 65536 + bits(ref hdrMoveForward, 8, data) * 256 + bits(ref hdrMoveForward, 8, data);
			}

			// Versions below 7 hold a single geometry stream covering the rest of the data.
			if (version < 0x7)
			{
				valsafen3_read(data,
					(ulong)hdrMoveForward / 8,
					(ulong)data.Length - (ulong)hdrMoveForward / 8,
					mesh, version, overrideBounds);
			}
			else
			{
				// Chunks are (or can be) all over the place now!
				ulong head = (ulong)hdrMoveForward / 8;
				// Carries the vertex count from a Generic chunk to a later MorphTargets chunk.
				int vertSize = 0;
				while (head < (ulong)data.Length)
				{
					var chunkHeader = readChunk(data, head, mesh, version, ref vertSize);
					// A too-small Size would stop head from advancing, so it ends the walk;
					// unknown types are skipped by their Size.
					if (chunkHeader.Size < HeaderSize)
					{
						break;
					}
					head += chunkHeader.Size;
				}
			}

			return mesh;
		}

		/// <summary>
		/// The lambda captures the array itself rather than a copy, so changes made to it before
		/// Load reads it affect the result.
		/// </summary>
		public static Task<MeshData> LoadAsync(byte[] data, BoundingBox overrideBounds, CancellationToken token = default(CancellationToken))
		{
			return BackgroundTasks.RunAsync<MeshData>(() => Load(data, overrideBounds), token);
		}
	}
}
