// Stand-in for the Unity engine: Mesh (held as plain data), MeshTopology. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps each vertex stream as a private array, each sub-mesh as an index list with its
    /// topology and base vertex, and blend shapes as named lists of frames. Its array setters and
    /// getters copy, and its per-vertex setters check lengths against the vertex count. CopyFrom
    /// and CloneObject copy all of this state. MeshTopology lacks Unity's LineStrip value.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        Points = 5
    }

    /// <summary>
    /// A mesh as data: vertex streams, sub-meshes, skin and blend shapes. The getters of array
    /// properties return copies, as Unity's do. The data stays on the CPU even after
    /// UploadMeshData(true), so a run can still be read.
    /// </summary>
    public sealed class Mesh : Object
    {
        private sealed class SubMesh
        {
            public int[] indices = Array.Empty<int>();
            public MeshTopology topology = MeshTopology.Triangles;
            public int baseVertex;
        }

        internal sealed class BlendShapeFrame
        {
            public float weight;
            public Vector3[] deltaVertices;
            public Vector3[] deltaNormals;
            public Vector3[] deltaTangents;
        }

        internal sealed class BlendShape
        {
            public string name;
            public List<BlendShapeFrame> frames = new List<BlendShapeFrame>();
        }

        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private readonly Vector2[][] m_UVs = new Vector2[8][];
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        private List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        private List<BlendShape> m_BlendShapes = new List<BlendShape>();
        private Bounds m_Bounds;

        public Mesh()
        {
            name = string.Empty;
        }

        /// <summary>
        /// Nothing here checks the vertex count against this format, while Unity rejects more than
        /// 65535 vertices while it is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public bool isReadable { get; private set; } = true;

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        /// <summary>
        /// Read-only here, and changed only by RecalculateBounds, Clear and copying, while Unity's
        /// bounds can also be assigned.
        /// </summary>
        public Bounds bounds
        {
            get { return m_Bounds; }
        }

        public Vector3[] vertices
        {
            get { return Copy(m_Vertices); }
            set
            {
                Vector3[] newVertices = Copy(value);
                if (newVertices.Length != m_Vertices.Length)
                {
                    // The other per-vertex streams follow the new vertex count, as in Unity.
                    m_Normals = Resize(m_Normals, newVertices.Length);
                    m_Tangents = Resize(m_Tangents, newVertices.Length);
                    m_Colors = Resize(m_Colors, newVertices.Length);
                    m_BoneWeights = Resize(m_BoneWeights, newVertices.Length);
                    for (int i = 0; i < m_UVs.Length; i++)
                    {
                        m_UVs[i] = m_UVs[i] == null ? null : Resize(m_UVs[i], newVertices.Length);
                    }
                }
                m_Vertices = newVertices;
            }
        }

        public Vector3[] normals
        {
            get { return Copy(m_Normals); }
            set { CheckChannel(value, nameof(normals), ref m_Normals); }
        }

        public Vector4[] tangents
        {
            get { return Copy(m_Tangents); }
            set { CheckChannel(value, nameof(tangents), ref m_Tangents); }
        }

        public Color[] colors
        {
            get { return Copy(m_Colors); }
            set { CheckChannel(value, nameof(colors), ref m_Colors); }
        }

        /// <summary>
        /// Only a getter here, while Unity's uv can also be assigned; in this stub, SetUVs(0, ...)
        /// does that.
        /// </summary>
        public Vector2[] uv
        {
            get { return GetUVs(0); }
        }

        public BoneWeight[] boneWeights
        {
            get { return Copy(m_BoneWeights); }
            set { CheckChannel(value, nameof(boneWeights), ref m_BoneWeights); }
        }

        public Matrix4x4[] bindposes
        {
            get { return Copy(m_Bindposes); }
            set { m_Bindposes = Copy(value); }
        }

        /// <summary>
        /// All triangle indices of every triangle sub-mesh, in sub-mesh order. Setting it leaves
        /// one sub-mesh and recalculates the bounds.
        /// </summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_SubMeshes.Count; i++)
                {
                    if (m_SubMeshes[i].topology == MeshTopology.Triangles)
                    {
                        all.AddRange(GetIndices(i));
                    }
                }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<SubMesh> { new SubMesh() };
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new SubMesh());
                }
                if (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
            }
        }

        public int blendShapeCount
        {
            get { return m_BlendShapes.Count; }
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            CheckUVChannel(channel);
            Vector2[] stored = m_UVs[channel] ?? Array.Empty<Vector2>();
            if (CheckChannel(uvs, "uv", ref stored))
            {
                m_UVs[channel] = stored.Length == 0 ? null : stored;
            }
        }

        public Vector2[] GetUVs(int channel)
        {
            CheckUVChannel(channel);
            return m_UVs[channel] == null ? Array.Empty<Vector2>() : Copy(m_UVs[channel]);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            CheckSubMesh(submesh);
            indices = indices ?? Array.Empty<int>();
            // As in Unity, bad indices are logged and the sub-mesh is left unchanged.
            if ((topology == MeshTopology.Triangles && indices.Length % 3 != 0) || (topology == MeshTopology.Quads && indices.Length % 4 != 0))
            {
                Debug.LogError("Failed setting triangles. The number of supplied indices does not match the topology.");
                return;
            }
            foreach (int index in indices)
            {
                int vertex = index + baseVertex;
                if (vertex < 0 || vertex >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            m_SubMeshes[submesh] = new SubMesh { indices = Copy(indices), topology = topology, baseVertex = baseVertex };
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        /// <summary>
        /// The indices of a sub-mesh with its base vertex added.
        /// </summary>
        public int[] GetIndices(int submesh)
        {
            CheckSubMesh(submesh);
            SubMesh sub = m_SubMeshes[submesh];
            var result = new int[sub.indices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = sub.indices[i] + sub.baseVertex;
            }
            return result;
        }

        public MeshTopology GetTopology(int submesh)
        {
            CheckSubMesh(submesh);
            return m_SubMeshes[submesh].topology;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (shapeName == null)
            {
                throw new ArgumentNullException(nameof(shapeName));
            }
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length)
            {
                throw new ArgumentException("Blend shape vertex count must match the mesh vertex count.", nameof(deltaVertices));
            }
            if ((deltaNormals != null && deltaNormals.Length != m_Vertices.Length) || (deltaTangents != null && deltaTangents.Length != m_Vertices.Length))
            {
                throw new ArgumentException("Blend shape normal and tangent counts must match the mesh vertex count.");
            }
            BlendShape shape = m_BlendShapes.Find(s => s.name == shapeName);
            if (shape == null)
            {
                shape = new BlendShape { name = shapeName };
                m_BlendShapes.Add(shape);
            }
            else if (shape.frames.Count > 0 && frameWeight <= shape.frames[shape.frames.Count - 1].weight)
            {
                throw new ArgumentException("Blend shape frame weights must increase.", nameof(frameWeight));
            }
            shape.frames.Add(new BlendShapeFrame
            {
                weight = frameWeight,
                deltaVertices = Copy(deltaVertices),
                deltaNormals = deltaNormals == null ? null : Copy(deltaNormals),
                deltaTangents = deltaTangents == null ? null : Copy(deltaTangents)
            });
        }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            return m_BlendShapes.FindIndex(s => s.name == blendShapeName);
        }

        /// <summary>
        /// keepVertexLayout is ignored here, while in Unity true keeps the mesh's vertex attribute
        /// layout.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color>();
            Array.Clear(m_UVs, 0, m_UVs.Length);
            m_BoneWeights = Array.Empty<BoneWeight>();
            m_SubMeshes = new List<SubMesh> { new SubMesh() };
            m_BlendShapes.Clear();
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_Vertices[0];
            Vector3 max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                min = Vector3.Min(min, m_Vertices[i]);
                max = Vector3.Max(max, m_Vertices[i]);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Area-weighted face normals summed per vertex over the triangle sub-meshes.
        /// </summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_SubMeshes[s].topology != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] indices = GetIndices(s);
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 faceNormal = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    result[a] += faceNormal;
                    result[b] += faceNormal;
                    result[c] += faceNormal;
                }
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].normalized;
            }
            m_Normals = result;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                isReadable = false;
            }
        }

        internal BlendShape GetBlendShapeData(int shapeIndex)
        {
            return m_BlendShapes[shapeIndex];
        }

        /// <summary>
        /// Copies every stream and sub-mesh; skin and blend shapes only when asked.
        /// </summary>
        internal void CopyFrom(Mesh source, bool withSkinAndBlendShapes)
        {
            m_Vertices = Copy(source.m_Vertices);
            m_Normals = Copy(source.m_Normals);
            m_Tangents = Copy(source.m_Tangents);
            m_Colors = Copy(source.m_Colors);
            for (int i = 0; i < m_UVs.Length; i++)
            {
                m_UVs[i] = source.m_UVs[i] == null ? null : Copy(source.m_UVs[i]);
            }
            m_SubMeshes = new List<SubMesh>();
            foreach (SubMesh sub in source.m_SubMeshes)
            {
                m_SubMeshes.Add(new SubMesh { indices = Copy(sub.indices), topology = sub.topology, baseVertex = sub.baseVertex });
            }
            indexFormat = source.indexFormat;
            m_Bounds = source.m_Bounds;
            if (withSkinAndBlendShapes)
            {
                m_BoneWeights = Copy(source.m_BoneWeights);
                m_Bindposes = Copy(source.m_Bindposes);
                m_BlendShapes = new List<BlendShape>();
                foreach (BlendShape shape in source.m_BlendShapes)
                {
                    var copy = new BlendShape { name = shape.name };
                    foreach (BlendShapeFrame frame in shape.frames)
                    {
                        copy.frames.Add(new BlendShapeFrame
                        {
                            weight = frame.weight,
                            deltaVertices = Copy(frame.deltaVertices),
                            deltaNormals = frame.deltaNormals == null ? null : Copy(frame.deltaNormals),
                            deltaTangents = frame.deltaTangents == null ? null : Copy(frame.deltaTangents)
                        });
                    }
                    m_BlendShapes.Add(copy);
                }
            }
            else
            {
                m_BoneWeights = Array.Empty<BoneWeight>();
                m_Bindposes = Array.Empty<Matrix4x4>();
                m_BlendShapes = new List<BlendShape>();
            }
        }

        internal override Object CloneObject()
        {
            var clone = new Mesh { name = name };
            clone.CopyFrom(this, true);
            clone.isReadable = isReadable;
            return clone;
        }

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                throw new IndexOutOfRangeException("Failed getting or setting sub-mesh " + submesh + ": the mesh has " + m_SubMeshes.Count + ".");
            }
        }

        private static void CheckUVChannel(int channel)
        {
            if (channel < 0 || channel > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "The UV channel must be 0 to 7.");
            }
        }

        /// <summary>
        /// Per-vertex data must have one entry per vertex; null or empty clears the channel. A
        /// wrong length is logged and leaves the channel as it was, as in Unity.
        /// </summary>
        private bool CheckChannel<T>(T[] values, string channel, ref T[] target)
        {
            if (values == null || values.Length == 0)
            {
                target = Array.Empty<T>();
                return true;
            }
            if (values.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return false;
            }
            target = Copy(values);
            return true;
        }

        private static T[] Resize<T>(T[] values, int length)
        {
            if (values.Length == 0)
            {
                return values;
            }
            var result = new T[length];
            Array.Copy(values, result, Math.Min(values.Length, length));
            return result;
        }

        private static T[] Copy<T>(T[] values)
        {
            if (values == null || values.Length == 0)
            {
                return Array.Empty<T>();
            }
            return (T[])values.Clone();
        }
    }
}
