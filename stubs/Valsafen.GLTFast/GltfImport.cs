// Stand-in for glTFast's GltfImport (Valsafen.GLTFast): loads a binary glTF (GLB) and instantiates its
// scene through an IInstantiator. The document is parsed by SharpGLTF.Core. Written from its callers
// and the glTF 2.0 specification; not glTFast's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using SharpGLTF.Validation;
using UnityEngine;
using Valsafen.GLTFast.Materials;
using Material = UnityEngine.Material;

namespace Valsafen.GLTFast
{
    public enum AnimationMethod
    {
        /// <summary>
        /// Only Legacy exists in this stub, while glTFast's AnimationMethod also has None and
        /// Mecanim.
        /// </summary>
        Legacy
    }

    /// <summary>
    /// This stub holds only two settings, while glTFast's ImportSettings carries more, such as
    /// mipmap generation and node naming.
    /// </summary>
    public class ImportSettings
    {
        public AnimationMethod AnimationMethod { get; set; } = AnimationMethod.Legacy;

        /// <summary>
        /// Nodes, skins and animations only: no meshes, materials or textures are made.
        /// </summary>
        public bool SkeletonAndAnimationOnly { get; set; }
    }

    /// <summary>
    /// Where external resources would come from; a GLB carries its own, so it is not used.
    /// </summary>
    public interface IDownloadProvider
    {
    }

    /// <summary>
    /// Empty in this stub, while glTFast's ICodeLogger declares methods for errors, warnings and
    /// other messages.
    /// </summary>
    public interface ICodeLogger
    {
    }

    /// <summary>
    /// The imported resources, by their glTF index.
    /// </summary>
    public interface IGltfReadable
    {
        /// <summary>
        /// This stub declares only three members, while glTFast's IGltfReadable also declares
        /// counts and source accessors, among them the source root, nodes and bind poses that
        /// GltfImport here offers only as its own methods.
        /// </summary>
        Material GetMaterial(int index);

        Material GetDefaultMaterial();

        Texture2D GetTexture(int index);
    }

    /// <summary>
    /// LoadGltfBinary parses the GLB (on a worker thread) and makes the meshes, textures, materials,
    /// bind poses and clips; InstantiateSceneAsync hands a scene's nodes to an IInstantiator.
    /// Node transforms and bind poses are passed on as the document gives them (right-handed);
    /// meshes and clips are mirrored on X, see MeshBuilder and AnimationBuilder.
    /// Not supported: external buffers and images, Draco and meshopt compression, GPU instancing,
    /// sparse morph channels beyond what SharpGLTF resolves, and material channels other than the
    /// base colour.
    /// </summary>
    public class GltfImport : IGltfReadable, IDisposable
    {
        readonly IDeferAgent m_DeferAgent;
        readonly IMaterialGenerator m_MaterialGenerator;

        ImportSettings m_Settings;
        ModelRoot m_Model;
        Schema.Root m_Root;
        string[] m_NodeNames;
        MeshResult[] m_MeshResults;
        Texture2D[] m_Textures;
        Material[] m_Materials;
        Matrix4x4[][] m_BindPoses;
        AnimationClip[] m_Clips;

        /// <summary>
        /// The download provider and logger are ignored in this stub, and errors go to
        /// Debug.LogError. A null material generator here leaves the import without textures and
        /// materials, while glTFast falls back to a default generator.
        /// </summary>
        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        {
            m_DeferAgent = deferAgent;
            m_MaterialGenerator = materialGenerator;
        }

        public async Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            m_Settings = importSettings ?? new ImportSettings();
            ModelRoot model;
            try
            {
                var readSettings = new ReadSettings { Validation = ValidationMode.Skip };
                model = await Task.Run(() => ModelRoot.ParseGLB(new ArraySegment<byte>(bytes), readSettings), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Debug.LogError("glTF: could not read the binary glTF: " + ex.Message);
                return false;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            m_Model = model;
            m_Root = BuildSchemaRoot(model);
            m_NodeNames = new string[model.LogicalNodes.Count];
            for (int i = 0; i < m_NodeNames.Length; i++)
            {
                m_NodeNames[i] = model.LogicalNodes[i].Name ?? "Node " + i;
            }

            m_BindPoses = new Matrix4x4[model.LogicalSkins.Count][];
            for (int s = 0; s < m_BindPoses.Length; s++)
            {
                var skin = model.LogicalSkins[s];
                var poses = new Matrix4x4[skin.JointsCount];
                for (int j = 0; j < poses.Length; j++)
                {
                    poses[j] = ToUnity(skin.GetJoint(j).InverseBindMatrix);
                }
                m_BindPoses[s] = poses;
            }

            if (!m_Settings.SkeletonAndAnimationOnly)
            {
                if (m_MaterialGenerator != null)
                {
                    LoadTextures(model);
                    m_Materials = new Material[model.LogicalMaterials.Count];
                    for (int i = 0; i < m_Materials.Length; i++)
                    {
                        m_Materials[i] = m_MaterialGenerator.GenerateMaterial(m_Root.Materials[i], this);
                    }
                }

                m_MeshResults = new MeshResult[model.LogicalMeshes.Count];
                for (int i = 0; i < m_MeshResults.Length; i++)
                {
                    m_MeshResults[i] = MeshBuilder.Build(model.LogicalMeshes[i]);
                    if (!await BreakPoint(cancellationToken))
                    {
                        return false;
                    }
                }
                // A mesh takes the inverse bind matrices of the first skin it is drawn with.
                foreach (var node in model.LogicalNodes)
                {
                    if (node.Mesh != null && node.Skin != null)
                    {
                        var mesh = m_MeshResults[node.Mesh.LogicalIndex].mesh;
                        if (mesh.bindposes == null || mesh.bindposes.Length == 0)
                        {
                            mesh.bindposes = m_BindPoses[node.Skin.LogicalIndex];
                        }
                    }
                }
            }

            if (m_Settings.AnimationMethod == AnimationMethod.Legacy && model.LogicalAnimations.Count > 0)
            {
                m_Clips = AnimationBuilder.Build(model, BuildNodePaths(model));
            }
            return true;
        }

        /// <summary>
        /// A negative or missing scene index takes the default scene; a document without scenes
        /// gives every node without a parent as a root.
        /// </summary>
        public async Task<bool> InstantiateSceneAsync(IInstantiator instantiator, int sceneIndex = -1, CancellationToken cancellationToken = default)
        {
            if (m_Model == null)
            {
                Debug.LogError("glTF: nothing loaded, or the load data was already disposed");
                return false;
            }
            Scene scene = sceneIndex >= 0 && sceneIndex < m_Model.LogicalScenes.Count ? m_Model.LogicalScenes[sceneIndex] : m_Model.DefaultScene;
            IEnumerable<SharpGLTF.Schema2.Node> roots = scene != null ? scene.VisualChildren : m_Model.LogicalNodes.Where(n => n.VisualParent == null);
            var rootList = roots.ToList();
            uint[] rootIndices = rootList.Select(n => (uint)n.LogicalIndex).ToArray();

            instantiator.BeginScene(scene?.Name, rootIndices);

            // Parents before children.
            var ordered = new List<SharpGLTF.Schema2.Node>();
            var stack = new Stack<SharpGLTF.Schema2.Node>(Enumerable.Reverse(rootList));
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                ordered.Add(node);
                foreach (var child in node.VisualChildren.Reverse())
                {
                    stack.Push(child);
                }
            }

            foreach (var node in ordered)
            {
                if (!node.LocalTransform.TryDecompose(out System.Numerics.Vector3 s, out System.Numerics.Quaternion r, out System.Numerics.Vector3 t))
                {
                    s = System.Numerics.Vector3.One;
                    r = System.Numerics.Quaternion.Identity;
                    t = System.Numerics.Vector3.Zero;
                }
                uint? parentIndex = node.VisualParent != null ? (uint)node.VisualParent.LogicalIndex : null;
                instantiator.CreateNode((uint)node.LogicalIndex, parentIndex, new Vector3(t.X, t.Y, t.Z), new Quaternion(r.X, r.Y, r.Z, r.W), new Vector3(s.X, s.Y, s.Z));
                instantiator.SetNodeName((uint)node.LogicalIndex, m_NodeNames[node.LogicalIndex]);
            }
            if (!await BreakPoint(cancellationToken))
            {
                return false;
            }

            foreach (var node in ordered)
            {
                uint nodeIndex = (uint)node.LogicalIndex;
                if (node.Mesh != null && m_MeshResults != null)
                {
                    uint[] joints = null;
                    uint? rootJoint = null;
                    if (node.Skin != null)
                    {
                        joints = m_Root.Skins[node.Skin.LogicalIndex].joints;
                        int skeleton = m_Root.Skins[node.Skin.LogicalIndex].skeleton;
                        rootJoint = skeleton >= 0 ? (uint)skeleton : null;
                    }
                    float[] weights = null;
                    if (MeshBuilder.GetTargetCount(node.Mesh) > 0)
                    {
                        var source = node.MorphWeights != null && node.MorphWeights.Count > 0 ? node.MorphWeights : node.Mesh.MorphWeights;
                        weights = source?.Select(w => w * 100f).ToArray();
                    }
                    instantiator.AddPrimitive(nodeIndex, node.Mesh.Name, m_MeshResults[node.Mesh.LogicalIndex], joints, rootJoint, weights, 0);
                }
                if (node.Camera != null)
                {
                    instantiator.AddCamera(nodeIndex, (uint)node.Camera.LogicalIndex);
                }
                if (node.PunctualLight != null)
                {
                    instantiator.AddLightPunctual(nodeIndex, (uint)node.PunctualLight.LogicalIndex);
                }
            }
            if (!await BreakPoint(cancellationToken))
            {
                return false;
            }

            if (m_Clips != null)
            {
                instantiator.AddAnimation(m_Clips);
            }
            instantiator.EndScene(rootIndices);
            return true;
        }

        public Schema.Root GetSourceRoot()
        {
            return m_Root;
        }

        public Schema.Node GetSourceNode(int index)
        {
            return m_Root?.Nodes != null && index >= 0 && index < m_Root.Nodes.Length ? m_Root.Nodes[index] : null;
        }

        /// <summary>
        /// The skin's inverse bind matrices in Unity's layout, as the document gives them (not
        /// mirrored); identity where the skin gives none.
        /// </summary>
        public Matrix4x4[] GetBindPoses(int skinIndex)
        {
            return m_BindPoses != null && skinIndex >= 0 && skinIndex < m_BindPoses.Length ? m_BindPoses[skinIndex] : null;
        }

        public Material GetMaterial(int index)
        {
            return m_Materials != null && index >= 0 && index < m_Materials.Length ? m_Materials[index] : null;
        }

        public Material GetDefaultMaterial()
        {
            return m_MaterialGenerator?.GetDefaultMaterial();
        }

        public Texture2D GetTexture(int index)
        {
            return m_Textures != null && index >= 0 && index < m_Textures.Length ? m_Textures[index] : null;
        }

        /// <summary>
        /// Drops the parsed document and its buffers; the meshes, materials, textures and clips
        /// stay, and no further scene can be instantiated.
        /// </summary>
        public void DisposeVolatileData()
        {
            m_Model = null;
        }

        /// <summary>
        /// Destroys everything the import made.
        /// </summary>
        public void Dispose()
        {
            DisposeVolatileData();
            if (m_MeshResults != null)
            {
                foreach (var result in m_MeshResults)
                {
                    DestroyObject(result?.mesh);
                }
                m_MeshResults = null;
            }
            DestroyAll(m_Materials);
            m_Materials = null;
            DestroyAll(m_Textures);
            m_Textures = null;
            DestroyAll(m_Clips);
            m_Clips = null;
        }

        async Task<bool> BreakPoint(CancellationToken cancellationToken)
        {
            if (m_DeferAgent != null)
            {
                await m_DeferAgent.BreakPoint();
            }
            return !cancellationToken.IsCancellationRequested;
        }

        void LoadTextures(ModelRoot model)
        {
            m_Textures = new Texture2D[model.LogicalTextures.Count];
            for (int i = 0; i < m_Textures.Length; i++)
            {
                var texture = model.LogicalTextures[i];
                // A KTX2 or WebP primary image may come with a PNG or JPEG fallback.
                Image image = texture.PrimaryImage;
                if (image != null && !(image.Content.IsPng || image.Content.IsJpg))
                {
                    image = texture.FallbackImage;
                }
                if (image == null || !(image.Content.IsPng || image.Content.IsJpg))
                {
                    continue;
                }
                var texture2D = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (ImageConversion.LoadImage(texture2D, image.Content.Content.ToArray()))
                {
                    texture2D.name = image.Name ?? texture.Name;
                    m_Textures[i] = texture2D;
                }
                else
                {
                    DestroyObject(texture2D);
                }
            }
        }

        static Schema.Root BuildSchemaRoot(ModelRoot model)
        {
            var root = new Schema.Root();
            root.Nodes = model.LogicalNodes.Select(n => new Schema.Node { name = n.Name }).ToArray();
            root.Skins = model.LogicalSkins.Select(s => new Schema.Skin
            {
                joints = s.Joints.Select(j => (uint)j.LogicalIndex).ToArray(),
                skeleton = s.Skeleton != null ? s.Skeleton.LogicalIndex : -1
            }).ToArray();
            root.Animations = model.LogicalAnimations.Select(a => new Schema.Animation
            {
                Channels = a.Channels.Select(c => new Schema.AnimationChannel
                {
                    Target = new Schema.AnimationChannelTarget
                    {
                        node = c.TargetNode != null ? c.TargetNode.LogicalIndex : -1,
                        path = ToPath(c.TargetNodePath)
                    }
                }).ToArray()
            }).ToArray();
            root.Materials = model.LogicalMaterials.Select(ToSchemaMaterial).ToArray();
            return root;
        }

        static Schema.AnimationChannelBase.Path ToPath(PropertyPath path)
        {
            switch (path)
            {
                case PropertyPath.translation:
                    return Schema.AnimationChannelBase.Path.Translation;
                case PropertyPath.rotation:
                    return Schema.AnimationChannelBase.Path.Rotation;
                case PropertyPath.scale:
                    return Schema.AnimationChannelBase.Path.Scale;
                case PropertyPath.weights:
                    return Schema.AnimationChannelBase.Path.Weights;
                case PropertyPath.pointer:
                    return Schema.AnimationChannelBase.Path.Pointer;
                default:
                    return Schema.AnimationChannelBase.Path.Unknown;
            }
        }

        static Schema.Material ToSchemaMaterial(SharpGLTF.Schema2.Material material)
        {
            var result = new Schema.Material
            {
                name = material.Name,
                alphaMode = material.Alpha == AlphaMode.MASK ? Schema.AlphaMode.Mask : material.Alpha == AlphaMode.BLEND ? Schema.AlphaMode.Blend : Schema.AlphaMode.Opaque,
                alphaCutoff = material.AlphaCutoff,
                doubleSided = material.DoubleSided,
                unlit = material.Unlit
            };
            if (material.TryGetChannel("BaseColor", out MaterialChannel channel))
            {
                var color = channel.Color;
                result.baseColorFactor = new Color(color.X, color.Y, color.Z, color.W);
                if (channel.Texture != null)
                {
                    result.baseColorTexture = channel.Texture.LogicalIndex;
                }
            }
            return result;
        }

        /// <summary>
        /// Each node's path of names from the instantiation root, as clips bind their curves.
        /// </summary>
        string[] BuildNodePaths(ModelRoot model)
        {
            var paths = new string[model.LogicalNodes.Count];
            for (int i = 0; i < paths.Length; i++)
            {
                var names = new List<string>();
                for (var node = model.LogicalNodes[i]; node != null; node = node.VisualParent)
                {
                    names.Add(m_NodeNames[node.LogicalIndex]);
                }
                names.Reverse();
                paths[i] = string.Join("/", names);
            }
            return paths;
        }

        /// <summary>
        /// glTF matrices are column-major for column vectors; SharpGLTF holds them transposed, in
        /// System.Numerics' row-vector layout.
        /// </summary>
        static Matrix4x4 ToUnity(System.Numerics.Matrix4x4 m)
        {
            var result = new Matrix4x4();
            result.m00 = m.M11; result.m01 = m.M21; result.m02 = m.M31; result.m03 = m.M41;
            result.m10 = m.M12; result.m11 = m.M22; result.m12 = m.M32; result.m13 = m.M42;
            result.m20 = m.M13; result.m21 = m.M23; result.m22 = m.M33; result.m23 = m.M43;
            result.m30 = m.M14; result.m31 = m.M24; result.m32 = m.M34; result.m33 = m.M44;
            return result;
        }

        static void DestroyAll(UnityEngine.Object[] objects)
        {
            if (objects == null)
            {
                return;
            }
            foreach (var obj in objects)
            {
                DestroyObject(obj);
            }
        }

        static void DestroyObject(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }
    }
}
