// Stand-in for the Unity engine: Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter.
// Nothing is drawn; SkinnedMeshRenderer really skins its mesh for BakeMesh and bounds.
// Not Unity's code.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds renderer state without drawing anything. Materials and bones are copied on the way in
    /// and out, so callers never share the stored arrays. Bounds come from the transform alone,
    /// from the filter's mesh box moved through TransformBounds, or, for SkinnedMeshRenderer, from
    /// the skinned vertices. Skin applies weighted blend shapes through ApplyBlendShapes and
    /// AddDeltas, then blends up to four bone matrices per vertex into world space. Both the bounds
    /// getter and BakeMesh call it, and BakeMesh moves the result back into the renderer's space
    /// before writing it over the target mesh.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        }

        /// <summary>
        /// Get-only here, while Unity's sharedMaterial can also be set; in this class the first
        /// slot is set through sharedMaterials or the material setter.
        /// </summary>
        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
        }

        /// <summary>
        /// The stand-in does not make per-renderer copies: this is the first shared material.
        /// </summary>
        public Material material
        {
            set { SetFirstMaterial(value); }
        }

        /// <summary>
        /// The world-space box around what the renderer shows.
        /// </summary>
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        private void SetFirstMaterial(Material value)
        {
            if (m_Materials.Length == 0)
            {
                m_Materials = new Material[1];
            }
            m_Materials[0] = value;
        }

        /// <summary>
        /// The axis-aligned box around the eight corners of a box moved by a matrix.
        /// </summary>
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Vector3 first = matrix.MultiplyPoint3x4(min);
            Vector3 resultMin = first;
            Vector3 resultMax = first;
            for (int corner = 1; corner < 8; corner++)
            {
                var p = new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z);
                Vector3 world = matrix.MultiplyPoint3x4(p);
                resultMin = Vector3.Min(resultMin, world);
                resultMax = Vector3.Max(resultMax, world);
            }
            return new Bounds((resultMin + resultMax) * 0.5f, resultMax - resultMin);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = gameObject.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    return base.bounds;
                }
                return TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The stand-in does not make a per-filter copy: this is the shared mesh.
        /// </summary>
        public Mesh mesh
        {
            set { sharedMesh = value; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = Array.Empty<Transform>();
        private float[] m_BlendShapeWeights = Array.Empty<float>();

        public Mesh sharedMesh { get; set; }

        public Transform rootBone { get; set; }

        /// <summary>
        /// Stored but never read. The bounds below are recomputed from the posed vertices on every
        /// call, whereas in Unity this flag decides whether the bounds follow the animated mesh or
        /// stay at the renderer's local bounds.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }
        }

        /// <summary>
        /// Weights are on Unity's 0..100 scale. An index outside the mesh's blend shapes is ignored.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            int count = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= count)
            {
                return;
            }
            if (m_BlendShapeWeights.Length < count)
            {
                Array.Resize(ref m_BlendShapeWeights, count);
            }
            m_BlendShapeWeights[index] = value;
        }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;
        }

        /// <summary>
        /// The world-space box around the skinned vertices in the current pose.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = sharedMesh;
                if (mesh == null || mesh.vertexCount == 0)
                {
                    return base.bounds;
                }
                Vector3[] world = Skin(mesh, out _, out _);
                Vector3 min = world[0];
                Vector3 max = world[0];
                for (int i = 1; i < world.Length; i++)
                {
                    min = Vector3.Min(min, world[i]);
                    max = Vector3.Max(max, world[i]);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public void BakeMesh(Mesh mesh)
        {
            BakeMesh(mesh, false);
        }

        /// <summary>
        /// Writes the mesh as currently posed: blend shapes by their weights, then each vertex
        /// moved by its bones (bone localToWorldMatrix * bindpose, weighted). The result is in
        /// this renderer's space, without its scale unless useScale is set.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            Mesh source = sharedMesh;
            if (source == null)
            {
                mesh.Clear();
                return;
            }
            Vector3[] worldVertices = Skin(source, out Vector3[] worldNormals, out Vector4[] worldTangents);

            Matrix4x4 rendererSpace = useScale
                ? transform.localToWorldMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            Matrix4x4 toRenderer = rendererSpace.inverse;
            for (int i = 0; i < worldVertices.Length; i++)
            {
                worldVertices[i] = toRenderer.MultiplyPoint3x4(worldVertices[i]);
            }
            if (worldNormals != null)
            {
                for (int i = 0; i < worldNormals.Length; i++)
                {
                    worldNormals[i] = toRenderer.MultiplyVector(worldNormals[i]).normalized;
                }
            }
            if (worldTangents != null)
            {
                for (int i = 0; i < worldTangents.Length; i++)
                {
                    Vector3 t = toRenderer.MultiplyVector(new Vector3(worldTangents[i].x, worldTangents[i].y, worldTangents[i].z)).normalized;
                    worldTangents[i] = new Vector4(t.x, t.y, t.z, worldTangents[i].w);
                }
            }

            string bakedName = mesh.name;
            mesh.Clear();
            mesh.CopyFrom(source, false);
            mesh.name = bakedName;
            mesh.vertices = worldVertices;
            mesh.normals = worldNormals;
            mesh.tangents = worldTangents;
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Blend-shaped and skinned vertices (and normals and tangents, null when the mesh has
        /// none) in world space.
        /// </summary>
        private Vector3[] Skin(Mesh mesh, out Vector3[] normals, out Vector4[] tangents)
        {
            Vector3[] vertices = mesh.vertices;
            normals = mesh.normals;
            tangents = mesh.tangents;
            if (normals.Length == 0)
            {
                normals = null;
            }
            if (tangents.Length == 0)
            {
                tangents = null;
            }
            ApplyBlendShapes(mesh, vertices, normals, tangents);

            Matrix4x4 rendererToWorld = transform.localToWorldMatrix;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] bindposes = mesh.bindposes;
            int boneCount = Math.Min(m_Bones.Length, bindposes.Length);
            bool skinned = boneCount > 0 && weights.Length == vertices.Length;

            Matrix4x4[] skinMatrices = null;
            if (skinned)
            {
                skinMatrices = new Matrix4x4[boneCount];
                for (int b = 0; b < boneCount; b++)
                {
                    skinMatrices[b] = m_Bones[b] != null ? m_Bones[b].localToWorldMatrix * bindposes[b] : rendererToWorld;
                }
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                if (!skinned)
                {
                    vertices[i] = rendererToWorld.MultiplyPoint3x4(vertices[i]);
                    if (normals != null)
                    {
                        normals[i] = rendererToWorld.MultiplyVector(normals[i]).normalized;
                    }
                    if (tangents != null)
                    {
                        tangents[i] = MoveTangent(rendererToWorld, tangents[i]);
                    }
                    continue;
                }

                BoneWeight w = weights[i];
                Vector3 v = vertices[i];
                Vector3 position = Vector3.zero;
                Vector3 normal = Vector3.zero;
                Vector3 tangent = Vector3.zero;
                float total = 0f;
                for (int k = 0; k < 4; k++)
                {
                    int boneIndex;
                    float weight;
                    switch (k)
                    {
                        case 0: boneIndex = w.boneIndex0; weight = w.weight0; break;
                        case 1: boneIndex = w.boneIndex1; weight = w.weight1; break;
                        case 2: boneIndex = w.boneIndex2; weight = w.weight2; break;
                        default: boneIndex = w.boneIndex3; weight = w.weight3; break;
                    }
                    if (weight == 0f || boneIndex < 0 || boneIndex >= boneCount)
                    {
                        continue;
                    }
                    Matrix4x4 m = skinMatrices[boneIndex];
                    position += m.MultiplyPoint3x4(v) * weight;
                    if (normals != null)
                    {
                        normal += m.MultiplyVector(normals[i]) * weight;
                    }
                    if (tangents != null)
                    {
                        tangent += m.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)) * weight;
                    }
                    total += weight;
                }
                if (total <= 0f)
                {
                    // A vertex with no usable bone stays with the renderer.
                    vertices[i] = rendererToWorld.MultiplyPoint3x4(v);
                    if (normals != null)
                    {
                        normals[i] = rendererToWorld.MultiplyVector(normals[i]).normalized;
                    }
                    if (tangents != null)
                    {
                        tangents[i] = MoveTangent(rendererToWorld, tangents[i]);
                    }
                    continue;
                }
                vertices[i] = position;
                if (normals != null)
                {
                    normals[i] = normal.normalized;
                }
                if (tangents != null)
                {
                    Vector3 t = tangent.normalized;
                    tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
                }
            }
            return vertices;
        }

        private static Vector4 MoveTangent(Matrix4x4 m, Vector4 tangent)
        {
            Vector3 t = m.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
            return new Vector4(t.x, t.y, t.z, tangent.w);
        }

        /// <summary>
        /// Adds each weighted blend shape: below the first frame's weight the first frame is
        /// scaled from zero; between frames the two neighbours are interpolated; past the last
        /// frame the last two are extrapolated.
        /// </summary>
        private void ApplyBlendShapes(Mesh mesh, Vector3[] vertices, Vector3[] normals, Vector4[] tangents)
        {
            int count = Math.Min(mesh.blendShapeCount, m_BlendShapeWeights.Length);
            for (int s = 0; s < count; s++)
            {
                float weight = m_BlendShapeWeights[s];
                if (weight == 0f)
                {
                    continue;
                }
                var frames = mesh.GetBlendShapeData(s).frames;
                if (frames.Count == 0)
                {
                    continue;
                }
                Mesh.BlendShapeFrame from = null;
                Mesh.BlendShapeFrame to = frames[0];
                float fromWeight = 0f;
                for (int f = 1; f < frames.Count && weight > to.weight; f++)
                {
                    from = to;
                    to = frames[f];
                }
                if (from != null)
                {
                    fromWeight = from.weight;
                }
                float span = to.weight - fromWeight;
                float t = span != 0f ? (weight - fromWeight) / span : 1f;
                AddDeltas(vertices, from?.deltaVertices, to.deltaVertices, t);
                if (normals != null)
                {
                    AddDeltas(normals, from?.deltaNormals, to.deltaNormals, t);
                }
                if (tangents != null && (to.deltaTangents != null || from?.deltaTangents != null))
                {
                    for (int i = 0; i < tangents.Length; i++)
                    {
                        Vector3 a = from?.deltaTangents != null ? from.deltaTangents[i] : Vector3.zero;
                        Vector3 b = to.deltaTangents != null ? to.deltaTangents[i] : Vector3.zero;
                        Vector3 d = a + (b - a) * t;
                        tangents[i] = new Vector4(tangents[i].x + d.x, tangents[i].y + d.y, tangents[i].z + d.z, tangents[i].w);
                    }
                }
            }
        }

        private static void AddDeltas(Vector3[] target, Vector3[] from, Vector3[] to, float t)
        {
            if (from == null && to == null)
            {
                return;
            }
            for (int i = 0; i < target.Length; i++)
            {
                Vector3 a = from != null ? from[i] : Vector3.zero;
                Vector3 b = to != null ? to[i] : Vector3.zero;
                target[i] += a + (b - a) * t;
            }
        }
    }
}
