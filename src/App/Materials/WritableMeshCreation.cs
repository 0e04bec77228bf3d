using System;
using ModelFormat;
using UnityEngine;
using UnityEngine.Rendering;

namespace App.Materials
{
    /// <summary>
    /// How much vertex data may be narrowed when a mesh is built.
    /// </summary>
    internal enum WritableMeshCreationCompressionLevel
    {
        /// <summary>Every stream keeps full float precision.</summary>
        None = 0,
        /// <summary>Normals are stored as signed bytes and UVs as half floats; positions stay full.</summary>
        Balanced = 1,
    }

    /// <summary>
    /// Builds a Unity mesh from decoded mesh data: positions, normals, colours, every UV channel,
    /// bone weights with the given bind poses, triangles and blend shapes.
    /// </summary>
    internal static class WritableMeshCreation
    {
        internal class MeshCreationSettings
        {
            public WritableMeshCreationCompressionLevel CompressionLevel;

            /// <summary>
            /// False releases the CPU copy after upload (UploadMeshData(true)).
            /// </summary>
            public bool KeepReadable;

            public static MeshCreationSettings CreateDefault()
            {
                return new MeshCreationSettings
                {
                    CompressionLevel = WritableMeshCreationCompressionLevel.None,
                    KeepReadable = false,
                };
            }
        }

        /// <summary>
        /// The normals are left out when the file has none (an empty stream).
        /// </summary>
        public static Mesh CreateMesh(MeshData meshData, Matrix4x4[] bindposes, MeshCreationSettings settings)
        {
            bool compress = settings.CompressionLevel != WritableMeshCreationCompressionLevel.None;
            int vertexCount = meshData.Vertices.Length;

            var mesh = new Mesh();
            // 16-bit indices address at most 65535 vertices.
            if (vertexCount > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.vertices = meshData.Vertices;

            if (meshData.Normals.Length == vertexCount)
            {
                mesh.normals = compress ? NarrowNormals(meshData.Normals) : meshData.Normals;
            }
            if (meshData.Colors != null)
            {
                mesh.colors = meshData.Colors;
            }
            for (int channel = 0; channel < meshData.UvChannels.Count; channel++)
            {
                Vector2[] uvs = meshData.UvChannels[channel];
                mesh.SetUVs(channel, compress ? NarrowUvs(uvs) : uvs);
            }
            if (meshData.BoneWeights != null)
            {
                mesh.boneWeights = meshData.BoneWeights.ToArray();
            }
            if (bindposes != null && bindposes.Length > 0)
            {
                mesh.bindposes = bindposes;
            }
            mesh.triangles = meshData.Triangles;
            if (meshData.BlendShapes != null)
            {
                for (int i = 0; i < meshData.BlendShapes.Count; i++)
                {
                    AddBlendShape(mesh, meshData.BlendShapes[i], i);
                }
            }
            mesh.RecalculateBounds();
            // Passing true frees the CPU copy; skinned and blend-shape meshes keep it.
            mesh.UploadMeshData(!settings.KeepReadable);
            return mesh;
        }

        /// <summary>
        /// A target is one frame at full weight (100). Its positions and normals are offsets from
        /// the base mesh. Unnamed targets are named by their index; a repeated name gets the index
        /// appended, since blend shape names must be unique.
        /// </summary>
        private static void AddBlendShape(Mesh mesh, MeshPart part, int index)
        {
            string name = string.IsNullOrEmpty(part.Name) ? index.ToString() : part.Name;
            if (mesh.GetBlendShapeIndex(name) >= 0)
            {
                name = name + "_" + index.ToString();
            }
            mesh.AddBlendShapeFrame(name, 100f, part.Positions, part.Normals, null);
        }

        private static Vector3[] NarrowNormals(Vector3[] normals)
        {
            var result = new Vector3[normals.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                result[i] = new Vector3(ToSnorm8(normals[i].x), ToSnorm8(normals[i].y), ToSnorm8(normals[i].z));
            }
            return result;
        }

        private static float ToSnorm8(float value)
        {
            return (sbyte)Math.Round(Math.Clamp(value, -1f, 1f) * 127f) / 127f;
        }

        private static Vector2[] NarrowUvs(Vector2[] uvs)
        {
            var result = new Vector2[uvs.Length];
            for (int i = 0; i < uvs.Length; i++)
            {
                result[i] = new Vector2((float)(Half)uvs[i].x, (float)(Half)uvs[i].y);
            }
            return result;
        }
    }
}
