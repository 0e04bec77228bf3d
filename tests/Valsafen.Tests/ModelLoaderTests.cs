/*
 * Encodes meshes with MeshEncoder, decodes them with ModelLoader.Load and compares each attribute
 * back to the input. The encoder's order output maps each decoded vertex to the input vertex it
 * came from. The first test covers a single-stream file with normals, two UV channels and colours.
 * The second covers a chunked file with bone weights and one morph target, decoded a second time
 * after SkinChunksFirst reorders its chunks. FloatNear and AssertClose give the per-attribute
 * tolerances.
 */
using System.Collections.Generic;
using System.Linq;
using ModelFormat;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;

namespace Valsafen.Tests
{
    /// <summary>
    /// ModelLoader.Load on files made by MeshEncoder. The encoder renumbers vertices in first-use
    /// order, so decoded vertex i is input vertex order[i].
    /// </summary>
    public class ModelLoaderTests
    {
        /// <summary>
        /// The vertices lie at heights 0, 0, 0.5 and 2, so the quad is not flat.
        /// </summary>
        private static readonly Vector3[] QuadVertices =
        {
            new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(1f, 0.5f, 1f), new Vector3(-1f, 2f, 1f),
        };

        /// <summary>
        /// The two triangles share the 0-2 edge.
        /// </summary>
        private static readonly int[] QuadTriangles = { 0, 2, 1, 0, 3, 2 };

        [Fact]
        public void DecodesSingleStreamFile()
        {
            var input = new MeshInput
            {
                Vertices = QuadVertices,
                Normals = new[] { Vector3.up, new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f) },
                Uvs = new List<Vector2[]>
                {
                    new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                    new[] { new Vector2(0.25f, 0.5f), new Vector2(0.75f, 0.5f), new Vector2(0.75f, 0.9f), new Vector2(0.3f, 0.9f) },
                },
                Colors = new[] { new Color(1f, 0f, 0f, 1f), new Color(0f, 1f, 0f, 0.5f), new Color(0f, 0f, 1f, 1f), new Color(1f, 1f, 1f, 0f) },
                Triangles = QuadTriangles,
            };
            // order[i] is the input index of decoded vertex i.
            byte[] bytes = MeshEncoder.Encode(input, 6, out int[] order);

            MeshData mesh = ModelLoader.Load(bytes, default);

            Assert.Equal(4, mesh.Vertices.Length);
            for (int i = 0; i < 4; i++)
            {
                // For example, if order were {0, 2, 1, 3}, decoded vertex 1 would be checked
                // against input vertex 2.
                int source = order[i];
                AssertClose(input.Vertices[source], mesh.Vertices[i], 1e-3f);
                // Normals get a looser tolerance (0.02) than positions (1e-3).
                AssertClose(input.Normals[source], mesh.Normals[i], 0.02f);
                for (int c = 0; c < 2; c++)
                {
                    Assert.Equal(input.Uvs[c][source].x, mesh.UvChannels[c][i].x, 3);
                    Assert.Equal(input.Uvs[c][source].y, mesh.UvChannels[c][i].y, 3);
                }
                Color expected = input.Colors[source];
                Color actual = mesh.Colors[i];
                // Colours are compared channel by channel within 0.01.
                Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a }, new[] { actual.r, actual.g, actual.b, actual.a }, new FloatNear(0.01f));
            }
            Assert.Equal(2, mesh.UvChannels.Count);
            Assert.Equal(QuadTriangles.Length, mesh.Triangles.Length);
            for (int t = 0; t < QuadTriangles.Length; t++)
            {
                // Mapping each decoded index back through order must give the input triangle list
                // in its original order.
                Assert.Equal(QuadTriangles[t], order[mesh.Triangles[t]]);
            }
        }

        [Fact]
        public void DecodesChunkedFileWithSkinAndMorphTargets()
        {
            var input = new MeshInput
            {
                Vertices = QuadVertices,
                Triangles = QuadTriangles,
                BoneWeights = new[]
                {
                    new BoneWeight { boneIndex0 = 0, weight0 = 1f },
                    new BoneWeight { boneIndex0 = 0, weight0 = 1f },
                    new BoneWeight { boneIndex0 = 1, boneIndex1 = 3, weight0 = 0.75f, weight1 = 0.25f },
                    new BoneWeight { boneIndex0 = 2, boneIndex1 = 0, boneIndex2 = 5, weight0 = 0.5f, weight1 = 0.3f, weight2 = 0.2f },
                },
                BlendShapes = new List<(string, Vector3[], Vector3[])>
                {
                    ("smile",
                        new[] { new Vector3(0f, 0.1f, 0f), Vector3.zero, new Vector3(-0.2f, 0f, 0.3f), new Vector3(0.05f, 0f, 0f) },
                        new[] { Vector3.zero, new Vector3(0f, 0.5f, 0f), Vector3.zero, new Vector3(0.25f, 0f, -0.5f) }),
                },
            };
            byte[] bytes = MeshEncoder.Encode(input, 7, out int[] order);

            // Chunks may stand in any order: the mesh chunk behind the skin chunks decodes the same.
            foreach (byte[] file in new[] { bytes, SkinChunksFirst(bytes) })
            {
                MeshData mesh = ModelLoader.Load(file, default);

                Assert.Equal(4, mesh.Vertices.Length);
                // Bone weights come back for all four vertices.
                Assert.Equal(4, mesh.BoneWeights.Count);
                MeshPart shape = Assert.Single(mesh.BlendShapes);
                Assert.Equal("smile", shape.Name);
                for (int i = 0; i < 4; i++)
                {
                    int source = order[i];
                    AssertClose(input.Vertices[source], mesh.Vertices[i], 1e-3f);
                    BoneWeight expected = input.BoneWeights[source];
                    BoneWeight actual = mesh.BoneWeights[i];
                    // Bone indices must match exactly, including vertex 3's third influence on
                    // bone 5 and the unused fourth slot.
                    Assert.Equal(new[] { expected.boneIndex0, expected.boneIndex1, expected.boneIndex2, expected.boneIndex3 },
                        new[] { actual.boneIndex0, actual.boneIndex1, actual.boneIndex2, actual.boneIndex3 });
                    Assert.Equal(new[] { expected.weight0, expected.weight1, expected.weight2, expected.weight3 },
                        new[] { actual.weight0, actual.weight1, actual.weight2, actual.weight3 }, new FloatNear(1e-4f));
                    // Morph deltas are renumbered through order just like the vertices.
                    AssertClose(input.BlendShapes[0].DeltaPositions[source], shape.Positions[i], 1e-4f);
                    AssertClose(input.BlendShapes[0].DeltaNormals[source], shape.Normals[i], 1e-6f);
                }
            }
        }

        /// <summary>
        /// The file with its mesh chunk moved behind the two skin chunks; the morph chunk stays last.
        /// </summary>
        private static byte[] SkinChunksFirst(byte[] file)
        {
            // Reads a big-endian 32-bit size at the given offset.
            int Size(int at) => (file[at] << 24) | (file[at + 1] << 16) | (file[at + 2] << 8) | file[at + 3];
            // Chunks start at offset 8, and each chunk's size is added directly to reach the next
            // one. For example, with a mesh chunk of size 100 and skin chunks of sizes 40 and 20,
            // skin starts at 108 and morph at 168.
            int mesh = 8, skin = mesh + Size(mesh), morph = skin + Size(skin) + Size(skin + Size(skin));
            // Rebuilds the file as header, then both skin chunks, then the mesh chunk, then the
            // morph chunk and anything after it.
            return file.Take(mesh).Concat(file.Skip(skin).Take(morph - skin)).Concat(file.Skip(mesh).Take(skin - mesh))
                .Concat(file.Skip(morph)).ToArray();
        }

        private static void AssertClose(Vector3 expected, Vector3 actual, float tolerance)
        {
            Assert.Equal(new[] { expected.x, expected.y, expected.z }, new[] { actual.x, actual.y, actual.z }, new FloatNear(tolerance));
        }

        /// <summary>
        /// Float comparer with an absolute tolerance, used when Assert.Equal compares arrays of
        /// components.
        /// </summary>
        private sealed class FloatNear : IEqualityComparer<float>
        {
            private readonly float tolerance;

            public FloatNear(float tolerance)
            {
                this.tolerance = tolerance;
            }

            /// <summary>
            /// Values exactly tolerance apart still count as equal.
            /// </summary>
            public bool Equals(float x, float y) => System.Math.Abs(x - y) <= tolerance;

            /// <summary>
            /// A constant hash keeps every float in one bucket, so a hash-based comparison never
            /// splits two values that Equals would match.
            /// </summary>
            public int GetHashCode(float obj) => 0;
        }
    }
}
