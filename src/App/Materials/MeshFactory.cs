/*
 * Builds Unity meshes from MeshData in two ways: through WritableMeshCreation with settings picked
 * from the input, or by assigning the arrays straight onto a new Mesh. Both paths keep the mesh
 * CPU-readable when bindposes or blend shapes are present. BuildMesh also sets Balanced
 * compression when there are no bindposes. ToNativeArray copies a managed matrix array into a
 * NativeArray, which the caller must dispose.
 */
using ModelFormat;
using Valsafen;
using Unity.Collections;
using UnityEngine;

namespace App.Materials
{
    static class MeshFactory
    {

        public static Mesh BuildMesh(MeshData meshData, Matrix4x4[] bindposes = null)
        {
            if (meshData == null)
            {
                return null;
            }

            var settings = WritableMeshCreation.MeshCreationSettings.CreateDefault();
            // Without bindposes the mesh is compressed. With bindposes it is kept readable
            // instead, and compression stays at the default.
            if (bindposes == null || bindposes.Length == 0)
            {
                settings.CompressionLevel = WritableMeshCreationCompressionLevel.Balanced;
            }
            else
            {
                settings.KeepReadable = true;
            }
            // Blend shapes force readability even when no bindposes were given.
            if (meshData.BlendShapes != null && meshData.BlendShapes.Count > 0)
            {
                settings.KeepReadable = true;
            }
            return WritableMeshCreation.CreateMesh(meshData, bindposes, settings);
        }

        public static NativeArray<Matrix4x4> ToNativeArray(Matrix4x4[] managedArray, Allocator allocator = Allocator.TempJob)
        {
            if (managedArray == null || managedArray.Length == 0)
            {
                // Null or empty input still allocates a zero-length array, so the result always
                // needs Dispose.
                return new NativeArray<Matrix4x4>(0, allocator);
            }

            var result = new NativeArray<Matrix4x4>(managedArray.Length, allocator);
            result.CopyFrom(managedArray);
            return result;
        }

        public static Mesh BuildMeshDirect(MeshData meshData, Matrix4x4[] bindposes)
        {
            if (meshData == null)
            {
                return null;
            }

            var mesh = new Mesh();
            // This must run before triangles are assigned, or indices past the 16-bit range would
            // be rejected. For example, 70000 vertices switches the mesh to UInt32 indices.
            if (meshData.Vertices != null && meshData.Vertices.Length > 65535)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.vertices = meshData.Vertices;
            mesh.triangles = meshData.Triangles;
            mesh.normals = meshData.Normals;
            if (meshData.BoneWeights != null)
            {
                mesh.boneWeights = meshData.BoneWeights.ToArray();
            }
            mesh.bindposes = bindposes;

            // Set UV channels
            if (meshData.UvChannels != null)
            {
                for (int channel = 0; channel < meshData.UvChannels.Count; channel++)
                {
                    // The position of a channel in the list becomes its UV channel index.
                    mesh.SetUVs(channel, meshData.UvChannels[channel]);
                }
            }
            if (meshData.Colors != null)
            {
                mesh.colors = meshData.Colors;
            }
            // UploadMeshData(true) frees the CPU-side copy, so only meshes without bindposes or
            // blend shapes give it up.
            bool keepReadable = (bindposes != null && bindposes.Length > 0) || (meshData.BlendShapes != null && meshData.BlendShapes.Count > 0);
            mesh.UploadMeshData(!keepReadable);

            return mesh;
        }
    }
}
