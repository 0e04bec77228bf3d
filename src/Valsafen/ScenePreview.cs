/*
 * Loads a streamed 3D model into a hidden child of a given transform and draws its meshes with
 * immediate Graphics calls. The constructor starts LoadAsync at once. LoadAsync opens the data
 * source, builds the node tree and loads one LOD per primitive. ConfigureNodes then bakes posed
 * copies of skinned meshes, and LoadAsync computes the combined Bounds before setting IsLoaded.
 * Results are shared through a static cache keyed by url, hash and quality level, so later
 * previews with the same key reuse the nodes instead of loading again. Each cache entry counts its
 * users, and when Dispose brings the count to zero, the preview that created the entry frees its
 * objects. StackArrayPoolWrapper is a separate LIFO stack backed by an array rented from an
 * ArrayPool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using Strings;
using UnityEngine;

namespace Valsafen
{
    using Object = UnityEngine.Object;

    public class ScenePreview : IDisposable
    {
        /// <summary>
        /// Together with hashCode and qualityLevel, this forms the static cache key; all three are
        /// fixed at construction.
        /// </summary>
        public string url { get; private set; }
        public string hashCode { get; private set; }
        public int qualityLevel { get; private set; }
        /// <summary>
        /// Becomes true once nodes and Bounds are filled, either from the cache or at the end of a
        /// fresh load; face-mesh binding may still widen Bounds afterwards.
        /// </summary>
        public bool IsLoaded { get; private set; }
        /// <summary>
        /// Box enclosing every mesh and every instance found while loading; it stays zero-size at
        /// the origin when no node has a mesh.
        /// </summary>
        public Bounds Bounds { get; private set; }

        /// <summary>
        /// Shared load result for one cache key; every preview using it points its own fields at
        /// the same lists and meshes, so nothing in it may be freed while RefCount is above zero.
        /// </summary>
        private class PreviewCacheEntry
        {
            public List<RenderResources> CachedNodes;
            public Bounds CachedBounds;
            public Transform[] CachedBones;
            public AnimationData CachedAnimation;
            public Dictionary<Mesh, Mesh> CachedMeshes;
            /// <summary>
            /// Number of live previews using the entry: 1 for the loader, plus one per cache hit;
            /// Dispose decrements it.
            /// </summary>
            public int RefCount;
            // The preview that loaded the entry and made its hidden objects; its CleanUp frees them.
            public ScenePreview Owner;
        }
        /// <summary>
        /// Shared by all previews. An entry is added only by a successful fresh load whose key is
        /// still absent, and is removed when its nodes are found invalid or its last user disposes.
        /// </summary>
        private static Dictionary<string, PreviewCacheEntry> gInstanceMap = new Dictionary<string, PreviewCacheEntry>();

        /// <summary>
        /// The preview's anchor: its world matrix places the drawn meshes, and it parents the
        /// hidden geometry object.
        /// </summary>
        private Transform m_transform;
        /// <summary>
        /// Started in the constructor and read for the cache-hit log message.
        /// </summary>
        private System.Diagnostics.Stopwatch m_stopwatch;
        private StreamedNode m_rootNode;
        private IDataSource m_dataSource;
        /// <summary>
        /// Render nodes that Draw walks; on a cache hit this is the entry's own list, shared with
        /// the other users.
        /// </summary>
        private List<RenderResources> m_meshNodes;
        /// <summary>
        /// Indexed by a node's GlbParentIndex to find the transform its mesh hangs from; entries
        /// may be null.
        /// </summary>
        private Transform[] m_bones;
        private AnimationData m_animationData;
        /// <summary>
        /// Result of face-mesh binding; CleanUp destroys its Root object.
        /// </summary>
        private BackgroundTasks.LoadedModel m_skinnedMeshProcessingResult;
        /// <summary>
        /// Maps each skinned source mesh to a copy baked in the sampled pose; Draw and the bounds
        /// pass use the copy in place of the source when one exists.
        /// </summary>
        private Dictionary<Mesh, Mesh> meshBindPoseMeshes;
        /// <summary>
        /// Hidden child of m_transform that the loader builds under; destroying it in CleanUp also
        /// destroys everything created beneath it.
        /// </summary>
        private GameObject m_geometryTransform;
        /// <summary>
        /// Linked to the caller's token, so the load can be cancelled either by the caller or by
        /// Dispose.
        /// </summary>
        private CancellationTokenSource m_linkedCancellationTokenSource;
        /// <summary>
        /// Batch buffer for DrawMeshInstanced, allocated once with 511 slots and reused across
        /// nodes and calls.
        /// </summary>
        private Matrix4x4[] reusableDrawMatrices;
        /// <summary>
        /// Entry this preview created or joined; null while loading, after a failed load, or when
        /// the key was already cached when this load finished.
        /// </summary>
        private PreviewCacheEntry m_cacheEntry;

        public ScenePreview(string sourceUrl, string hashCode, Transform transform, int qualityLevel, CancellationToken cancellationToken)
        {
            this.url = sourceUrl;
            this.hashCode = hashCode;
            m_transform = transform;
            this.qualityLevel = qualityLevel;
            IsLoaded = false;

            Debug.Log(StringTable.Text246() + m_transform.gameObject.name + StringTable.Text247() + sourceUrl + StringTable.Text248());
            m_stopwatch = System.Diagnostics.Stopwatch.StartNew();

            m_linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                
            // On a valid cache hit, LoadAsync returns before its first await, so IsLoaded is
            // already true when the constructor returns; otherwise loading continues after the
            // constructor returns.
            LoadAsync(m_linkedCancellationTokenSource.Token);
        }

        private List<StreamedNode> FlattenPrimitives(List<StreamedNode> original)
        {
            List<StreamedNode> flattenedNodes = new List<StreamedNode>();

            foreach (var node in original)
            {
                if (node.children.Count > 0)
                {
                    flattenedNodes.AddRange(node.children);  
                }
                else
                {
                    flattenedNodes.Add(node);
                }
            }

            return flattenedNodes;
        }

        private static void SetupDirectory()
        {
        }

        /// <summary>
        /// Either adopts a valid cache entry for the key or loads the model fresh. Any exception
        /// before IsLoaded is set, cancellation included, ends in CleanUp of whatever this preview
        /// had created so far.
        /// </summary>
        private async Task LoadAsync(CancellationToken cancellationToken)
        {
            // The key combines url, hash and quality level through a format string, so the same
            // url at another quality level is cached separately.
            string cacheKey = string.Format(StringTable.Text251(), url, hashCode, qualityLevel);
            if (gInstanceMap.ContainsKey(cacheKey))
            {
                PreviewCacheEntry cachedData = gInstanceMap[cacheKey];
                // Verify that the cached nodes are not disposed (e.g. if their materials were destroyed)
                bool isValid = cachedData.CachedNodes != null && cachedData.CachedNodes.All(n => IsNodeReady(n));
                if (isValid)
                {
                    // Joining an entry only raises its count; the loader that created it keeps
                    // ownership of the objects.
                    cachedData.RefCount++;
                    m_cacheEntry = cachedData;
                    m_meshNodes = cachedData.CachedNodes;
                    m_bones = cachedData.CachedBones;
                    m_animationData = cachedData.CachedAnimation;
                    meshBindPoseMeshes = cachedData.CachedMeshes;
                    Bounds = cachedData.CachedBounds;
                    IsLoaded = true;
                    Debug.Log(string.Format(StringTable.Text661(), m_transform.gameObject.name, m_stopwatch.ElapsedMilliseconds));
                    return;
                }
                else
                {
                    // The stale entry is dropped so this load can register a fresh one; previews
                    // still holding the old entry keep their own reference to it.
                    gInstanceMap.Remove(cacheKey);
                }
            }

            //Clear any invalid/disposed nodes before loading fresh
            m_meshNodes?.ForEach(n => n.Dispose());
            m_meshNodes = new List<RenderResources>();

            try
            {

                // Set up our parsing settings for Runtime

                MaterialFlags defaultFlags = new MaterialFlags();

                defaultFlags.normals = NormalsMode.OriginalVertexNormals;

                m_dataSource = await StreamingAssetsLoader.OpenDataSourceAsync(url, cancellationToken);

                // Each await is followed by a cancellation check, so Dispose stops the load at the
                // next step and the catch below frees what was built.
                cancellationToken.ThrowIfCancellationRequested();

                SetupDirectory();


                m_geometryTransform = new GameObject(StringTable.Text662());
                m_geometryTransform.transform.SetParent(m_transform, false);
                // Created before the model load because the loader parents its objects under it;
                // HideAndDontSave keeps it out of the hierarchy, out of saved scenes and alive
                // across scene loads, so only CleanUp destroys it.
                m_geometryTransform.hideFlags = HideFlags.HideAndDontSave;

                // The model is given GeometryTransform so that the objects it creates sit under
                // the hidden child of the preview transform.
                ModelImplementation model = new ModelImplementation(m_dataSource, hashCode, url, cancellationToken);
                
                model.GeometryTransform = m_geometryTransform.transform;

                // Returns the root node, bones, animation and optional face-mesh input that are
                // used below.
                var result = await BackgroundTasks.LoadFromDataSourceAsync(m_dataSource, model, defaultFlags,
                    cancellationToken, true, true);


                cancellationToken.ThrowIfCancellationRequested();

                SetupDirectory();
                m_rootNode = result.RootNode;

                List<StreamedNode> matchingNodes = new List<StreamedNode>();
                // Gathers nodes from the tree into matchingNodes; each one becomes one NodeRef
                // below.
                BackgroundTasks.CollectMatchingNodes(m_rootNode, matchingNodes);

                List<NodeRef> primitives = new List<NodeRef>();
                foreach (var node in matchingNodes)
                {
                    // Nodes with instanced LOD always take their highest LOD index; others are
                    // clamped to qualityLevel. Example: max index 3 with quality 1 gives 1, and
                    // max index 0 with quality 2 gives 0.
                    int lodLevel = node.HasInstancedLod ? node.GetMaxLodIndex() : Math.Min(node.GetMaxLodIndex(), qualityLevel);
                    primitives.Add(new NodeRef(node, lodLevel, 0));
                }

                // Replaces the empty list with the render nodes loaded for these NodeRefs.
                m_meshNodes = await BackgroundTasks.LoadNodesAsync(primitives, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                SetupDirectory();

                m_bones = result.Bones;
                m_animationData = result.Animation;
                // Must run before the bounds pass, because it poses the bones and fills
                // meshBindPoseMeshes, which the pass below reads.
                ConfigureNodes();

                // Starts empty and is replaced, not grown, by the first mesh box, so the origin is
                // not forced into Bounds.
                Bounds combinedBounds = new Bounds(Vector3.zero, Vector3.zero);
                bool hasBounds = false;

                foreach (var node in m_meshNodes)
                {
                    if (node.materials.HasValue)
                    {
                        // Keywords are set only on a fresh load; a cache hit skips this because
                        // the shared materials were already set up by the loader.
                        SetupMaterialKeywords(node.materials.Value);
                    }

                    if (node.meshes.HasValue && node.meshes.Value.Mesh != null)
                    {
                        Mesh mesh = node.meshes.Value.Mesh;

                        Mesh bakedMesh = null;
                        // A baked copy is already in the sampled pose, so its own bounds are used
                        // and no bone transform is applied.
                        bool hasBakedMesh = meshBindPoseMeshes != null && meshBindPoseMeshes.TryGetValue(mesh, out bakedMesh);
                        Bounds meshBounds = hasBakedMesh ? bakedMesh.bounds : mesh.bounds;

                        // An unbaked mesh that hangs from a bone is moved into the preview's local
                        // space: the preview's world-to-local matrix times the bone's
                        // local-to-world matrix.
                        if (!hasBakedMesh && node.sourceNode != null && node.sourceNode.GlbParentIndex >= 0 && m_bones != null && node.sourceNode.GlbParentIndex < m_bones.Length)
                        {
                            Transform meshTransform = m_bones[node.sourceNode.GlbParentIndex];
                            if (meshTransform != null)
                            {
                                Matrix4x4 meshLocalMatrix = m_transform.worldToLocalMatrix * meshTransform.localToWorldMatrix;
                                meshBounds = TransformBounds(meshBounds, meshLocalMatrix);
                            }
                        }

                        // An instanced node adds one box per instance matrix and never adds the
                        // plain mesh box. Example: a unit box with two instances offset by +5 and
                        // -5 on x gives a combined box from -5.5 to 5.5.
                        if (node.instanceMatrices != null && node.instanceMatrices.Value.Length != 0)
                        {
                            foreach (var matrix in node.instanceMatrices.Value)
                            {
                                Bounds expandedMeshBounds = TransformBounds(meshBounds, matrix);
                                if (!hasBounds)
                                {
                                    combinedBounds = expandedMeshBounds;
                                    hasBounds = true;
                                }
                                else
                                {
                                    combinedBounds.Encapsulate(expandedMeshBounds);
                                }
                            }
                        }
                        else
                        {
                            if (!hasBounds)
                            {
                                combinedBounds = meshBounds;
                                hasBounds = true;
                            }
                            else
                            {
                                combinedBounds.Encapsulate(meshBounds);
                            }
                        }
                    }
                }
                Bounds = combinedBounds;
                IsLoaded = true;

                // Cache data for reuse if it wasn't already in the dictionary
                if (!gInstanceMap.ContainsKey(cacheKey))
                {
                    // Registers only if no other preview stored this key during the awaits;
                    // otherwise m_cacheEntry stays null and this preview keeps and later frees its
                    // own objects.
                    m_cacheEntry = new PreviewCacheEntry { CachedNodes = m_meshNodes, CachedBones = m_bones, CachedAnimation = m_animationData, CachedMeshes = meshBindPoseMeshes, CachedBounds = Bounds, RefCount = 1, Owner = this };
                    gInstanceMap.Add(cacheKey, m_cacheEntry);
                }

                if (result.FaceMeshInput != null)
                {
                    Debug.Log(StringTable.Text663());
                    // Started without awaiting, after IsLoaded and the cache entry are set, so the
                    // face mesh is not part of what the cache shares.
                    ApplyFaceMeshBinding(result.FaceMeshInput, result.Bones, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation frees the partial load silently, while other failures are logged
                // first.
                CleanUp();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                CleanUp();
            }
        }

        /// <summary>
        /// Builds the face mesh under the geometry object and grows Bounds to include each
        /// resulting skinned renderer's bounds. Bounds is assigned only at the end, so a failure,
        /// including cancellation, leaves it unchanged.
        /// </summary>
        private async Task ApplyFaceMeshBinding(BackgroundTasks.FaceMeshContext binding, Transform[] bones, CancellationToken cancellationToken)
        {
            try
            {
                m_skinnedMeshProcessingResult = await BackgroundTasks.ApplyFaceMeshAsync(binding, m_geometryTransform.transform, bones, cancellationToken);

                if (m_skinnedMeshProcessingResult?.Renderers != null)
                {
                    // Works on a local copy and assigns once, because Bounds is a property
                    // returning a struct and Encapsulate on it would change only a temporary.
                    Bounds skinnedBounds = Bounds;
                    foreach (SkinnedMeshRenderer renderer in m_skinnedMeshProcessingResult.Renderers)
                    {
                        if (renderer != null && renderer.sharedMesh != null)
                        {
                            skinnedBounds.Encapsulate(renderer.bounds);
                        }
                    }
                    Bounds = skinnedBounds;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the smallest axis-aligned box holding the transformed box: each new half-extent
        /// sums the absolute matrix axis components times the old extents. Example: a 90° turn
        /// about z maps extents (2,1,0) to (1,2,0).
        /// </summary>
        private Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;

            Vector4 axisX = matrix.GetColumn(0);
            Vector4 axisY = matrix.GetColumn(1);
            Vector4 axisZ = matrix.GetColumn(2);

            Vector3 newCenter = matrix.MultiplyPoint(center);
            Vector3 newExtents = new Vector3(
                Mathf.Abs(axisX.x) * extents.x + Mathf.Abs(axisY.x) * extents.y + Mathf.Abs(axisZ.x) * extents.z,
                Mathf.Abs(axisX.y) * extents.x + Mathf.Abs(axisY.y) * extents.y + Mathf.Abs(axisZ.y) * extents.z,
                Mathf.Abs(axisX.z) * extents.x + Mathf.Abs(axisY.z) * extents.y + Mathf.Abs(axisZ.z) * extents.z);

            // Bounds takes a full size, hence the doubled half-extents.
            return new Bounds(newCenter, newExtents * 2f);
        }

        /// <summary>
        /// Enables one keyword and realtime-emissive global illumination when the material has
        /// either of two properties, and enables a second keyword on every non-null material.
        /// </summary>
        private void SetupMaterialKeywords(Material material)
        {
            if (material is null)
                return;

            if (material.HasProperty(StringTable.Text249()) || material.HasProperty(StringTable.Text178()))
            {
                material.EnableKeyword(StringTable.Text176());
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            material.EnableKeyword(StringTable.Text173());
        }

        /// <summary>
        /// Unity's overloaded null comparison treats a destroyed mesh or material as missing, which
        /// is how LoadAsync spots cache entries whose objects were destroyed.
        /// </summary>
        private static bool IsNodeReady(RenderResources node)
        {
            if (node == null) return false;
            Mesh mesh = GetMeshForNode(node);
            Material mat = GetMaterialForNode(node);
            return mesh != null && mat != null;
        }

        /// <summary>
        /// These getters return null instead of throwing when an optional value is absent, so
        /// callers can test the result directly.
        /// </summary>
        private static Mesh GetMeshForNode(RenderResources node)
        {
            if (node.meshes != null && node.meshes.HasValue && node.meshes.Value != null)
            {
                return node.meshes.Value.Mesh;
            }
            return null;
        }

        private static Material GetMaterialForNode(RenderResources node)
        {
            if (node.materials != null && node.materials.HasValue)
            {
                return node.materials.Value;
            }
            return null;
        }

        /// <summary>
        /// Null means the node is not instanced; Draw treats an empty array differently from null
        /// when it picks the base matrix.
        /// </summary>
        private static Matrix4x4[] GetInstanceMatricesForNode(RenderResources node)
        {
            if (node.instanceMatrices != null && node.instanceMatrices.HasValue)
            {
                return node.instanceMatrices.Value;
            }
            return null;
        }

        /// <summary>
        /// Does nothing without a geometry object and animation data, so a model without animation
        /// keeps meshBindPoseMeshes null and is drawn from its source meshes.
        /// </summary>
        private void ConfigureNodes()
        {
            if (m_geometryTransform == null || m_animationData == null) return;

            // 1. Sample to bake rest pose into the $Geometry Transform
            AnimationClip firstClip = null;
            if (m_animationData.animationComponent != null)
            {
                // Only the first state that has a clip is sampled, at time 0, which poses the
                // transforms under the geometry object that the clip animates.
                foreach (AnimationState state in m_animationData.animationComponent)
                {
                    if (state.clip != null)
                    {
                        firstClip = state.clip;
                        break;
                    }
                }
            }
            if (firstClip != null)
            {
                firstClip.SampleAnimation(m_geometryTransform, 0f);
            }

            // 2. Pre-bake meshes for all skins to match the right pose in the GLB preview
            meshBindPoseMeshes = new Dictionary<Mesh, Mesh>();

            // Create a temporary SkinnedMeshRenderer for each skin to fetch the properly driven mesh
            foreach (var node in m_meshNodes)
            {
                if (node.sourceNode == null || node.sourceNode.SkinIndex < 0 || !node.meshes.HasValue || node.meshes.Value.Mesh == null)
                    continue;

                Mesh originalMesh = node.meshes.Value.Mesh;
                // Several nodes may share one mesh; it is baked once, using the skin of the first
                // such node.
                if (meshBindPoseMeshes.ContainsKey(originalMesh))
                    continue;

                int skinIndex = node.sourceNode.SkinIndex;
                // A skin index past the bone lists leaves the mesh unbaked; a missing root bone is
                // allowed and becomes null.
                if (skinIndex >= m_animationData.bones.Count)
                    continue;

                Transform[] skinBones = m_animationData.bones[skinIndex];
                Transform skinRootBone = skinIndex < m_animationData.rootBones.Count ? m_animationData.rootBones[skinIndex] : null;

                // A temporary holder for a renderer used only for baking; it is destroyed right
                // after the bake.
                GameObject tempGo = new GameObject(StringTable.Text250()) { hideFlags = HideFlags.HideAndDontSave };
                tempGo.transform.SetParent(m_geometryTransform.transform, false);

                SkinnedMeshRenderer smr = tempGo.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = originalMesh;
                smr.bones = skinBones;
                smr.rootBone = skinRootBone;
                smr.updateWhenOffscreen = true; // Force bone driven Bake Mesh

                Mesh bakedMesh = new Mesh();
                // Writes the mesh as the renderer would deform it with the current bone pose into
                // a new Mesh that this preview owns and CleanUp destroys.
                smr.BakeMesh(bakedMesh);

                // GPU BakeMesh doesn't recalculate bounds
                bakedMesh.RecalculateBounds();

                meshBindPoseMeshes[originalMesh] = bakedMesh;
                Object.DestroyImmediate(tempGo);
            }
        }


        /// <summary>
        /// Submits every node that has both a mesh and a material as an immediate draw call. It
        /// draws nothing while the list is empty during loading, or when the list is null after
        /// CleanUp.
        /// </summary>
        public void Draw()
        {
            // Used only by the non-instanced DrawMesh call below.
            int layer = 31;

            if (m_meshNodes != null)
            {
                Matrix4x4 objectTransform = m_transform.localToWorldMatrix;

                bool hasCamera = false;
                Plane[] frustumPlanes = null;

                foreach (RenderResources meshNode in m_meshNodes)
                {
                    Mesh mesh = GetMeshForNode(meshNode);
                    Material mat = GetMaterialForNode(meshNode);
                    Matrix4x4[] instanceMatrices = GetInstanceMatricesForNode(meshNode);

                    if (mesh != null && mat != null)
                    {
                        Mesh drawMesh = null;

                        bool hasBakedMesh = meshBindPoseMeshes != null && meshBindPoseMeshes.TryGetValue(mesh, out drawMesh);
                        Mesh selectedMesh = hasBakedMesh ? drawMesh : mesh;

                        // Baked meshes and nodes with an empty instance array use the preview's
                        // position and rotation with unit scale; all other nodes use the full
                        // local-to-world matrix, including scale.
                        Matrix4x4 baseMatrix = hasBakedMesh || (instanceMatrices != null && instanceMatrices.Length == 0)
                            ? Matrix4x4.TRS(m_transform.position, m_transform.rotation, Vector3.one)
                            : objectTransform;

                        // For an unbaked mesh under a bone, the bone's world matrix overrides
                        // either choice.
                        if (!hasBakedMesh && meshNode.sourceNode != null && meshNode.sourceNode.GlbParentIndex >= 0 && m_bones != null && meshNode.sourceNode.GlbParentIndex < m_bones.Length)
                        {
                            Transform skinTransform = m_bones[meshNode.sourceNode.GlbParentIndex];
                            if (skinTransform != null)
                            {
                                baseMatrix = skinTransform.localToWorldMatrix;
                            }
                        }

                        // Instances are drawn in batches of up to 511, each filled from the start
                        // of the shared buffer. Example: 1200 instances give draws of 511, 511 and
                        // 178.
                        if (instanceMatrices != null && instanceMatrices.Length > 0)
                        {
                            // Instanced batch rendering
                            int count = 0;
                            for (int i = 0; i < instanceMatrices.Length; i++)
                            {
                                // Instance matrices are applied after the base matrix, so each one
                                // is relative to it.
                                Matrix4x4 finalMatrix = baseMatrix * instanceMatrices[i];

                                if (!hasCamera || GeometryUtility.TestPlanesAABB(frustumPlanes, TransformBounds(selectedMesh.bounds, finalMatrix)))
                                {
                                    if (reusableDrawMatrices == null || reusableDrawMatrices.Length < 511)
                                    {
                                        reusableDrawMatrices = new Matrix4x4[511];
                                    }
                                    reusableDrawMatrices[count++] = finalMatrix;

                                    if (count >= 511)
                                    {
                                        // Instancing is switched on for the material itself, which
                                        // every node and preview sharing it will see.
                                        mat.enableInstancing = true;
                                        Graphics.DrawMeshInstanced(selectedMesh, 0, mat, reusableDrawMatrices, count);
                                        count = 0;
                                    }
                                }
                            }
                            // Draws the remainder left after the last full batch.
                            if (count > 0)
                            {
                                mat.enableInstancing = true;
                                Graphics.DrawMeshInstanced(selectedMesh, 0, mat, reusableDrawMatrices, count);
                            }
                        }
                        else
                        {
                            // Individual object drawing
                            if (!hasCamera || GeometryUtility.TestPlanesAABB(frustumPlanes, TransformBounds(selectedMesh.bounds, baseMatrix)))
                            {
                                Graphics.DrawMesh(selectedMesh, baseMatrix, mat, layer);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancels any running load, then releases this preview's share. The last user of a cache
        /// entry frees the entry's objects through its Owner, and a preview without an entry frees
        /// its own objects.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose finds the source cleared and does nothing, so it cannot free what
            // other previews still share.
            if (m_linkedCancellationTokenSource == null) return;

            // Fire Cancellation token
            m_linkedCancellationTokenSource?.Cancel();
            m_linkedCancellationTokenSource?.Dispose();
            m_linkedCancellationTokenSource = null;

            // Only the entry this preview registered or joined is counted down; a preview that
            // loaded alongside it holds its own resources.
            PreviewCacheEntry data = m_cacheEntry;
            m_cacheEntry = null;
            if (data != null)
            {
                data.RefCount--;
                if (data.RefCount <= 0)
                {
                    // This is the last reference, destroy the files and the loader's objects.
                    data.Owner.CleanUp();
                    // The map may already hold a newer entry for this key after a stale one was
                    // replaced, so the key is removed only when it still maps to this entry.
                    if (gInstanceMap.TryGetValue(String.Format(StringTable.Text251(), url, hashCode, qualityLevel), out PreviewCacheEntry current) && current == data)
                        gInstanceMap.Remove(String.Format(StringTable.Text251(), url, hashCode, qualityLevel));
                }
                else
                {
                    // Do not destroy as we have other components using the same files.
                    return;
                }
            }
            else
            {
                // With no entry, the objects belong to this preview, or a cancelled load has
                // already cleared them; CleanUp skips fields that are already null.
                CleanUp();
                return;
            }
        }

        /// <summary>
        /// Destroys what this preview created (baked meshes, render nodes, the face-mesh root, and
        /// the geometry object with everything under it) and nulls each field, so a repeat call
        /// does nothing more.
        /// </summary>
        private void CleanUp()
        {
            if (meshBindPoseMeshes != null)
            {
                foreach (var bakedMesh in meshBindPoseMeshes.Values)
                {
                    if (bakedMesh != null)
                        Object.DestroyImmediate(bakedMesh);
                }
                meshBindPoseMeshes = null;
            }
            m_meshNodes?.ForEach(m => m.Dispose());
            m_meshNodes = null;
            m_animationData = null;
            if (m_skinnedMeshProcessingResult?.Root != null)
            {
                Object.DestroyImmediate(m_skinnedMeshProcessingResult.Root);
            }
            m_skinnedMeshProcessingResult = null;
            if (m_geometryTransform != null)
            {
                // Destroying this object also destroys every object still parented under it.
                Object.DestroyImmediate(m_geometryTransform);
                m_geometryTransform = null;
            }

        }
    }

    /// <summary>
    /// A Generic ArrayPool wrapper that provides stack functionality
    /// </summary>
    /// <typeparam name="T">The type of elements in the stack</typeparam>
    public class StackArrayPoolWrapper<T> : IDisposable
    {
        /// <summary>
        /// Supplies and receives the backing arrays; fixed at construction.
        /// </summary>
        private readonly System.Buffers.ArrayPool<T> _pool;
        /// <summary>
        /// Slots 0 to _count-1 hold the stack from bottom to top; null after Dispose.
        /// </summary>
        private T[] _array;
        private int _count;
        private bool _disposed;

        /// <summary>
        /// Gets the current number of items in the stack
        /// </summary>
        public int Count => _count;

        /// <summary>
        /// Gets a value indicating whether the stack is empty
        /// </summary>
        public bool IsEmpty => _count == 0;

        /// <summary>
        /// Gets the current capacity of the internal array
        /// </summary>
        public int Capacity => _array?.Length ?? 0;

        /// <summary>
        /// Creates a new StackArrayPoolWrapper with the specified initial capacity
        /// </summary>
        /// <param name="initialCapacity">The initial capacity of the stack</param>
        /// <param name="pool">The array pool to use (defaults to ArrayPool<T>.Shared)</param>
        public static StackArrayPoolWrapper<T> Create(int initialCapacity = 64, System.Buffers.ArrayPool<T> pool = null)
        {
            // A null pool falls back to the shared pool, so the constructor's null check cannot
            // fire through Create.
            pool = pool ?? System.Buffers.ArrayPool<T>.Shared;
            return new StackArrayPoolWrapper<T>(pool, initialCapacity);
        }

        private StackArrayPoolWrapper(System.Buffers.ArrayPool<T> pool, int initialCapacity)
        {
            _pool = pool ?? throw new ArgumentNullException(nameof(pool));
            // Rent may return a longer array than requested, so Capacity can exceed
            // initialCapacity; a negative capacity makes Rent throw.
            _array = pool.Rent(initialCapacity);
            _count = 0;
            _disposed = false;
        }

        /// <summary>
        /// Pushes an item onto the top of the stack
        /// </summary>
        /// <param name="item">The item to push</param>
        public void Push(T item)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StackArrayPoolWrapper<T>));

            // Example: at capacity 64, the 65th push rents at least 128 slots and copies the 64
            // items over.
            EnsureCapacity(_count + 1);
            _array[_count++] = item;
        }

        /// <summary>
        /// Pops and returns the item at the top of the stack
        /// </summary>
        /// <returns>The item at the top of the stack</returns>
        /// <exception cref="InvalidOperationException">Thrown when the stack is empty</exception>
        public T Pop()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StackArrayPoolWrapper<T>));

            if (_count == 0)
                throw new InvalidOperationException("Stack is empty");

            // Decrements first: with 3 items this reads slot 2 and leaves the count at 2.
            return _array[--_count];
        }

        /// <summary>
        /// Tries to pop an item from the stack
        /// </summary>
        /// <param name="item">The popped item on success, default(T) on failure</param>
        /// <returns>True if an item was popped, false if the stack was empty</returns>
        public bool TryPop(out T item)
        {
            // Never throws: a disposed or empty stack reports false with default(T).
            if (_disposed || _count == 0)
            {
                item = default(T);
                return false;
            }

            item = _array[--_count];
            return true;
        }

        /// <summary>
        /// Returns the item at the top of the stack without removing it
        /// </summary>
        /// <returns>The item at the top of the stack</returns>
        /// <exception cref="InvalidOperationException">Thrown when the stack is empty</exception>
        public T Peek()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StackArrayPoolWrapper<T>));

            if (_count == 0)
                throw new InvalidOperationException("Stack is empty");

            return _array[_count - 1];
        }

        /// <summary>
        /// Clears all items from the stack (optionally zeros the array for reference types)
        /// </summary>
        public void Clear()
        {
            if (_disposed)
                return;

            _count = 0;
            // Clear array for reference types to prevent memory leaks
            if (!typeof(T).IsValueType)
            {
                // Clears the whole length, including slots at and beyond the old count.
                Array.Clear(_array, 0, _array.Length);
            }
        }

        private void EnsureCapacity(int requiredCapacity)
        {
            if (_array.Length >= requiredCapacity)
                return;

            // Doubles the size, or jumps straight to the required size when doubling is not
            // enough; from a zero-length array the first push asks for 1.
            int newCapacity = Math.Max(_array.Length * 2, requiredCapacity);
            var newArray = _pool.Rent(newCapacity);
            
            Array.Copy(_array, 0, newArray, 0, _count);
            // The old array is cleared on return, so the pool does not hand out its items again.
            _pool.Return(_array, clearArray: true);
            _array = newArray;
        }

        /// <summary>
        /// Returns the array to the pool and marks this instance as disposed
        /// </summary>
        public void Dispose()
        {
            // The guard keeps a second Dispose from returning the same array to the pool twice.
            if (!_disposed && _array != null)
            {
                _pool.Return(_array, clearArray: true);
                // Nulling the array makes Capacity report 0 afterwards.
                _array = null;
                _count = 0;
                _disposed = true;
            }
        }
    }
}
