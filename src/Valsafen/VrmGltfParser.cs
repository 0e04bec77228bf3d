/*
 * Turns model descriptions into in-memory trees and pulls VRM avatar data out of binary glTF
 * files. Parse reads a possibly compressed JSON stream on a background task and deserializes a
 * RootNode. For older files it then fills in per-LOD triangle counts, and it copies the root
 * normal map type onto every material. ParseVrmDataFromGlbBytes reads the JSON chunk of a GLB into
 * the Raw* classes and converts them with ConvertVrmData into the Vrm* classes. It then adds node
 * constraints and per-node bind pose rotations, the latter read from the binary chunk by inverting
 * each inverse bind matrix, reducing it to a quaternion and flipping it into Unity's handedness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using ModelFormat;
using Strings;
using UnityEngine;

namespace Valsafen
{
	public static class VrmGltfParser
	{
		/// <summary>
		/// Wraps a raw glTF node index without checking it, so an omitted index (-1 in the raw
		/// classes) becomes a reference to node -1.
		/// </summary>
		private static VrmNodeReference ConvertNodeRef(int nodeIndex)
		{
			return new VrmNodeReference { gltfNode = nodeIndex };
		}

		/// <summary>
		/// Builds the converted VRM model from deserialized extension data, returning null when raw
		/// is null. Humanoid, lookAt, meta and firstPerson are passed through as the same objects.
		/// Expressions and spring bones are rebuilt so raw node indices become VrmNodeReference
		/// objects. A non-null separateSpringBone replaces raw.springBone entirely rather than
		/// being merged with it.
		/// </summary>
		private static VrmData ConvertVrmData(RawVrmData raw, RawVrmSpringBone separateSpringBone = null)
		{
			if (raw == null) return null;

			// Convert nodeRef lookups in expressions
			VrmExpressions expressions = null;
			if (raw.expressions != null)
			{
				// Stays null when the file has no preset map, so a VrmExpressions object can exist
				// with a null preset dictionary.
				Dictionary<string, VrmExpressionPreset> presets = null;
				if (raw.expressions.preset != null)
				{
					presets = new Dictionary<string, VrmExpressionPreset>();
					foreach (var kvp in raw.expressions.preset)
					{
						VrmMorphTargetBind[] binds = null;
						if (kvp.Value?.morphTargetBinds != null)
						{
							binds = new VrmMorphTargetBind[kvp.Value.morphTargetBinds.Length];
							for (int i = 0; i < binds.Length; i++)
							{
								var rb = kvp.Value.morphTargetBinds[i];
								binds[i] = new VrmMorphTargetBind
								{
									node = ConvertNodeRef(rb.node),
									targetIndex = rb.index,
									weight = rb.weight
								};
							}
						}
						// A null value in the map still produces an entry: binds, colour binds,
						// texture binds and overrides stay null and isBinary falls back to false.
						// Preset entries keep the default name and isPreset, unlike the custom
						// entries below.
						presets[kvp.Key] = new VrmExpressionPreset
						{
							morphTargetBinds = binds,
							materialColorBinds = kvp.Value?.materialColorBinds,
							textureTransformBinds = kvp.Value?.textureTransformBinds,
							isBinary = kvp.Value?.isBinary ?? false,
							overrideBlink = kvp.Value?.overrideBlink,
							overrideLookAt = kvp.Value?.overrideLookAt,
							overrideMouth = kvp.Value?.overrideMouth
						};
					}
				}

				expressions = new VrmExpressions { preset = presets };

				// Convert custom expressions
				if (raw.expressions.custom != null && raw.expressions.custom.Count > 0)
				{
					// Custom expressions go from a name-keyed map to an array filled in dictionary
					// enumeration order; the key is kept in name, and isPreset false marks each as
					// custom.
					var customArray = new VrmExpressionPreset[raw.expressions.custom.Count];
					int ci = 0;
					foreach (var kvp in raw.expressions.custom)
					{
						VrmMorphTargetBind[] binds = null;
						if (kvp.Value?.morphTargetBinds != null)
						{
							binds = new VrmMorphTargetBind[kvp.Value.morphTargetBinds.Length];
							for (int i = 0; i < binds.Length; i++)
							{
								var rb = kvp.Value.morphTargetBinds[i];
								binds[i] = new VrmMorphTargetBind
								{
									node = ConvertNodeRef(rb.node),
									targetIndex = rb.index,
									weight = rb.weight
								};
							}
						}
						customArray[ci++] = new VrmExpressionPreset
						{
							name = kvp.Key,
							isPreset = false,
							morphTargetBinds = binds,
							materialColorBinds = kvp.Value?.materialColorBinds,
							textureTransformBinds = kvp.Value?.textureTransformBinds,
							isBinary = kvp.Value?.isBinary ?? false,
							overrideBlink = kvp.Value?.overrideBlink,
							overrideLookAt = kvp.Value?.overrideLookAt,
							overrideMouth = kvp.Value?.overrideMouth
						};
					}
					expressions.custom = customArray;
				}
			}

			// Convert springBone — prefer extension-level if available
			VrmSpringBone springBone = null;
			// The separate VRMC_springBone extension wins whenever present; the springBone inside
			// VRMC_vrm is only a fallback.
			RawVrmSpringBone rawSpring = separateSpringBone ?? raw.springBone;
			if (rawSpring != null)
			{
				VrmSpring[] springs = null;
				if (rawSpring.springs != null)
				{
					springs = new VrmSpring[rawSpring.springs.Length];
					for (int i = 0; i < springs.Length; i++)
					{
						var rs = rawSpring.springs[i];
						VrmSpringJoint[] joints = null;
						if (rs.joints != null)
						{
							joints = new VrmSpringJoint[rs.joints.Length];
							for (int j = 0; j < joints.Length; j++)
							{
								var rj = rs.joints[j];
								joints[j] = new VrmSpringJoint
								{
									node = ConvertNodeRef(rj.node),
									stiffness = rj.stiffness,
									gravityPower = rj.gravityPower,
									gravityDir = rj.gravityDir,
									dragForce = rj.dragForce,
									hitRadius = rj.hitRadius
								};
							}
						}
						// center defaults to -1 in RawVrmSpring, so a spring without a center gets
						// a null reference rather than node -1; joints and colliders get no such
						// check.
						springs[i] = new VrmSpring
						{
							name = rs.name,
							center = rs.center >= 0 ? ConvertNodeRef(rs.center) : null,
							joints = joints,
							colliderGroupIndices = rs.colliderGroupIndices
						};
					}
				}

				VrmCollider[] colliders = null;
				if (rawSpring.colliders != null)
				{
					colliders = new VrmCollider[rawSpring.colliders.Length];
					for (int i = 0; i < colliders.Length; i++)
					{
						var rc = rawSpring.colliders[i];
						// Sphere is tested first, so a shape carrying both sphere and capsule
						// becomes a sphere. A shape with neither leaves shape null, while the
						// collider itself is still created. The type strings come from
						// StringTable.
						VrmColliderShape shape = null;
						if (rc.shape != null)
						{
							if (rc.shape.sphere != null)
							{
								shape = new VrmColliderShape
								{
									type = StringTable.Text558(),
									offset = rc.shape.sphere.offset,
									radius = rc.shape.sphere.radius
								};
							}
							else if (rc.shape.capsule != null)
							{
								shape = new VrmColliderShape
								{
									type = StringTable.Text559(),
									offset = rc.shape.capsule.offset,
									radius = rc.shape.capsule.radius,
									tail = rc.shape.capsule.tail
								};
							}
						}
						colliders[i] = new VrmCollider
						{
							node = ConvertNodeRef(rc.node),
							shape = shape
						};
					}
				}

				// colliderGroups is passed through as deserialized; the private VrmColliderGroup
				// setter has already moved its "colliders" list into colliderIndices.
				springBone = new VrmSpringBone
				{
					springs = springs,
					colliders = colliders,
					colliderGroups = rawSpring.colliderGroups
				};
			}

			// specVersion is copied here, while sourceVersion, warnings and the face mesh fields
			// keep their defaults.
			return new VrmData
			{
				specVersion = raw.specVersion,
				humanoid = raw.humanoid,
				expressions = expressions,
				lookAt = raw.lookAt,
				meta = raw.meta,
				springBone = springBone,
				firstPerson = raw.firstPerson
			};
		}

		// VRM constraint types
		public enum VrmConstraintType { Aim, Roll, Rotation }

		/// <summary>
		/// Flattened form of one constraint taken from a node's constraint extension. nodeIndex and
		/// source are both glTF node indices. aimAxis is set only for Aim and rollAxis only for
		/// Roll.
		/// </summary>
		public class VrmNodeConstraint
		{
			public int nodeIndex;
			public VrmConstraintType type;
			public int source;
			public string aimAxis;
			public string rollAxis;
			public float weight;
			public float[] targetRestRotation; // [x, y, z, w] original node local rotation
			public float[] sourceRestRotation; // [x, y, z, w] original source node local rotation
		}

		/// <summary>
		/// Parse the VRM extension data from a GLB byte array.
		/// This reads the JSON chunk of the GLB.
		/// </summary>
		public static VrmData ParseVrmDataFromGlbBytes(byte[] glbBytes)
		{
			// 20 bytes is the 12-byte GLB header plus the 8-byte header of the first chunk, the
			// minimum needed to read the JSON chunk length and type.
			if (glbBytes == null || glbBytes.Length < 20)
				return null;

			try
			{
				// Offset 12 holds the first chunk's byte length and offset 16 its type; the JSON
				// text begins at 20.
				uint jsonLength = BitConverter.ToUInt32(glbBytes, 12);
				uint chunkType = BitConverter.ToUInt32(glbBytes, 16);

				// This is the value glTF binary assigns to JSON chunks; any other first chunk
				// yields null rather than an exception.
				if (chunkType != 0x4E4F534A)
					return null;

				// jsonLength counts bytes, not characters. A length running past the array end
				// throws, and the catch below turns that into null.
				string jsonStr = Encoding.UTF8.GetString(glbBytes, 20, (int)jsonLength);

				var root = JsonHelper.Deserialize<RawGltfRootWithNodes>(jsonStr);

				// If VRMC_vrm is missing, ConvertVrmData returns null and the constraint and bind
				// pose steps are skipped, even when a spring bone extension exists.
				VrmData result = ConvertVrmData(
					root?.extensions?.VRMC_vrm,
					root?.extensions?.VRMC_springBone
				);

				// Parse node constraints (VRMC_node_constraint aim/roll/rotation)
				if (result != null && root?.nodes != null)
				{
					var constraints = new List<VrmNodeConstraint>();
					for (int ni = 0; ni < root.nodes.Length; ni++)
					{
						// Each node yields at most one constraint: aim is tried first, then roll,
						// then rotation, and a branch is taken only when its source is
						// non-negative. Example: a node with aim source -1 and roll source 4
						// becomes a Roll constraint following node 4.
						var nc = root.nodes[ni]?.extensions?.VRMC_node_constraint?.constraint;
						if (nc == null) continue;

						if (nc.aim != null && nc.aim.source >= 0)
						{
							// Rest rotations are taken from the raw node arrays and are null when
							// a node has no rotation. A source index past the node array also
							// gives a null sourceRestRotation.
							constraints.Add(new VrmNodeConstraint
							{
								nodeIndex = ni,
								type = VrmConstraintType.Aim,
								source = nc.aim.source,
								aimAxis = nc.aim.aimAxis,
								weight = nc.aim.weight,
								targetRestRotation = root.nodes[ni].rotation,
								sourceRestRotation = nc.aim.source < root.nodes.Length ? root.nodes[nc.aim.source].rotation : null
							});
						}
						else if (nc.roll != null && nc.roll.source >= 0)
						{
							constraints.Add(new VrmNodeConstraint
							{
								nodeIndex = ni,
								type = VrmConstraintType.Roll,
								source = nc.roll.source,
								rollAxis = nc.roll.rollAxis,
								weight = nc.roll.weight,
								targetRestRotation = root.nodes[ni].rotation,
								sourceRestRotation = nc.roll.source < root.nodes.Length ? root.nodes[nc.roll.source].rotation : null
							});
						}
						else if (nc.rotation != null && nc.rotation.source >= 0)
						{
							constraints.Add(new VrmNodeConstraint
							{
								nodeIndex = ni,
								type = VrmConstraintType.Rotation,
								source = nc.rotation.source,
								weight = nc.rotation.weight,
								targetRestRotation = root.nodes[ni].rotation,
								sourceRestRotation = nc.rotation.source < root.nodes.Length ? root.nodes[nc.rotation.source].rotation : null
							});
						}
					}
					// nodeConstraints stays null, not empty, when no node carries a usable
					// constraint.
					if (constraints.Count > 0)
					{
						result.nodeConstraints = constraints.ToArray();
					}
				}

				// Parse skin bind pose rotations when available
				if (result != null && root?.skins != null && root.accessors != null && root.bufferViews != null)
				{
					// The binary chunk follows the JSON chunk directly, with its length at
					// binOffset, its type at binOffset+4 and its data at binOffset+8. Example:
					// with jsonLength 1000 the length is read at 1020 and the data start at 1028.
					int binOffset = 20 + (int)jsonLength;
					if (binOffset + 8 <= glbBytes.Length)
					{
						int binLength = (int)BitConverter.ToUInt32(glbBytes, binOffset);
						int binStart = binOffset + 8;
						// The bind pose step is skipped unless the whole binary chunk, as its
						// header states it, fits inside the array.
						if (binStart + binLength <= glbBytes.Length)
						{
							result.bindPoseNodeRotations = ExtractSkinBindPoseRotations(
								root.skins, root.accessors, root.bufferViews,
								glbBytes, binStart, root.nodes?.Length ?? 0);
						}
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				// Any exception in this method, such as malformed JSON or an out-of-range read, is
				// logged as a warning with its message, and the whole result is dropped as null.
				UnityEngine.Debug.LogWarning(StringTable.Text560() + ex.Message);
				return null;
			}
		}

		// Extract bind pose rotations from GLB skin inverse bind matrices
		private static float[][] ExtractSkinBindPoseRotations(
			RawGltfSkin[] skins,
			RawGltfAccessor[] accessors,
			RawGltfBufferView[] bufferViews,
			byte[] glbBytes,
			int binStart,
			int numNodes)
		{
			// One slot per glTF node; nodes that are not joints of any usable skin stay null.
			var rotations = new float[numNodes][];

			foreach (var skin in skins)
			{
				// A skin is skipped when it has no joints, when its accessor index or that
				// accessor's bufferView is out of range, or when the accessor type differs from
				// the StringTable string.
				if (skin?.joints == null) continue;
				int accIdx = skin.inverseBindMatrices;
				if (accIdx < 0 || accIdx >= accessors.Length) continue;
				var acc = accessors[accIdx];
				if (acc?.type != StringTable.Text561()) continue;
				if (acc.bufferView < 0 || acc.bufferView >= bufferViews.Length) continue;

				var bv = bufferViews[acc.bufferView];
				// Matrix data begin at the binary chunk start plus the bufferView offset plus the
				// accessor offset.
				int matBase = binStart + bv.byteOffset + acc.byteOffset;

				// The loop stops at whichever is shorter, the joint list or the accessor's element
				// count.
				for (int j = 0; j < skin.joints.Length && j < acc.count; j++)
				{
					int nodeIdx = skin.joints[j];
					if (nodeIdx < 0 || nodeIdx >= numNodes) continue;
					// When a node is a joint in several skins, the first skin that reaches it
					// decides its rotation.
					if (rotations[nodeIdx] != null) continue; // already have one

					// Without byteStride the matrices are packed at 16 floats of 4 bytes, 64 bytes
					// each. Example: joint 3 starts at matBase + 192.
					int stride = bv.byteStride > 0 ? bv.byteStride : 64;
					int offset = matBase + j * stride;
					if (offset + 64 > glbBytes.Length) continue;

					float[] invBind = ReadMat4FromBuffer(glbBytes, offset);
					// The inverse bind matrix maps model space into joint space, so inverting it
					// gives the joint's model-space transform in bind pose. The rotation is then
					// taken from that transform.
					float[] bind = InvertMat4(invBind);
					Quaternion rot = ExtractRotationFromBindMatrix(bind);
					Quaternion unityRot = FlipQuatFromGltf(rot);
					// Stored as [x, y, z, w], the same layout as the raw node rotations.
					rotations[nodeIdx] = new[] { unityRot.x, unityRot.y, unityRot.z, unityRot.w };
				}
			}

			return rotations;
		}

		/// <summary>
		/// Reads 16 consecutive floats in the machine's byte order through BitConverter, keeping
		/// glTF's column-major order, so m[0..3] is the first column.
		/// </summary>
		private static float[] ReadMat4FromBuffer(byte[] buf, int offset)
		{
			var m = new float[16];
			for (int i = 0; i < 16; i++)
				m[i] = BitConverter.ToSingle(buf, offset + i * 4);
			return m;
		}

		/// <summary>
		/// Inverts a 4x4 matrix by cofactor expansion. b00..b05 are the 2x2 determinants built from
		/// the first two groups of four elements and b06..b11 those from the last two, and they
		/// combine into both the determinant and the adjugate. When |det| is below 1e-8 the input
		/// array itself is returned unchanged.
		/// </summary>
		private static float[] InvertMat4(float[] m)
		{
			var inv = new float[16];
			float a00 = m[0], a01 = m[1], a02 = m[2], a03 = m[3];
			float a10 = m[4], a11 = m[5], a12 = m[6], a13 = m[7];
			float a20 = m[8], a21 = m[9], a22 = m[10], a23 = m[11];
			float a30 = m[12], a31 = m[13], a32 = m[14], a33 = m[15];

			float b00 = a00 * a11 - a01 * a10;
			float b01 = a00 * a12 - a02 * a10;
			float b02 = a00 * a13 - a03 * a10;
			float b03 = a01 * a12 - a02 * a11;
			float b04 = a01 * a13 - a03 * a11;
			float b05 = a02 * a13 - a03 * a12;
			float b06 = a20 * a31 - a21 * a30;
			float b07 = a20 * a32 - a22 * a30;
			float b08 = a20 * a33 - a23 * a30;
			float b09 = a21 * a32 - a22 * a31;
			float b10 = a21 * a33 - a23 * a31;
			float b11 = a22 * a33 - a23 * a32;

			float det = b00 * b11 - b01 * b10 + b02 * b09 + b03 * b08 - b04 * b07 + b05 * b06;
			// The threshold is absolute: a matrix with uniform scale 0.001 has det 1e-9 and is
			// returned uninverted, whatever its translation.
			if (Mathf.Abs(det) < 1e-8f)
				return m;

			float invDet = 1f / det;
			inv[0] = (a11 * b11 - a12 * b10 + a13 * b09) * invDet;
			inv[1] = (a02 * b10 - a01 * b11 - a03 * b09) * invDet;
			inv[2] = (a31 * b05 - a32 * b04 + a33 * b03) * invDet;
			inv[3] = (a22 * b04 - a21 * b05 - a23 * b03) * invDet;
			inv[4] = (a12 * b08 - a10 * b11 - a13 * b07) * invDet;
			inv[5] = (a00 * b11 - a02 * b08 + a03 * b07) * invDet;
			inv[6] = (a32 * b02 - a30 * b05 - a33 * b01) * invDet;
			inv[7] = (a20 * b05 - a22 * b02 + a23 * b01) * invDet;
			inv[8] = (a10 * b10 - a11 * b08 + a13 * b06) * invDet;
			inv[9] = (a01 * b08 - a00 * b10 - a03 * b06) * invDet;
			inv[10] = (a30 * b04 - a31 * b02 + a33 * b00) * invDet;
			inv[11] = (a21 * b02 - a20 * b04 - a23 * b00) * invDet;
			inv[12] = (a11 * b07 - a10 * b09 - a12 * b06) * invDet;
			inv[13] = (a00 * b09 - a01 * b07 + a02 * b06) * invDet;
			inv[14] = (a31 * b01 - a30 * b03 - a32 * b00) * invDet;
			inv[15] = (a20 * b03 - a21 * b01 + a22 * b00) * invDet;
			return inv;
		}

		/// <summary>
		/// Takes the upper 3x3 of a column-major matrix and divides each column by its length to
		/// strip scale. The rotation is then converted to a quaternion by the usual four-branch
		/// method. The names m_cr hold column c, row r after normalising. Any column shorter than
		/// 1e-6 yields identity.
		/// </summary>
		private static Quaternion ExtractRotationFromBindMatrix(float[] m)
		{
			float sx = Mathf.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]);
			float sy = Mathf.Sqrt(m[4] * m[4] + m[5] * m[5] + m[6] * m[6]);
			float sz = Mathf.Sqrt(m[8] * m[8] + m[9] * m[9] + m[10] * m[10]);
			if (sx < 1e-6f || sy < 1e-6f || sz < 1e-6f)
				return Quaternion.identity;

			float m00 = m[0] / sx, m01 = m[1] / sx, m02 = m[2] / sx;
			float m10 = m[4] / sy, m11 = m[5] / sy, m12 = m[6] / sy;
			float m20 = m[8] / sz, m21 = m[9] / sz, m22 = m[10] / sz;

			float trace = m00 + m11 + m22;
			float qw, qx, qy, qz;
			// Example: an identity rotation has trace 3, so s = 0.5/2 = 0.25, qw = 1 and qx, qy,
			// qz are 0.
			if (trace > 0f)
			{
				float s = 0.5f / Mathf.Sqrt(trace + 1f);
				qw = 0.25f / s;
				qx = (m12 - m21) * s;
				qy = (m20 - m02) * s;
				qz = (m01 - m10) * s;
			}
			else if (m00 > m11 && m00 > m22)
			{
				// With a non-positive trace the branch follows the largest diagonal entry, which
				// keeps s away from zero. Example: a 180-degree turn about x has m00 = 1 and m11 =
				// m22 = -1, giving s = 4, qx = 1 and qw = 0.
				float s = 2f * Mathf.Sqrt(1f + m00 - m11 - m22);
				qw = (m12 - m21) / s;
				qx = 0.25f * s;
				qy = (m10 + m01) / s;
				qz = (m20 + m02) / s;
			}
			else if (m11 > m22)
			{
				float s = 2f * Mathf.Sqrt(1f + m11 - m00 - m22);
				qw = (m20 - m02) / s;
				qx = (m10 + m01) / s;
				qy = 0.25f * s;
				qz = (m21 + m12) / s;
			}
			else
			{
				float s = 2f * Mathf.Sqrt(1f + m22 - m00 - m11);
				qw = (m01 - m10) / s;
				qx = (m20 + m02) / s;
				qy = (m21 + m12) / s;
				qz = 0.25f * s;
			}

			return new Quaternion(qx, qy, qz, qw);
		}

		/// <summary>
		/// Flip a quaternion from glTF right-handed (x,y,z,w) to Unity left-handed (x,-y,-z,w).
		/// </summary>
		private static Quaternion FlipQuatFromGltf(Quaternion q)
		{
			// Negating the angle turns sin(θ/2) into -sin(θ/2). With the x axis also negated, x
			// keeps its sign, y and z flip, and w = cos(θ/2) is unchanged.
			q.ToAngleAxis(out float angle, out Vector3 axis);
			return Quaternion.AngleAxis(-angle, new Vector3(-axis.x, axis.y, axis.z));
		}

		/// <summary>
		/// Reads the whole stream as UTF-8 inside BackgroundTasks.RunAsync with the caller's token,
		/// first decompressing through CompressionUtil when compressed is true. In the uncompressed
		/// path the StreamReader disposes stream when done.
		/// </summary>
		public static async Task<RootNode> Parse(Stream stream, bool compressed, CancellationToken ct)
		{
			return await BackgroundTasks.RunAsync(() =>
			{
				string text;
				if (compressed)
				{
					using (var ms = CompressionUtil.CreateUncompressedStream(stream))
					{
						text = new StreamReader(ms, Encoding.UTF8).ReadToEnd();
					}
				}
				else
				{
					using (var reader = new StreamReader(stream, Encoding.UTF8))
					{
						text = reader.ReadToEnd();
					}
				}

				// Cancellation is checked once, after the text is read and before deserializing;
				// it returns null rather than throwing.
				if (ct.IsCancellationRequested)
					return null;

				var root = JsonHelper.Deserialize<RootNode>(text);

				// Calculate triangle counts based on surface area for LOD models
				// A parser version of 3 or higher will have this already set.
				if (BackgroundTasks.IsVersionAtLeast(BackgroundTasks.ParseVersion(root.version), new Vector3Int(0, 0, 3)) == false)
				{
					// Only files older than version 0.0.3 get triangle counts here. The bounding
					// box area is placed on the root just for the recursive pass and reset to 0
					// afterwards.
					root.surfaceArea = root.boundingBox.GetSurfaceArea();
					CalculateTriangleCounts(root);
					root.surfaceArea = 0.0;
				}

				// Set the normal map type on all materials.
				if (root.materials != null)
				{
					// Each material's normalMapType is overwritten with the root value, whatever
					// the material itself held.
					foreach (var xrgcMaterial in root.materials.Values)
					{
						xrgcMaterial.normalMapType = root.normalMapType;
					}
				}

				return root;
			}, ct);
		}

		public class TextureLod
		{
			public string file;

			public int width;
			public int height;
			public uint vramUsage;
		}

		public class Texture
		{
			public int index;
			public TextureLod[] lods;
			public bool isBaked;
		}

		public class Mesh
		{
			public string file;

			public double surfaceArea;
			public int triangleCount;
			public uint vramUsage;
		}

		public class ModelNode
		{
			public ModelNode parent;

			public ModelNode[] children;
			/// <summary>
			/// The -1 defaults mark these indices as unset when the JSON omits them.
			/// </summary>
			public int glbParentNode = -1;
			public int vrmExpressionNode = -1;
			public int skin = -1;
			public BoundingBox boundingBox;
			public bool hasBoundingBoxOnly;

			public double surfaceArea = 1.0;

			public bool hasMorphTargets;

			public string[] geometry;
			public string[] instances;
			public string[] material;

			public string[] colorMap;
			public string[] colorMapAlpha;
			public string[] normalMap;
			public string[] metRoughMap;
			public string[] emissiveMap;
			public string[] occlusionMap;
			public string[] diffuseMap;
			public string[] specularGlossinessMap;
			public string[] clearcoatMap;
			public string[] clearcoatRoughnessMap;
			public string[] clearcoatNormalMap;

			/////-- These properties will be calulcated automatically. --/////
			public int[] triangleCounts;
			public int[] instanceTriangleCounts;
			public int[] instanceCounts;
		}

		/// <summary>
		/// Besides its own node data, the root carries the version string that Parse checks, the
		/// normal map type copied onto every material, and the material, texture and mesh tables.
		/// </summary>
		public class RootNode : ModelNode
		{
			public string version;
			public int normalMapType;
			public Dictionary<string, XrgcMaterial> materials;
			public Texture[] textures;
			public Dictionary<string, Mesh> meshes;
			public VrmData vrm;
		}

		public class FaceMeshMaterial
		{
			public string name;
			public bool unlit;
			public int alphaMode; // 0=OPAQUE, 1=MASK, 2=BLEND
			public bool doubleSided;
			public int textureIndex = -1;
			public float[] baseColorFactor; // RGBA
		}

		/// <summary>
		/// Target of ConvertVrmData and ParseVrmDataFromGlbBytes. bindPoseNodeRotations has one
		/// entry per glTF node, null where no skin gave a rotation.
		/// </summary>
		public class VrmData
		{
			public string specVersion;
			public string sourceVersion;
			public string[] warnings;
			public VrmHumanoid humanoid;
			public VrmExpressions expressions;
			public VrmLookAt lookAt;
			public VrmMeta meta;
			public VrmSpringBone springBone;
			public VrmFirstPerson firstPerson;
			public string faceMeshFile;
			public string[] faceMeshTextures;
			public FaceMeshMaterial[] faceMeshMaterials;
			public float[][] bindPoseNodeRotations; // per-node [x, y, z, w] from the skin bind pose
			public VrmNodeConstraint[] nodeConstraints; // VRMC_node_constraint (aim/roll/rotation)
		}

		public class VrmHumanoid
		{
			public Dictionary<string, VrmHumanBone> humanBones;
		}

		public class VrmHumanBone
		{
			public int node;
		}

		public class VrmExpressions
		{
			public Dictionary<string, VrmExpressionPreset> preset;
			public VrmExpressionPreset[] custom;
		}

		public class VrmExpressionPreset
		{
			public VrmMorphTargetBind[] morphTargetBinds;
			public VrmMaterialColorBind[] materialColorBinds;
			public VrmTextureTransformBind[] textureTransformBinds;
			public bool isBinary;
			public string overrideBlink;
			public string overrideLookAt;
			public string overrideMouth;
			// Runtime fields (not from glTF)
			public string name;
			public bool isPreset;
			public int materialColorBindCount;
			public int textureTransformBindCount;
		}

		public class VrmNodeReference
		{
			public int gltfNode;
		}

		public class VrmMorphTargetBind
		{
			public VrmNodeReference node;
			/// <summary>
			/// Left at -1 by ConvertVrmData, which sets only node, targetIndex and weight from the
			/// raw bind.
			/// </summary>
			public int mesh = -1;
			public int targetIndex;
			public float weight;
		}

		public class VrmMaterialColorBind
		{
			public int material;
			public string type;
			public float[] targetValue;
		}

		public class VrmTextureTransformBind
		{
			public int material;
			public float[] scale;
			public float[] offset;
		}

		public class VrmLookAt
		{
			public float[] offsetFromHeadBone;
			public string type;
			public VrmRangeMap rangeMapHorizontalInner;
			public VrmRangeMap rangeMapHorizontalOuter;
			public VrmRangeMap rangeMapVerticalDown;
			public VrmRangeMap rangeMapVerticalUp;
		}

		public class VrmRangeMap
		{
			public float inputMaxValue;
			public float outputScale;
		}

		public class VrmMeta
		{
			public string name;
			public string version;
			public string[] authors;
			public string copyrightInformation;
			public string contactInformation;
			public string[] references;
			public string thirdPartyLicenses;
			public int? thumbnailImage;
			public string licenseUrl;
			public string avatarPermission;
			public bool allowExcessivelyViolentUsage;
			public bool allowExcessivelySexualUsage;
			public string commercialUsage;
			public bool allowPoliticalOrReligiousUsage;
			public bool allowAntisocialOrHateUsage;
			public string creditNotation;
			public bool allowRedistribution;
			public string modification;
			public string otherLicenseUrl;
		}

		public class VrmFirstPerson
		{
			public VrmFirstPersonMeshAnnotation[] meshAnnotations;
		}

		public class VrmFirstPersonMeshAnnotation
		{
			public int node;
			public string type;
		}

		public class VrmSpringBone
		{
			public VrmSpring[] springs;
			public VrmCollider[] colliders;
			public VrmColliderGroup[] colliderGroups;
		}

		public class VrmSpring
		{
			public string name;
			public VrmNodeReference center;
			public VrmSpringJoint[] joints;
			public int[] colliderGroupIndices;
		}

		public class VrmSpringJoint
		{
			public VrmNodeReference node;
			public float stiffness;
			public float gravityPower;
			public float[] gravityDir;
			public float dragForce;
			public float hitRadius;
		}

		public class VrmCollider
		{
			public VrmNodeReference node;
			public VrmColliderShape shape;
		}

		public class VrmColliderShape
		{
			public string type;
			public float[] offset;
			public float radius;
			public float[] tail;
		}

		public class VrmColliderGroup
		{
			public string name;
			public int[] colliderIndices;
			// VRMC_springBone names this list "colliders"; the config JSON keeps "colliderIndices".
			[Newtonsoft.Json.JsonProperty("colliders")]
			private int[] colliders { set { colliderIndices = value; } }
		}

		/// <summary>
		/// The Raw* classes receive the extension JSON as written. Their -1 defaults let the checks
		/// on center, constraint source and inverseBindMatrices tell an omitted index from index 0.
		/// </summary>
		public class RawVrmMorphTargetBind
		{
			public int node = -1;
			public int index = -1;
			public float weight;
		}

		public class RawVrmExpressionPreset
		{
			public RawVrmMorphTargetBind[] morphTargetBinds;
			public VrmMaterialColorBind[] materialColorBinds;
			public VrmTextureTransformBind[] textureTransformBinds;
			public bool isBinary;
			public string overrideBlink;
			public string overrideLookAt;
			public string overrideMouth;
		}

		public class RawVrmExpressions
		{
			public Dictionary<string, RawVrmExpressionPreset> preset;
			public Dictionary<string, RawVrmExpressionPreset> custom;
		}

		public class RawVrmSpringJoint
		{
			public int node = -1;
			public float stiffness;
			public float gravityPower;
			public float[] gravityDir;
			public float dragForce;
			public float hitRadius;
		}

		public class RawVrmSpring
		{
			public string name;
			public int center = -1;
			public RawVrmSpringJoint[] joints;
			/// <summary>
			/// Maps the JSON colliderGroups list onto colliderGroupIndices, which ConvertVrmData
			/// copies unchanged.
			/// </summary>
			[Newtonsoft.Json.JsonProperty("colliderGroups")]
			public int[] colliderGroupIndices;
		}

		public class RawVrmColliderShapeParams
		{
			public float[] offset;
			public float radius;
			public float[] tail;
		}

		public class RawVrmColliderShape
		{
			public RawVrmColliderShapeParams sphere;
			public RawVrmColliderShapeParams capsule;
		}

		public class RawVrmCollider
		{
			public int node = -1;
			public RawVrmColliderShape shape;
		}

		public class RawVrmSpringBone
		{
			public RawVrmSpring[] springs;
			public RawVrmCollider[] colliders;
			public VrmColliderGroup[] colliderGroups;
		}

		public class RawVrmData
		{
			public string specVersion;
			public VrmHumanoid humanoid;
			public RawVrmExpressions expressions;
			public VrmLookAt lookAt;
			public VrmMeta meta;
			public RawVrmSpringBone springBone;
			public VrmFirstPerson firstPerson;
		}

		/// <summary>
		/// Holds the root-level VRMC_vrm and VRMC_springBone extensions, which reach ConvertVrmData
		/// as raw and separateSpringBone.
		/// </summary>
		public class RawGltfExtensionsWrapper
		{
			public RawVrmData VRMC_vrm;
			public RawVrmSpringBone VRMC_springBone;
		}

		public class RawGltfNode
		{
			public int[] children;
			public float[] rotation;
			public RawGltfNodeExtensions extensions;
		}

		public class RawGltfNodeExtensions
		{
			public RawNodeConstraintExtension VRMC_node_constraint;
		}

		public class RawNodeConstraintExtension
		{
			public string specVersion;
			public RawNodeConstraintBody constraint;
		}

		public class RawNodeConstraintBody
		{
			public RawAimConstraint aim;
			public RawRollConstraint roll;
			public RawRotationConstraint rotation;
		}

		public class RawAimConstraint
		{
			public string aimAxis;
			public int source = -1;
			/// <summary>
			/// weight defaults to 1 when the JSON omits it and is carried into VrmNodeConstraint as
			/// 1.
			/// </summary>
			public float weight = 1f;
		}

		public class RawRollConstraint
		{
			public string rollAxis;
			public int source = -1;
			public float weight = 1f;
		}

		public class RawRotationConstraint
		{
			public int source = -1;
			public float weight = 1f;
		}

		public class RawGltfSkin
		{
			public int[] joints;
			public int inverseBindMatrices = -1;
		}

		public class RawGltfAccessor
		{
			public int bufferView = -1;
			public int byteOffset;
			public int componentType;
			public int count;
			public string type;
		}

		public class RawGltfBufferView
		{
			public int buffer;
			public int byteOffset;
			public int byteLength;
			public int byteStride;
		}

		/// <summary>
		/// Partial view of the glTF JSON root with only what this parser reads: extensions, node
		/// rotations and constraints, and the skin, accessor and bufferView tables used to locate
		/// inverse bind matrices.
		/// </summary>
		public class RawGltfRootWithNodes
		{
			public RawGltfExtensionsWrapper extensions;
			public RawGltfNode[] nodes;
			public RawGltfSkin[] skins;
			public RawGltfAccessor[] accessors;
			public RawGltfBufferView[] bufferViews;
		}

		/// <summary>
		/// Gives each geometry entry a fixed triangle budget, treating the entries as successive
		/// LODs, and recursively splits the node's surfaceArea evenly among its children. Each
		/// child's share is written before the recursion reaches it.
		/// </summary>
		static void CalculateTriangleCounts(ModelNode modelNode)
		{
			if (modelNode.geometry != null)
			{
				modelNode.triangleCounts = new int[modelNode.geometry.Length];

				// Each entry gets a quarter of the previous budget with integer division: 50000,
				// 12500, 3125, 781, 195, and on down to 0.
				int maximumTriangleCount = 50000;

				for (int i = 0; i < modelNode.triangleCounts.Length; i++)
				{
					modelNode.triangleCounts[i] = maximumTriangleCount;
					maximumTriangleCount /= 4;
				}
			}

			if (modelNode.children != null)
			{
				// Example: a root area of 12 with three children gives each child 4, and a child
				// with two children of its own passes 2 to each. An empty children array runs no
				// iterations, so its division result is never used.
				double childSurfaceArea = modelNode.surfaceArea / modelNode.children.Length;
				foreach (ModelNode child in modelNode.children)
				{
					child.surfaceArea = childSurfaceArea;
					CalculateTriangleCounts(child);
				}
			}
		}
	}
}
