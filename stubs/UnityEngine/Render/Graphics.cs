// Stand-in for the Unity engine: Graphics and RenderParams. Nothing is drawn; each draw call is
// recorded in Graphics.Recorded so a run can be read. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        /// <summary>
        /// Unity's defaults for a material: light probes blended.
        /// </summary>
        public RenderParams(Material material)
        {
            this.material = material;
            this.lightProbeUsage = LightProbeUsage.BlendProbes;
        }

        public Material material { get; set; }

        public LightProbeUsage lightProbeUsage { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// One draw call: the mesh, sub-mesh and material asked for, one matrix per instance, and
        /// whether light probes light it.
        /// </summary>
        public sealed class DrawRecord
        {
            public Mesh mesh;
            public Material material;
            public int subMeshIndex;
            public Matrix4x4[] matrices;
            public int layer;
            public LightProbeUsage lightProbeUsage;
        }

        private const int MaxInstances = 1023;

        /// <summary>
        /// The draw calls of the current frame; cleared when a frame begins.
        /// </summary>
        public static readonly List<DrawRecord> Recorded = new List<DrawRecord>();

        internal static void BeginFrame()
        {
            lock (Recorded)
            {
                Recorded.Clear();
            }
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            Record(mesh, submeshIndex, material, new[] { matrix }, layer);
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count)
        {
            if (matrices == null)
            {
                throw new ArgumentNullException(nameof(matrices));
            }
            CheckInstanced(mesh, material, count, matrices.Length);
            var copy = new Matrix4x4[count];
            Array.Copy(matrices, copy, count);
            Record(mesh, submeshIndex, material, copy, 0);
        }

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, List<Matrix4x4> instanceData)
        {
            if (instanceData == null)
            {
                throw new ArgumentNullException(nameof(instanceData));
            }
            CheckInstanced(mesh, rparams.material, instanceData.Count, instanceData.Count);
            Record(mesh, submeshIndex, rparams.material, instanceData.ToArray(), 0, rparams.lightProbeUsage);
        }

        /// <summary>
        /// The checks Unity makes before an instanced draw.
        /// </summary>
        private static void CheckInstanced(Mesh mesh, Material material, int count, int available)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            if (material == null)
            {
                throw new ArgumentNullException(nameof(material));
            }
            if (!material.enableInstancing)
            {
                throw new InvalidOperationException("Material needs to enable instancing for use with DrawMeshInstanced.");
            }
            if (count < 0 || count > available || count > MaxInstances)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to " + MaxInstances + ".");
            }
        }

        private static void Record(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int layer, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
        {
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount)
            {
                throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            }
            lock (Recorded)
            {
                Recorded.Add(new DrawRecord { mesh = mesh, material = material, subMeshIndex = submeshIndex, matrices = matrices, layer = layer, lightProbeUsage = lightProbeUsage });
            }
        }
    }
}
