// Stand-in for glTFast's mesh import: glTF mesh primitives to one Unity mesh per glTF mesh. Written
// from its callers and the glTF 2.0 specification; not glTFast's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Rendering;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using GltfPrimitive = SharpGLTF.Schema2.MeshPrimitive;
using PrimitiveType = SharpGLTF.Schema2.PrimitiveType;

namespace Valsafen.GLTFast
{
    /// <summary>
    /// Each primitive becomes a sub-mesh over its own vertex range. Mesh-space data is mirrored on X
    /// (positions, normals, tangents, morph deltas) with the triangle winding reversed, so that the
    /// node transforms, which stay as the document gives them, can be mirrored by the instantiator.
    /// Texture coordinates get V flipped (glTF's origin is the top left, Unity's the bottom left).
    /// Blend shapes are full at weight 100, Unity's scale.
    /// </summary>
    internal static class MeshBuilder
    {
        public static MeshResult Build(GltfMesh gltfMesh)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var uv0 = new List<Vector2>();
            var uv1 = new List<Vector2>();
            var colors = new List<Color>();
            var boneWeights = new List<BoneWeight>();
            bool hasNormals = false, hasTangents = false, hasUv0 = false, hasUv1 = false, hasColors = false, hasWeights = false;

            int targetCount = GetTargetCount(gltfMesh);
            var deltaVertices = new List<Vector3>[targetCount];
            var deltaNormals = new List<Vector3>[targetCount];
            var deltaTangents = new List<Vector3>[targetCount];
            for (int t = 0; t < targetCount; t++)
            {
                deltaVertices[t] = new List<Vector3>();
                deltaNormals[t] = new List<Vector3>();
                deltaTangents[t] = new List<Vector3>();
            }
            bool hasDeltaNormals = false, hasDeltaTangents = false;

            var subMeshes = new List<(int[] indices, MeshTopology topology)>();
            var materialIndices = new List<int>();

            foreach (GltfPrimitive primitive in gltfMesh.Primitives)
            {
                var positionAccessor = primitive.GetVertexAccessor("POSITION");
                if (positionAccessor == null)
                {
                    continue;
                }
                int baseVertex = vertices.Count;
                int count = positionAccessor.Count;

                foreach (var p in positionAccessor.AsVector3Array())
                {
                    vertices.Add(new Vector3(-p.X, p.Y, p.Z));
                }

                var normalAccessor = primitive.GetVertexAccessor("NORMAL");
                hasNormals |= normalAccessor != null;
                AddOrFill(normals, normalAccessor?.AsVector3Array().Select(n => new Vector3(-n.X, n.Y, n.Z)), count, Vector3.zero);

                // Mirroring flips the bitangent's handedness, so w changes sign with x.
                var tangentAccessor = primitive.GetVertexAccessor("TANGENT");
                hasTangents |= tangentAccessor != null;
                AddOrFill(tangents, tangentAccessor?.AsVector4Array().Select(t => new Vector4(-t.X, t.Y, t.Z, -t.W)), count, new Vector4(1f, 0f, 0f, 1f));

                var uv0Accessor = primitive.GetVertexAccessor("TEXCOORD_0");
                hasUv0 |= uv0Accessor != null;
                AddOrFill(uv0, uv0Accessor?.AsVector2Array().Select(uv => new Vector2(uv.X, 1f - uv.Y)), count, Vector2.zero);

                var uv1Accessor = primitive.GetVertexAccessor("TEXCOORD_1");
                hasUv1 |= uv1Accessor != null;
                AddOrFill(uv1, uv1Accessor?.AsVector2Array().Select(uv => new Vector2(uv.X, 1f - uv.Y)), count, Vector2.zero);

                var colorAccessor = primitive.GetVertexAccessor("COLOR_0");
                hasColors |= colorAccessor != null;
                AddOrFill(colors, colorAccessor?.AsColorArray(1f).Select(c => new Color(c.X, c.Y, c.Z, c.W)), count, Color.white);

                var jointAccessor = primitive.GetVertexAccessor("JOINTS_0");
                var weightAccessor = primitive.GetVertexAccessor("WEIGHTS_0");
                if (jointAccessor != null && weightAccessor != null)
                {
                    hasWeights = true;
                    var joints = jointAccessor.AsVector4Array();
                    var weights = weightAccessor.AsVector4Array();
                    for (int i = 0; i < count; i++)
                    {
                        boneWeights.Add(ToBoneWeight(joints[i], weights[i]));
                    }
                }
                else
                {
                    AddOrFill(boneWeights, null, count, new BoneWeight());
                }

                for (int t = 0; t < targetCount; t++)
                {
                    IReadOnlyDictionary<string, SharpGLTF.Schema2.Accessor> target = t < primitive.MorphTargetsCount ? primitive.GetMorphTargetAccessors(t) : null;
                    SharpGLTF.Schema2.Accessor accessor = null;
                    target?.TryGetValue("POSITION", out accessor);
                    AddOrFill(deltaVertices[t], accessor?.AsVector3Array().Select(d => new Vector3(-d.X, d.Y, d.Z)), count, Vector3.zero);
                    accessor = null;
                    target?.TryGetValue("NORMAL", out accessor);
                    hasDeltaNormals |= accessor != null;
                    AddOrFill(deltaNormals[t], accessor?.AsVector3Array().Select(d => new Vector3(-d.X, d.Y, d.Z)), count, Vector3.zero);
                    accessor = null;
                    target?.TryGetValue("TANGENT", out accessor);
                    hasDeltaTangents |= accessor != null;
                    AddOrFill(deltaTangents[t], accessor?.AsVector3Array().Select(d => new Vector3(-d.X, d.Y, d.Z)), count, Vector3.zero);
                }

                subMeshes.Add(BuildIndices(primitive, baseVertex));
                materialIndices.Add(primitive.Material != null ? primitive.Material.LogicalIndex : -1);
            }

            var mesh = new Mesh();
            mesh.name = gltfMesh.Name;
            if (vertices.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.vertices = vertices.ToArray();
            // When no primitive has normals, this stub leaves the mesh without any. glTFast
            // instead computes them with RecalculateNormals.
            if (hasNormals)
            {
                mesh.normals = normals.ToArray();
            }
            if (hasTangents)
            {
                mesh.tangents = tangents.ToArray();
            }
            if (hasUv0)
            {
                mesh.SetUVs(0, uv0.ToArray());
            }
            if (hasUv1)
            {
                mesh.SetUVs(1, uv1.ToArray());
            }
            if (hasColors)
            {
                mesh.colors = colors.ToArray();
            }
            if (hasWeights)
            {
                mesh.boneWeights = boneWeights.ToArray();
            }
            mesh.subMeshCount = subMeshes.Count;
            for (int i = 0; i < subMeshes.Count; i++)
            {
                mesh.SetIndices(subMeshes[i].indices, subMeshes[i].topology, i);
            }
            string[] targetNames = GetTargetNames(gltfMesh, targetCount);
            for (int t = 0; t < targetCount; t++)
            {
                mesh.AddBlendShapeFrame(targetNames[t], 100f, deltaVertices[t].ToArray(),
                    hasDeltaNormals ? deltaNormals[t].ToArray() : null,
                    hasDeltaTangents ? deltaTangents[t].ToArray() : null);
            }
            mesh.RecalculateBounds();
            return new MeshResult(mesh, materialIndices.ToArray());
        }

        /// <summary>
        /// Blend shape names from the mesh's extras.targetNames, else the target's index.
        /// </summary>
        public static string[] GetTargetNames(GltfMesh gltfMesh, int targetCount)
        {
            var names = new string[targetCount];
            JsonArray extraNames = null;
            if (gltfMesh.Extras is JsonObject extras && extras.TryGetPropertyValue("targetNames", out JsonNode node))
            {
                extraNames = node as JsonArray;
            }
            for (int t = 0; t < targetCount; t++)
            {
                string name = null;
                if (extraNames != null && t < extraNames.Count && extraNames[t] is JsonValue value && value.TryGetValue(out string s))
                {
                    name = s;
                }
                names[t] = string.IsNullOrEmpty(name) ? t.ToString() : name;
            }
            return names;
        }

        public static int GetTargetCount(GltfMesh gltfMesh)
        {
            return gltfMesh.Primitives.Count == 0 ? 0 : gltfMesh.Primitives.Max(p => p.MorphTargetsCount);
        }

        static (int[] indices, MeshTopology topology) BuildIndices(GltfPrimitive primitive, int baseVertex)
        {
            var indices = new List<int>();
            switch (primitive.DrawPrimitiveType)
            {
                case PrimitiveType.POINTS:
                    foreach (int i in primitive.GetPointIndices())
                    {
                        indices.Add(baseVertex + i);
                    }
                    return (indices.ToArray(), MeshTopology.Points);
                case PrimitiveType.LINES:
                case PrimitiveType.LINE_STRIP:
                case PrimitiveType.LINE_LOOP:
                    foreach (var (a, b) in primitive.GetLineIndices())
                    {
                        indices.Add(baseVertex + a);
                        indices.Add(baseVertex + b);
                    }
                    return (indices.ToArray(), MeshTopology.Lines);
                default:
                    // Mirroring turns the faces inside out, so the winding is reversed.
                    foreach (var (a, b, c) in primitive.GetTriangleIndices())
                    {
                        indices.Add(baseVertex + a);
                        indices.Add(baseVertex + c);
                        indices.Add(baseVertex + b);
                    }
                    return (indices.ToArray(), MeshTopology.Triangles);
            }
        }

        /// <summary>
        /// The four joints by weight, heaviest first, with weights normalised to sum to one.
        /// </summary>
        static BoneWeight ToBoneWeight(System.Numerics.Vector4 joints, System.Numerics.Vector4 weights)
        {
            var pairs = new[]
            {
                ((int)joints.X, weights.X),
                ((int)joints.Y, weights.Y),
                ((int)joints.Z, weights.Z),
                ((int)joints.W, weights.W)
            };
            Array.Sort(pairs, (l, r) => r.Item2.CompareTo(l.Item2));
            float sum = pairs[0].Item2 + pairs[1].Item2 + pairs[2].Item2 + pairs[3].Item2;
            float scale = sum > 0f ? 1f / sum : 0f;
            return new BoneWeight
            {
                boneIndex0 = pairs[0].Item1, weight0 = pairs[0].Item2 * scale,
                boneIndex1 = pairs[1].Item1, weight1 = pairs[1].Item2 * scale,
                boneIndex2 = pairs[2].Item1, weight2 = pairs[2].Item2 * scale,
                boneIndex3 = pairs[3].Item1, weight3 = pairs[3].Item2 * scale
            };
        }

        static void AddOrFill<T>(List<T> list, IEnumerable<T> values, int count, T fill)
        {
            int start = list.Count;
            if (values != null)
            {
                list.AddRange(values.Take(count));
            }
            while (list.Count < start + count)
            {
                list.Add(fill);
            }
        }
    }
}
