/*
 * Builds a GameObject hierarchy for glTF content. CreateNode makes and parents one object per node
 * index in NodeObjects, and SetNodeName and AddPrimitive then attach names, renderers and
 * materials to those objects. EndScene fills NodeTransforms and mirrors positions, rotations and
 * bindposes across the X axis for everything under the scene's root nodes. Nodes must exist before
 * children, primitives or bones refer to them, because a missing index only logs a warning or
 * leaves an empty slot. DestroyNodes tears down the recorded objects and resets both collections.
 */
using App.Materials;
using Valsafen.GLTFast;
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Valsafen
{

    [UnityEngine.Scripting.Preserve]
    public class GltfInstantiator : IInstantiator
    {
        public GltfInstantiator(Transform rootNode, IGltfReadable gltf=null, bool skeletonOnly = false)
        {
            this.m_RootNode = rootNode;
            this.m_Gltf = gltf;
            this.SkeletonOnly = skeletonOnly;
        }

        /// <summary>
        /// Filled by EndScene and indexed by node index. Its length is the largest index plus one,
        /// and slots for absent or destroyed nodes stay null.
        /// </summary>
        internal Transform[] NodeTransforms;
        Transform m_RootNode;
        IGltfReadable m_Gltf;
        /// <summary>
        /// When true, AddPrimitive returns at once, so only the node transforms are built.
        /// </summary>
        internal bool SkeletonOnly;
        /// <summary>
        /// Lookups elsewhere test values with == null, which also skips objects Unity has already
        /// destroyed.
        /// </summary>
        internal Dictionary<uint, GameObject> NodeObjects = new Dictionary<uint, GameObject>();

        internal void DestroyNodes() {
            foreach (var kvp in NodeObjects) {
                if (!ReferenceEquals(kvp.Value, null)) {
                    // Destroy only works in play mode and is deferred to the end of the frame; the
                    // editor needs DestroyImmediate.
                    if (Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(kvp.Value);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(kvp.Value);
                    }
                }
            }
            NodeObjects.Clear();
            NodeTransforms = null;
        }

        public void BeginScene(string name, uint[] rootNodeIndices) { }

        /// <summary>
        /// Runs after all nodes exist. It first builds the index-to-transform array, then converts
        /// the poses of every object under the given roots.
        /// </summary>
        public void EndScene(uint[] rootNodeIndices) {
            // GetNodes
            uint maxIndex = 0;
            // For keys {0, 3, 7}, maxIndex is 7, so the array has length 8 and slots 1, 2, 4, 5
            // and 6 stay null.
            foreach (uint index in NodeObjects.Keys) {
                if (index > maxIndex) {
                    maxIndex = index;
                }
            }
            NodeTransforms = new Transform[maxIndex + 1];
            foreach (KeyValuePair<uint, GameObject> pair in NodeObjects) {
                if (pair.Value == null) {
                    // Skip dummy nodes
                    continue;
                }
                NodeTransforms[pair.Key] = pair.Value.transform;
            }

            // With no root list, NodeTransforms is still filled but no conversion happens.
            if (rootNodeIndices != null)
            {
                // Convert transforms for root nodes and all their children
                // First, capture all world transforms
                var worldTransforms = new Dictionary<Transform, (Vector3 pos, Quaternion rot)>();
                // All world poses are read before any is written, since moving a parent would
                // shift its children and they would then be read already moved. The lookup
                // includes each root itself and inactive children, and the dictionary holds a
                // transform only once even if roots overlap.
                foreach (uint rootNodeIndex in rootNodeIndices)
                {
                    if (NodeObjects.TryGetValue(rootNodeIndex, out GameObject rootNodeGo) && rootNodeGo != null)
                    {
                        foreach (Transform child in rootNodeGo.GetComponentsInChildren<Transform>(true))
                        {
                            worldTransforms[child] = (child.position, child.rotation);
                        }
                    }
                }

                // Then set converted positions
                foreach (var kvp in worldTransforms)
                {
                    var t = kvp.Key;
                    (Vector3 pos, Quaternion rot) = kvp.Value;
                    // Negating X mirrors across the YZ plane; for example, world position (1, 2,
                    // 3) becomes (-1, 2, 3).
                    t.position = new Vector3(-pos.x, pos.y, pos.z);
                    t.rotation = ConvertRotationToLeftHanded(rot);
                }

                // Each root's local rotation after mirroring is saved in GltfRootNaturalRotation,
                // reusing an existing component, and the root is then reset to zero position and
                // identity rotation under its parent.
                foreach (uint rootNodeIndex in rootNodeIndices)
                {
                    if (NodeObjects.TryGetValue(rootNodeIndex, out GameObject rootNodeGo) && rootNodeGo != null)
                    {
                        var rootComponent = rootNodeGo.GetComponent<GltfRootNaturalRotation>();
                        if (rootComponent == null)
                        {
                            rootComponent = rootNodeGo.AddComponent<GltfRootNaturalRotation>();
                        }
                        rootComponent.NaturalLocalRotation = rootNodeGo.transform.localRotation;
                        rootNodeGo.transform.localPosition = Vector3.zero;
                        rootNodeGo.transform.localRotation = Quaternion.identity;
                    }
                }

                // Convert mesh bindposes for all root nodes and their children
                var processedMeshes = new HashSet<Mesh>();
                // processedMeshes makes sure a mesh shared by several renderers is mirrored only
                // once. Mirroring it a second time would restore the original, because S·S is the
                // identity.
                foreach (uint rootNodeIndex in rootNodeIndices)
                {
                    if (NodeObjects.TryGetValue(rootNodeIndex, out GameObject rootNodeGo) && rootNodeGo != null)
                    {
                        foreach (var skinnedMesh in rootNodeGo.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            if (skinnedMesh.sharedMesh != null && processedMeshes.Add(skinnedMesh.sharedMesh))
                            {
                                // The bindposes getter returns a copy, so the edited array has to
                                // be assigned back.
                                var bindposes = skinnedMesh.sharedMesh.bindposes;
                                for (int i = 0; i < bindposes.Length; i++)
                                {
                                    bindposes[i] = MirrorMatrix(bindposes[i]);
                                }
                                skinnedMesh.sharedMesh.bindposes = bindposes;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flips the X component of the axis and negates the angle. For example, 90° about (0, 1,
        /// 0) becomes -90° about (0, 1, 0), which mirrors the rotation across the YZ plane.
        /// </summary>
        static Quaternion ConvertRotationToLeftHanded(Quaternion q)
        {
            float angle;
            Vector3 axis;
            q.ToAngleAxis(out angle, out axis);
            return Quaternion.AngleAxis(-angle, new Vector3(-axis.x, axis.y, axis.z));
        }

        internal static Matrix4x4 MirrorMatrix(Matrix4x4 m)
        {
            // Conjugating with S = scale(-1, 1, 1) negates the X row and X column but keeps the XX
            // element. For example, a translation of (2, 0, 0) becomes (-2, 0, 0).
            Matrix4x4 AdjustMatrix = Matrix4x4.Scale(new Vector3(-1, 1, 1));
            return AdjustMatrix * m * AdjustMatrix;
        }

        public void AddAnimation(AnimationClip[] animationClips) {
            if (animationClips == null || animationClips.Length == 0) { return; }
            // Clips are forced to legacy because they are played by the legacy Animation component
            // on the root. Null clips are skipped, and only a non-null clip at index 0 becomes the
            // default clip.
            var animation = m_RootNode.gameObject.AddComponent<Animation>();

            for (int i = 0; i < animationClips.Length; i++) {
                var animationClip = animationClips[i];

                if (animationClip == null)
                    continue;

                animationClip.legacy = true;
                animation.AddClip(animationClip, animationClip.name);

                if (i == 0)
                    animation.clip = animationClip;
            }
        }

        public void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale) {
            // This is thrown once the root Transform is null or has been destroyed.
            if (m_RootNode == null)
            {
                throw new ObjectDisposedException(Strings.StringTable.Text639(), Strings.StringTable.Text640());
            }
            // Always create, since people are otherwise wondering.
            // About transform vs. local transform: Most object should not contain a transform at all,
            // so using the local transform has the least impact here.
            var go = new GameObject();
            go.transform.localScale = scale;
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            NodeObjects[nodeIndex] = go;

            // A node with no parent index, or whose parent has not been created, is placed under
            // the root node.
            Transform parent = m_RootNode;
            if (parentIndex != null) {
                if (NodeObjects.TryGetValue((uint)parentIndex, out var parentGo) && parentGo != null) {
                    parent = parentGo.transform;
                } else {
                    Debug.LogWarning($"Parent object {parentIndex} for child {nodeIndex} not found");
                }
            }
            // Passing false keeps the scale, position and rotation set above as values local to
            // the new parent.
            go.transform.SetParent(parent, false);
        }

        public void SetNodeName(uint nodeIndex, string name) {
            if (NodeObjects.TryGetValue(nodeIndex, out var go) && go != null) {
                // A null name falls back to a label such as "Node 5".
                go.name = name ?? $"Node {nodeIndex}";
            } else {
                Debug.LogWarning($"SetNodeName failed. Node {nodeIndex} not found.");
            }
        }

        public void AddPrimitive(uint nodeIndex, string meshName, MeshResult meshResult, uint[] joints = null, uint? rootJoint = null, float[] morphTargetWeights = null, int meshNumeration = 0) {
            // Primitives need a node created earlier; meshNumeration 0 reuses that node, and any
            // other value adds a child object for the mesh.
            if (SkeletonOnly == true) { return; }
            if (!NodeObjects.TryGetValue(nodeIndex, out var go) || go == null) {
                Debug.LogWarning($"Node {nodeIndex} for mesh not found.");
                return;
            }

            if (meshResult.mesh != null)
            {
                // A mesh with no triangle or quad submesh, such as one holding only lines or
                // points, gets no renderer. A null mesh skips this check and still gets one.
                bool hasDrawableTopology = false;
                for (int i = 0; i < meshResult.mesh.subMeshCount; i++)
                {
                    var topology = meshResult.mesh.GetTopology(i);
                    if (topology == MeshTopology.Triangles || topology == MeshTopology.Quads)
                    {
                        hasDrawableTopology = true;
                        break;
                    }
                }

                if (!hasDrawableTopology)
                {
                    return;
                }
            }

            GameObject meshGo;
            if (meshNumeration == 0) {
                // We attach the Mesh to the actual node
                meshGo = go;
            }
            else {
                // For each further mesh, create a new child object
                meshGo = new GameObject(meshName ?? $"Mesh {meshNumeration}");
                meshGo.transform.SetParent(go.transform, false);
            }

            // Blend shapes need a SkinnedMeshRenderer even without joints.
            bool hasBlendShapes = meshResult.mesh != null && meshResult.mesh.blendShapeCount > 0;

            Renderer renderer;
            if (joints == null && !hasBlendShapes) {
                // Add regular mesh
                var filter = meshGo.AddComponent<MeshFilter>();
                filter.mesh = meshResult.mesh;
                renderer = meshGo.AddComponent<MeshRenderer>();
            }
            else {
                var skinnedRenderer = meshGo.AddComponent<SkinnedMeshRenderer>();
                // Bounds are recomputed every frame, so animated or deformed meshes are not culled
                // by stale bounds.
                skinnedRenderer.updateWhenOffscreen = true;
                if (joints != null && joints.Length > 0) {
                    // Bones follow the order of the joints array, and a joint whose node is
                    // missing leaves a null slot.
                    var bones = new Transform[joints.Length];
                    for (int boneIndex = 0; boneIndex < bones.Length; boneIndex++) {
                        var joint = joints[boneIndex];
                        if (NodeObjects.TryGetValue(joint, out var boneGo) && boneGo != null) {
                            bones[boneIndex] = boneGo.transform;
                        }
                    }
                    skinnedRenderer.bones = bones;
                    // The root bone is set only when joints were given and the root node exists.
                    if (rootJoint != null && NodeObjects.TryGetValue((uint)rootJoint, out var rootGo) && rootGo != null) {
                        skinnedRenderer.rootBone = rootGo.transform;
                    }
                }
                skinnedRenderer.sharedMesh = meshResult.mesh;
                if (morphTargetWeights != null) {
                    for (int j = 0; j < morphTargetWeights.Length; j++) {
                        // Weight j goes to blend shape j of the mesh.
                        skinnedRenderer.SetBlendShapeWeight(j, morphTargetWeights[j]);
                    }
                }
                renderer = skinnedRenderer;
            }

            // Material slots follow the order of materialIndices, and a missing material falls
            // back to the default one. Without m_Gltf the renderer gets no materials.
            if (m_Gltf != null && meshResult.materialIndices != null && meshResult.materialIndices.Length > 0) {
                var materials = new Material[meshResult.materialIndices.Length];
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++) {
                    var mat = m_Gltf.GetMaterial(meshResult.materialIndices[materialIndex]);
                    if (mat == null) {
                        mat = m_Gltf.GetDefaultMaterial();
                    }
                    materials[materialIndex] = mat;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Instanced primitives, cameras and punctual lights are accepted here but create nothing.
        /// </summary>
        public void AddPrimitiveInstanced(uint nodeIndex, string meshName, MeshResult meshResult, uint instanceCount,
        NativeArray<Vector3>? positions, NativeArray<Quaternion>? rotations, NativeArray<Vector3>? scales, int meshNumeration = 0) { }

        public void AddCamera(uint nodeIndex, uint cameraIndex) { }

        public void AddLightPunctual(uint nodeIndex, uint lightIndex) { }
    }

    /// <summary>
    /// Holds a root node's local rotation, taken after X mirroring, before EndScene resets that
    /// rotation to identity.
    /// </summary>
    public sealed class GltfRootNaturalRotation : MonoBehaviour
    {
        public Quaternion NaturalLocalRotation;

    }
}
