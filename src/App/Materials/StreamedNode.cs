/*
 * Represents one node of a streamed model tree and builds its whole subtree and its LOD batches
 * from parsed source node data when constructed. Each frame it computes cached distances from the
 * viewer, turns them into a size-over-distance metric that SelectLodLevel maps to a LOD index, and
 * tracks frustum and forced visibility. Initialize takes the loaded RenderResources for one LOD
 * and either creates a GameObject with a skinned, instanced or plain mesh renderer, or borrows an
 * existing SkinnedMeshRenderer found under an animation bone. Teardown undoes either case for the
 * node and all its descendants and disposes the resources. Distance, containment, culling and
 * hidden-check results are stamped with Time.frameCount, so each is computed at most once per
 * frame unless ResetState or Teardown clears the stamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valsafen;
using Strings;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using BoundingBox = Valsafen.BoundingBox;

namespace App.Materials
{
    /// <summary>
    /// 流式模型中的单个节点，负责 LOD 选择、可见性判断以及渲染对象的创建与销毁
    /// </summary>
    internal class StreamedNode
    {
        /// <summary>同一 LOD 连续加载失败多少次后加入黑名单</summary>
        private const int MaxLoadFailures = 3;
        /// <summary>几何数据低于该值时不进行渲染</summary>
        private const long MinGeometrySize = 25L;

        /// <summary>
        /// Holds either a GameObject created by Initialize or the GameObject of a borrowed
        /// SkinnedMeshRenderer; Teardown destroys only the first kind and sets the field back to
        /// null in both cases.
        /// </summary>
        public GameObject NodeObject;
        /// <summary>
        /// Used for world bounds and for enabling or disabling the node. Initialize sets it, or
        /// SetRendererEnabled looks it up lazily. It stays null for instanced nodes, and GetBounds
        /// then falls back to the transformed local bounds.
        /// </summary>
        private Renderer nodeRenderer;
        private InstancedMeshRenderer instancedRenderer;
        /// <summary>
        /// Set when Initialize borrows an existing SkinnedMeshRenderer. The four original fields
        /// below keep that renderer's mesh, materials, bones and root bone, so Teardown can restore
        /// them instead of destroying the object.
        /// </summary>
        private bool reusedExistingRenderer;
        private Mesh originalSharedMesh;
        private Material[] originalSharedMaterials;
        private Transform[] originalBones;
        private Transform originalRootBone;
        /// <summary>
        /// SurfaceRadius divided by 0.01 plus the chosen distance. UpdateDistances recomputes it
        /// once per frame, and it is 0 whenever the distances are cleared; bigger or nearer nodes
        /// get larger values.
        /// </summary>
        private double lodMetric;
        /// <summary>
        /// True when UpdateDistances replaced the box distance with the BoundsQuery distance;
        /// GetDistance then returns innerDistance whatever its toCentre argument is.
        /// </summary>
        private bool useInnerDistance;
        private bool containsViewer;
        private string animationClipName;
        /// <summary>
        /// Holds one entry per LOD index, in source geometry order. An entry that could not be
        /// built is null, so check IsValidLod before indexing.
        /// </summary>
        public List<ModelBatch> LodLevels;
        public readonly string NodeName;
        public readonly int Depth;
        public readonly int LodCount;
        public readonly int GlbParentIndex;
        public readonly int VrmExpressionIndex;
        public readonly int SkinIndex;
        public readonly double SurfaceArea;
        public readonly double SurfaceRadius;
        public readonly bool HasInstancedLod;
        private Action stateChanged;
        private bool forceHidden;
        public readonly ModelImplementation model;
        public readonly StreamedNode parent;
        public readonly IReadOnlyList<StreamedNode> children;
        public readonly MaterialFlags materialFlags;
        /// <summary>
        /// Children whose source is flagged bounding-box-only, kept apart from children. It is null
        /// rather than empty when there are none, unlike children, which becomes an empty list.
        /// </summary>
        private List<StreamedNode> boundingBoxOnlyChildren;
        private bool hasBoundingBoxOnly;
        private List<BoundingBox> boundingBoxes;
        private StreamControllerImplementation.BoundingBoxOnlyConfig boundingBoxOnlyConfig;
        private BoundingBox localBounds;
        private BoundingBox mirroredBounds;
        private StreamingOcclusionCullingObject occlusionObject;
        private AnimationData animationData;
        private Mesh rebindMesh;
        /// <summary>
        /// lockCount counts locks held by this node and by any of its descendants. isLocked records
        /// only whether this node itself is locked, so repeated Lock or Unlock calls do not change
        /// the counts twice.
        /// </summary>
        private int lockCount;
        private bool isLocked;
        private RenderResources renderResources;

        private bool rendererEnabled = true;
        /// <summary>
        /// Frame stamp for the distance cache; -1 makes the next distance query recompute.
        /// </summary>
        private int distanceFrame = -1;
        private double distance = double.MaxValue;
        private double distanceToCentre = double.MaxValue;
        private double innerDistance = double.MaxValue;
        private int containsViewerFrame = -1;
        private int hiddenCheckFrame = -1;
        private bool hiddenCheckResult = true;
        /// <summary>
        /// The cached hidden-check result is reused only when both the frame and the padding match
        /// the previous call.
        /// </summary>
        private float hiddenCheckPadding = 1f;
        /// <summary>
        /// Counts failed loads per LOD index, with -1 standing for a null resources object.
        /// MaxLoadFailures failures move the index into blacklistedLods, after which Initialize
        /// rejects that LOD at once.
        /// </summary>
        private Dictionary<int, int> loadFailures = new Dictionary<int, int>();
        private HashSet<int> blacklistedLods = new HashSet<int>();
        public readonly int OcclusionTriangleThreshold = 1000;
        private bool frustumVisible = true;
        private int cachedLodIndex = -1;
        private int cullFrame = -1;
        private float lastCullTime = -1f;
        /// <summary>
        /// Starts true so the first GetBoundingBoxes call collects the boxes. It is cleared
        /// afterwards, so later calls return the same cached list.
        /// </summary>
        private bool boundingBoxesDirty = true;
        /// <summary>
        /// -1 means no LOD is loaded. Initialize sets it to the loaded LOD, and load failures and
        /// Teardown reset it to -1.
        /// </summary>
        private int selectedLod = -1;

        /// <summary>
        /// Adds the handler with a compare-and-swap loop instead of a lock. Delegate.Combine builds
        /// a new delegate from the value that was read, and the exchange succeeds only if
        /// stateChanged still holds that value; otherwise the loop retries with the value another
        /// thread wrote.
        /// </summary>
        public void AddStateChanged(Action handler)
        {
            Action current = stateChanged;
            Action previous;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref stateChanged, (Action)Delegate.Combine(previous, handler), previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Works like AddStateChanged but uses Delegate.Remove. Removing a handler that was never
        /// added leaves the delegate unchanged, and the loop ends after one pass.
        /// </summary>
        public void RemoveStateChanged(Action handler)
        {
            Action current = stateChanged;
            Action previous;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref stateChanged, (Action)Delegate.Remove(previous, handler), previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// The three distance getters share one per-frame cache: the first call in a frame runs
        /// UpdateDistances, and later calls in that frame return the stored values.
        /// </summary>
        public double GetLodMetric()
        {
            if (distanceFrame != Time.frameCount)
            {
                UpdateDistances();
            }
            return lodMetric;
        }

        public double GetDistanceToViewer()
        {
            if (distanceFrame != Time.frameCount)
            {
                UpdateDistances();
            }
            return distance;
        }

        public double GetDistanceToCentre()
        {
            if (distanceFrame != Time.frameCount)
            {
                UpdateDistances();
            }
            return distanceToCentre;
        }

        /// <summary>
        /// Measures the box distance and the centre distance in model-local viewer space. When the
        /// viewer is inside the box or nearer than a threshold, it refines the distance with
        /// BoundsQuery's squared distance.
        /// </summary>
        private void UpdateDistances()
        {
            // The stamp is written before any work, so an early return or an exception still
            // counts as this frame's result and is not retried until the next frame.
            distanceFrame = Time.frameCount;
            if (model == null || model.ViewerCamera == null)
            {
                ClearDistances();
                return;
            }
            try
            {
                Vector3 viewer = model.GetViewerLocalPosition();
                bool inside = GetLocalBounds().Contains(viewer);
                distance = GetLocalBounds().Distance(viewer);
                distanceToCentre = GetLocalBounds().DistanceToCentre(viewer);
                useInnerDistance = false;
                innerDistance = double.MaxValue;
                // Sets the refinement range: the config's leafDistanceThreshold when
                // bounding-box-only partitions are in use, otherwise a fixed 10 units.
                double threshold = boundingBoxOnlyConfig.useBboxOnlyPartitions ? boundingBoxOnlyConfig.leafDistanceThreshold : 10d;
                if (inside || distance < threshold)
                {
                    double squared = GetSquaredDistanceTo(viewer);
                    // double.MaxValue from the query means no distance was found. A viewer inside
                    // the box still gets the 0.01 floor, which keeps the metric finite but large:
                    // a radius of 2 gives 2 / (0.01 + 0.01) = 100.
                    if (squared < double.MaxValue)
                    {
                        useInnerDistance = true;
                        innerDistance = Math.Sqrt(squared);
                        // Clamps the distance to 0.01 inside the box, so an exact hit does not
                        // shrink it to zero.
                        if (inside && innerDistance < 0.01)
                        {
                            innerDistance = 0.01;
                        }
                    }
                    else if (inside)
                    {
                        useInnerDistance = true;
                        innerDistance = 0.01;
                    }
                }
                // Example: SurfaceArea 16 gives a radius of 4, and a distance of 7.99 gives 4 / 8
                // = 0.5. The 0.01 keeps the divisor positive at distance zero.
                lodMetric = SurfaceRadius / (0.01 + (useInnerDistance ? innerDistance : distance));
            }
            catch (Exception ex)
            {
                // On failure the distances reset to double.MaxValue and the metric to 0, so
                // SelectLodLevel walks to the last LOD.
                Debug.LogError(StringTable.Text57() + NodeName + StringTable.Text50() + ex.Message);
                ClearDistances();
            }
        }

        private void ClearDistances()
        {
            distance = double.MaxValue;
            distanceToCentre = double.MaxValue;
            innerDistance = double.MaxValue;
            lodMetric = 0d;
            useInnerDistance = false;
        }

        /// <summary>
        /// Prefers the renderer's world bounds. Otherwise only the local centre goes through the
        /// local-to-world matrix, and the size is scaled per axis by lossyScale, so the result
        /// stays axis-aligned.
        /// </summary>
        public Bounds GetBounds()
        {
            if (nodeRenderer != null)
            {
                return nodeRenderer.bounds;
            }
            Matrix4x4 localToWorld = GetLocalToWorld();
            Vector3 centre = localToWorld.MultiplyPoint3x4(GetLocalBounds().GetCentre());
            Vector3 size = GetLocalBounds().GetDimensions();
            size.Scale(localToWorld.lossyScale);
            return new Bounds(centre, size);
        }

        /// <summary>
        /// Uses the first transform available: the node's own object, then the nearest ancestor's
        /// object, then the model's GeometryTransform, then identity. ReferenceEquals checks only
        /// the C# reference, not whether Unity has destroyed the object.
        /// </summary>
        private Matrix4x4 GetLocalToWorld()
        {
            if (!ReferenceEquals(NodeObject, null))
            {
                return NodeObject.transform.localToWorldMatrix;
            }
            if (parent != null)
            {
                return parent.GetLocalToWorld();
            }
            if (model != null && !ReferenceEquals(model.GeometryTransform, null))
            {
                return model.GeometryTransform.localToWorldMatrix;
            }
            return Matrix4x4.identity;
        }

        /// <summary>
        /// Quality is clamped to 0..7, and the base threshold is (0.5 + (7 - quality) * 0.3) / 3:
        /// about 0.167 at quality 7 and about 0.867 at quality 0. The loop returns the first LOD
        /// whose threshold the metric reaches, so a larger metric stops at a lower index.
        /// </summary>
        public int SelectLodLevel()
        {
            float quality = Mathf.Clamp((float)model.Quality, 0f, 7f);
            double metric = GetLodMetric();
            double threshold = (0.5 + (7f - quality) * 0.3) / 3d;
            for (int lod = 0; lod < LodCount - 1; lod++)
            {
                // A LOD that failed to build has a null entry, so the choice stops before it.
                // Every other entry is assumed to have a nonzero triangle count.
                if (!IsValidLod(lod) || !IsValidLod(lod + 1))
                {
                    return lod;
                }
                double ratio = (double)LodLevels[lod + 1].TriangleCount / LodLevels[lod].TriangleCount;
                if (metric >= threshold)
                {
                    return lod;
                }
                // Scaling by the triangle ratio lowers the threshold when the next LOD has fewer
                // triangles. With 1000, 250 and 50 triangles at quality 7, LOD 0 needs 0.167 and
                // LOD 1 needs 0.167 * 0.25 = 0.042, so a metric of 0.1 selects LOD 1.
                threshold *= ratio;
            }
            // Reached when the metric is below every threshold, which picks the last LOD. With
            // LodCount 1 this is 0, and with LodCount 0 it is -1.
            return LodCount - 1;
        }

        public int GetMaxLodIndex()
        {
            return LodCount - 1;
        }

        public bool IsRenderable()
        {
            return !forceHidden && frustumVisible;
        }

        /// <summary>
        /// Always the exact negation of IsRenderable.
        /// </summary>
        public bool IsCulled()
        {
            return forceHidden || !frustumVisible;
        }

        public bool IsForceHidden()
        {
            return forceHidden;
        }

        public bool IsFrustumVisible()
        {
            return frustumVisible;
        }

        public int GetCachedLodIndex()
        {
            return cachedLodIndex;
        }

        public float GetLastCullTime()
        {
            return lastCullTime;
        }

        /// <summary>
        /// Propagates to regular children only, not to bounding-box-only children, and stamps
        /// lastCullTime on each node it visits.
        /// </summary>
        public void SetForceHidden(bool hidden)
        {
            forceHidden = hidden;
            lastCullTime = Time.time;
            if (children != null)
            {
                foreach (StreamedNode child in children)
                {
                    child.SetForceHidden(hidden);
                }
            }
        }

        /// <summary>
        /// Runs at most once per frame. The checks stop at the first decisive one: no planes, then
        /// viewer inside the bounds, then a camera-space depth test or a view-direction test, and
        /// finally the frustum planes.
        /// </summary>
        public void UpdateCulling(Plane[] frustumPlanes, Vector3? viewerPosition, Vector3? viewerForward, Matrix4x4? worldToCamera = null)
        {
            int frame = Time.frameCount;
            if (cullFrame == frame)
            {
                return;
            }
            cullFrame = frame;
            // With no planes to test against, the node counts as visible.
            if (frustumPlanes == null || frustumPlanes.Length == 0)
            {
                frustumVisible = true;
                return;
            }
            Bounds bounds = GetBounds();
            // A viewer inside the world bounds always sees the node, even if the plane test would
            // reject it.
            if (viewerPosition.HasValue && bounds.Contains(viewerPosition.Value))
            {
                frustumVisible = true;
                return;
            }
            if (worldToCamera.HasValue)
            {
                Matrix4x4 matrix = worldToCamera.Value;
                // This only runs when the centre has positive camera-space z. The node is culled
                // without a plane test when even the corner with the smallest z is still positive.
                if (matrix.MultiplyPoint3x4(bounds.center).z > 0f)
                {
                    Vector3 min = bounds.min;
                    Vector3 max = bounds.max;
                    float nearest = float.MaxValue;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of the corner index choose max over min for x, y and z:
                        // corner 5 (binary 101) is (max.x, min.y, max.z).
                        Vector3 point = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z);
                        nearest = Mathf.Min(nearest, matrix.MultiplyPoint3x4(point).z);
                    }
                    if (nearest > 0f)
                    {
                        frustumVisible = false;
                        return;
                    }
                }
            }
            else if (viewerPosition.HasValue && viewerForward.HasValue)
            {
                // Culls boxes whose centre lies behind the viewer by more than the length of the
                // half-extents. With extents (1,1,1), sqrMagnitude is 3, so along = -2 culls (4 >
                // 3) while along = -1.5 does not (2.25 < 3).
                float along = Vector3.Dot(bounds.center - viewerPosition.Value, viewerForward.Value);
                if (along < 0f && along * along > bounds.extents.sqrMagnitude)
                {
                    frustumVisible = false;
                    return;
                }
            }
            frustumVisible = GeometryUtility.TestPlanesAABB(frustumPlanes, bounds);
        }

        /// <summary>
        /// Returns the nearest occlusion object's visibility value, walking up the ancestors, or 1
        /// when none of them has one.
        /// </summary>
        public double GetVisibilityPoint()
        {
            if (!ReferenceEquals(occlusionObject, null))
            {
                return occlusionObject.VisibilityPoint;
            }
            if (parent != null)
            {
                return parent.GetVisibilityPoint();
            }
            return 1d;
        }

        public bool HasBoundingBoxOnly()
        {
            return hasBoundingBoxOnly;
        }

        /// <summary>
        /// A node counts as skinned if it has a skin index, animation data, or a glTF parent index,
        /// which the constructor leaves at -1 when there is no animation.
        /// </summary>
        public bool IsSkinned()
        {
            return SkinIndex >= 0 || animationData != null || GlbParentIndex != -1;
        }

        public IReadOnlyList<StreamedNode> GetBoundingBoxOnlyChildren()
        {
            return boundingBoxOnlyChildren?.AsReadOnly();
        }

        public bool HasChildren()
        {
            // The null-conditional comparison yields false when children is null.
            return children?.Count > 0;
        }

        public bool HasBoundingBoxOnlyChildren()
        {
            return boundingBoxOnlyChildren?.Count > 0;
        }

        public BoundingBox GetLocalBounds()
        {
            return localBounds;
        }

        private void SetLocalBounds(BoundingBox bounds)
        {
            localBounds = bounds;
        }

        public BoundingBox GetMirroredBounds()
        {
            return mirroredBounds;
        }

        private void SetMirroredBounds(BoundingBox bounds)
        {
            mirroredBounds = bounds;
        }

        public bool HasLocks()
        {
            return lockCount > 0;
        }

        /// <summary>
        /// Increments lockCount on this node and every ancestor. Locking a node at depth 2 raises
        /// the counts of the node, its parent and the root by one each, so HasLocks is true all the
        /// way up.
        /// </summary>
        public void Lock()
        {
            if (isLocked)
            {
                Debug.LogWarning(StringTable.Text58() + NodeName + StringTable.Text59());
                return;
            }
            isLocked = true;
            for (StreamedNode node = this; node != null; node = node.parent)
            {
                node.lockCount++;
            }
        }

        /// <summary>
        /// Undoes Lock along the same parent chain. It only has an effect if this node is currently
        /// locked, so the counts stay balanced.
        /// </summary>
        public void Unlock()
        {
            if (!isLocked)
            {
                Debug.LogWarning(StringTable.Text58() + NodeName + StringTable.Text60());
                return;
            }
            isLocked = false;
            for (StreamedNode node = this; node != null; node = node.parent)
            {
                node.lockCount--;
            }
        }

        /// <summary>
        /// The inner distance, when in use, overrides the toCentre choice. Padding is added only
        /// when addPadding is true; the default adds 0.01.
        /// </summary>
        public double GetDistance(bool toCentre, bool addPadding = true, double padding = 0.01)
        {
            padding = addPadding ? padding : 0d;
            if (distanceFrame != Time.frameCount)
            {
                UpdateDistances();
            }
            if (useInnerDistance)
            {
                return innerDistance + padding;
            }
            if (!toCentre)
            {
                return distance + padding;
            }
            return distanceToCentre + padding;
        }

        public bool ContainsViewer()
        {
            if (containsViewerFrame != Time.frameCount)
            {
                UpdateContainsViewer();
            }
            return containsViewer;
        }

        /// <summary>
        /// Stamps the frame first, then checks the node's own local bounds, then regular children
        /// and then bounding-box-only children. Each child uses its own per-frame cache, so a tree
        /// is walked at most once per frame.
        /// </summary>
        private void UpdateContainsViewer()
        {
            containsViewerFrame = Time.frameCount;
            if (GetLocalBounds().Contains(model.GetViewerLocalPosition()))
            {
                containsViewer = true;
                return;
            }
            if (children != null)
            {
                foreach (StreamedNode child in children)
                {
                    if (child.ContainsViewer())
                    {
                        containsViewer = true;
                        return;
                    }
                }
            }
            if (boundingBoxOnlyChildren != null)
            {
                foreach (StreamedNode child in boundingBoxOnlyChildren)
                {
                    if (child.ContainsViewer())
                    {
                        containsViewer = true;
                        return;
                    }
                }
            }
            containsViewer = false;
        }

        /// <summary>
        /// Checks both the C# reference and Unity's overloaded equality, so it is false both for a
        /// null field and for a destroyed object.
        /// </summary>
        public bool HasNodeObject()
        {
            return !ReferenceEquals(NodeObject, null) && NodeObject != null;
        }

        /// <summary>
        /// Passes when the settings are missing or disabled, and when the node has no object. It
        /// fails when the node is culled or force-hidden. Otherwise it runs the padded frustum test
        /// and caches the result per frame and padding.
        /// </summary>
        internal bool PassesHiddenNodeSettings(HiddenNodeSettings settings, Plane[] frustumPlanes = null, Vector3? viewerPosition = null)
        {
            if (settings == null || !settings.IsEnabled)
            {
                return true;
            }
            if (ReferenceEquals(NodeObject, null))
            {
                return true;
            }
            if (!IsRenderable())
            {
                return false;
            }
            int frame = Time.frameCount;
            float padding = settings.removalPadding;
            if (hiddenCheckFrame == frame && hiddenCheckPadding == padding)
            {
                return hiddenCheckResult;
            }
            hiddenCheckFrame = frame;
            hiddenCheckPadding = padding;
            hiddenCheckResult = IsInsidePaddedFrustum(padding, frustumPlanes, viewerPosition);
            return hiddenCheckResult;
        }

        /// <summary>
        /// Finds the renderer lazily, first on NodeObject and then on its children, and caches it
        /// in nodeRenderer.
        /// </summary>
        public void SetRendererEnabled(bool enabled)
        {
            if (ReferenceEquals(NodeObject, null))
            {
                return;
            }
            if (ReferenceEquals(nodeRenderer, null))
            {
                nodeRenderer = NodeObject.GetComponent<Renderer>();
                if (ReferenceEquals(nodeRenderer, null))
                {
                    nodeRenderer = NodeObject.GetComponentInChildren<Renderer>();
                }
            }
            if (!ReferenceEquals(nodeRenderer, null) && nodeRenderer.enabled != enabled)
            {
                nodeRenderer.enabled = enabled;
                // The stored flag changes only when the renderer's state actually changes; if no
                // renderer is found, the flag is left as it was.
                rendererEnabled = enabled;
            }
        }

        public bool IsRendererEnabled()
        {
            return rendererEnabled;
        }

        /// <summary>
        /// Builds frustum planes from the model's camera when none are given, and returns true when
        /// neither planes nor a camera exist.
        /// </summary>
        private bool IsInsidePaddedFrustum(float padding, Plane[] frustumPlanes = null, Vector3? viewerPosition = null)
        {
            if (frustumPlanes == null || frustumPlanes.Length == 0)
            {
                if (model == null || ReferenceEquals(model.ViewerCamera, null))
                {
                    return true;
                }
                frustumPlanes = GeometryUtility.CalculateFrustumPlanes(model.ViewerCamera);
            }
            Bounds bounds = GetBounds();
            // Only a padding above 1 enlarges the box around its centre: padding 1.5 turns a size
            // of 2 into 3. A padding of 1 or less leaves the box unchanged.
            if (padding > 1f)
            {
                bounds = new Bounds(bounds.center, bounds.size * padding);
            }
            Vector3 viewer = viewerPosition ?? (model != null && !ReferenceEquals(model.ViewerCamera, null) ? model.ViewerCamera.transform.position : Vector3.zero);
            // The viewer-inside shortcut applies only when the caller passed a position; the
            // camera position worked out above is not used for it.
            if (viewerPosition.HasValue && bounds.Contains(viewer))
            {
                return true;
            }
            return GeometryUtility.TestPlanesAABB(frustumPlanes, bounds);
        }

        public int GetSelectedLod()
        {
            return selectedLod;
        }

        private void SetSelectedLod(int lod)
        {
            selectedLod = lod;
        }

        public string GetCachePrefix()
        {
            if (model != null)
            {
                return model.CachePrefix;
            }
            return StringTable.Text26();
        }

        /// <summary>
        /// Builds the whole subtree eagerly by recursion. Per LOD it creates a ModelBatch, or adds
        /// a null entry so that LodLevels indexes stay aligned with LOD numbers.
        /// </summary>
        public StreamedNode(StreamedNode parentNode, ModelImplementation owner, string nodeName, VrmGltfParser.ModelNode source, Dictionary<string, GeometryData> textureSources, Dictionary<string, MeshLoader> geometryAssets, Dictionary<string, XrgcMaterial> materials, Dictionary<string, List<MaterialBinding>> materialBindings, Dictionary<string, MatrixLoader> matrixSources, AnimationData animation, MaterialFlags flags)
        {
            model = owner;
            parent = parentNode;
            Depth = parent != null ? parent.Depth + 1 : 0;
            NodeName = nodeName;
            // The source box is stored unchanged as the mirrored bounds, and the local bounds
            // negate and swap X. A source X range of [1, 3] becomes [-3, -1], while Y and Z are
            // copied.
            SetMirroredBounds(source.boundingBox);
            SetLocalBounds(new BoundingBox(-source.boundingBox.maxX, source.boundingBox.minY, source.boundingBox.minZ, -source.boundingBox.minX, source.boundingBox.maxY, source.boundingBox.maxZ));
            materialFlags = flags;
            animationData = animation;
            SkinIndex = source.skin;
            // Without animation data the glTF parent and expression indexes are forced to -1, so
            // later checks treat the node as unanimated.
            GlbParentIndex = animationData != null ? source.glbParentNode : -1;
            VrmExpressionIndex = animationData != null ? source.vrmExpressionNode : -1;
            SurfaceArea = source.surfaceArea;
            // For example, a surface area of 16 gives a radius of 4, which UpdateDistances uses in
            // the LOD metric.
            SurfaceRadius = Math.Sqrt(SurfaceArea);
            HasInstancedLod = false;
            // LodCount follows the geometry array length even when triangleCounts is shorter; the
            // missing LODs become null entries below.
            LodCount = source.geometry != null ? source.geometry.Length : 0;
            LodLevels = new List<ModelBatch>();
            for (int lod = 0; lod < LodCount; lod++)
            {
                // A skinned node uses the bindposes of its own skin, and an unskinned node with a
                // glTF parent uses the first skin's bindposes.
                Matrix4x4[] bindposes = null;
                if (animation != null && SkinIndex >= 0)
                {
                    bindposes = animation.bindposes[SkinIndex];
                }
                else if (animation != null && SkinIndex == -1 && GlbParentIndex >= 0 && animation.bindposes != null && animation.bindposes.Count > 0)
                {
                    bindposes = animation.bindposes[0];
                }
                try
                {
                    if (source.triangleCounts != null && lod < source.triangleCounts.Length)
                    {
                        LodLevels.Add(new ModelBatch(this, source, lod, textureSources, geometryAssets, materials, materialBindings, matrixSources, bindposes));
                        // A node counts as instanced once any LOD is instanced.
                        HasInstancedLod |= LodLevels[lod].IsInstanced();
                    }
                    else
                    {
                        Debug.LogWarning(string.Format(StringTable.Text61(), NodeName, lod, source.triangleCounts?.Length ?? 0));
                        // Adding null keeps index lod aligned with LodLevels; IsValidLod then
                        // reports this LOD as unusable.
                        LodLevels.Add(null);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(string.Format(StringTable.Text62(), lod, NodeName, ex.Message));
                    LodLevels.Add(null);
                }
            }
            int childCount = source.children != null ? source.children.Length : 0;
            hasBoundingBoxOnly = source.hasBoundingBoxOnly;
            if (childCount > 0)
            {
                List<StreamedNode> regularChildren = new List<StreamedNode>();
                List<StreamedNode> bboxOnlyChildren = new List<StreamedNode>();
                for (int i = 0; i < childCount; i++)
                {
                    VrmGltfParser.ModelNode childSource = source.children[i];
                    // Children of the root are named by index alone ("0", "1"), and deeper
                    // children append to their parent's name: node "1" has children "1_0" and
                    // "1_1".
                    string childName = BuildChildName(i, NodeName, parent != null);
                    StreamedNode child = new StreamedNode(this, model, childName, childSource, textureSources, geometryAssets, materials, materialBindings, matrixSources, animation, materialFlags);
                    // Children split by the child's own flag; the node keeps its own flag in
                    // hasBoundingBoxOnly.
                    if (childSource.hasBoundingBoxOnly)
                    {
                        bboxOnlyChildren.Add(child);
                    }
                    else
                    {
                        regularChildren.Add(child);
                    }
                }
                children = regularChildren.AsReadOnly();
                boundingBoxOnlyChildren = bboxOnlyChildren.Count > 0 ? bboxOnlyChildren : null;
                return;
            }
            children = new List<StreamedNode>().AsReadOnly();
            boundingBoxOnlyChildren = null;
        }

        private string BuildChildName(int index, string parentName, bool hasParent)
        {
            if (!hasParent)
            {
                return index.ToString();
            }
            return parentName + "_" + index.ToString();
        }

        /// <summary>
        /// Collects the boxes once through BoundsQuery and caches the list. The collector starts
        /// with capacity 64 and is disposed in the finally block even if collection throws.
        /// </summary>
        public List<BoundingBox> GetBoundingBoxes()
        {
            if (!boundingBoxesDirty && boundingBoxes != null)
            {
                return boundingBoxes;
            }
            BoundingBoxCollector collector = BoundingBoxCollector.Create(64);
            try
            {
                BoundsQuery.Collect(this, ref collector);
                boundingBoxes = collector.ToList();
            }
            finally
            {
                collector.Dispose();
            }
            boundingBoxesDirty = false;
            return boundingBoxes;
        }

        /// <summary>
        /// Returns true as soon as any collected box meets the camera's frustum, and false for an
        /// empty list.
        /// </summary>
        public bool IsVisibleToCamera(Camera camera)
        {
            List<BoundingBox> boxes = GetBoundingBoxes();
            Plane[] frustumPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
            foreach (BoundingBox box in boxes)
            {
                if (GeometryUtility.TestPlanesAABB(frustumPlanes, box.ToUnityBounds()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the regular children when there are any, otherwise the bounding-box-only
        /// children, otherwise an empty sequence; it never mixes the two.
        /// </summary>
        public IEnumerable<StreamedNode> EnumerateChildren()
        {
            if (HasChildren())
            {
                return children;
            }
            return boundingBoxOnlyChildren ?? Enumerable.Empty<StreamedNode>();
        }

        /// <summary>
        /// Yields only direct children, regular ones first and then bounding-box-only ones, without
        /// recursing further.
        /// </summary>
        public IEnumerable<StreamedNode> EnumerateDescendants()
        {
            foreach (StreamedNode child in children ?? Enumerable.Empty<StreamedNode>())
            {
                yield return child;
            }
            foreach (StreamedNode child in boundingBoxOnlyChildren ?? Enumerable.Empty<StreamedNode>())
            {
                yield return child;
            }
        }

        public bool HasAnyChildren()
        {
            return children != null && children.Count > 0 || boundingBoxOnlyChildren != null && boundingBoxOnlyChildren.Count > 0;
        }

        public double GetSquaredDistanceTo(Vector3 point)
        {
            return BoundsQuery.SquaredDistance(this, point);
        }

        /// <summary>
        /// A point counts as near when it is inside the local bounds or closer than
        /// leafDistanceThreshold from the config stored by Initialize.
        /// </summary>
        public bool IsNearPoint(Vector3 point)
        {
            if (GetLocalBounds().Contains(point))
            {
                return true;
            }
            return GetLocalBounds().Distance(point) < boundingBoxOnlyConfig.leafDistanceThreshold;
        }

        public Mesh BuildBoundingBoxMesh(bool merge = true, float inflate = -1f)
        {
            return BoundingBoxMeshBuilder.BuildBoundingBoxesMesh(GetBoundingBoxes(), merge, inflate);
        }

        /// <summary>
        /// Clears every per-frame cache so the next query recomputes, then notifies the handlers
        /// registered through AddStateChanged.
        /// </summary>
        public void ResetState()
        {
            distanceFrame = -1;
            containsViewerFrame = -1;
            hiddenCheckFrame = -1;
            distance = double.MaxValue;
            distanceToCentre = double.MaxValue;
            innerDistance = double.MaxValue;
            lodMetric = 0d;
            containsViewer = false;
            useInnerDistance = false;
            stateChanged?.Invoke();
        }

        /// <summary>
        /// Invalid or null LODs report zero cost and zero triangles instead of throwing.
        /// </summary>
        public long GetLodResourceCost(int lod)
        {
            if (!IsValidLod(lod))
            {
                return 0L;
            }
            return LodLevels[lod].ResourceCost;
        }

        public int GetLodTriangleCount(int lod)
        {
            if (!IsValidLod(lod))
            {
                return 0;
            }
            return LodLevels[lod].TriangleCount;
        }

        /// <summary>
        /// Checks the range against both LodCount and the list length, then rejects null
        /// placeholders.
        /// </summary>
        public bool IsValidLod(int lod)
        {
            return lod >= 0 && lod < LodCount && LodLevels != null && LodLevels.Count > lod && LodLevels[lod] != null;
        }

        public bool IsBlacklisted(int lod)
        {
            return blacklistedLods.Contains(lod);
        }

        /// <summary>
        /// A LOD whose geometry is null still counts as renderable; only a geometry view that
        /// exists but is too small is rejected.
        /// </summary>
        public bool IsLodRenderable(int lod)
        {
            if (lod < 0 || lod >= LodLevels.Count || LodLevels[lod] == null)
            {
                return false;
            }
            MeshLoader geometry = LodLevels[lod].Geometry;
            // Geometry whose view holds fewer than MinGeometrySize bytes is skipped as not worth
            // drawing.
            if (geometry != null && geometry.GetView().Length < MinGeometrySize)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Instanced nodes take the material through the InstancedMeshRenderer, and all others
        /// through nodeRenderer.
        /// </summary>
        private void ApplyMaterial(Material material)
        {
            if (HasInstancedLod)
            {
                if (instancedRenderer != null)
                {
                    instancedRenderer.material = material;
                }
            }
            else if (nodeRenderer != null)
            {
                nodeRenderer.material = material;
            }
        }

        /// <summary>
        /// Returns without change when there is no renderer or the new material is null. Otherwise
        /// it disposes the current resources before it assigns the new material and stores the new
        /// resources.
        /// </summary>
        public void ReplaceMaterial(RenderResources resources, DebugSettings debugSettings)
        {
            if (nodeRenderer == null || resources.materials.Value == null)
            {
                return;
            }
            renderResources.Dispose();
            nodeRenderer.material = resources.materials.Value;
            renderResources = resources;
        }

        /// <summary>
        /// Tears down the node and its whole subtree, then installs the given LOD. Failures return
        /// false with selectedLod at -1; success returns true after a renderer exists and is
        /// attached.
        /// </summary>
        public bool Initialize(RenderResources resources, MaterialFlags flags, bool occlusionCulling, int layer, StreamControllerImplementation.BoundingBoxOnlyConfig config, AnimationControl animationControl, DebugSettings debugSettings)
        {
            // Teardown resets selectedLod to -1, so the new LOD is saved first and written back
            // afterwards. The previous value is restored only for the duration of Teardown.
            int previousLod = GetSelectedLod();
            SetSelectedLod(resources != null ? resources.lod : -1);
            int newLod = GetSelectedLod();
            SetSelectedLod(previousLod);
            Teardown();
            SetSelectedLod(newLod);
            boundingBoxOnlyConfig = config;
            if (!Application.isPlaying)
            {
                SetSelectedLod(-1);
                return false;
            }
            // Counts a failure for the LOD, or for -1 when resources are null. For example, the
            // third failure for LOD 2 reaches MaxLoadFailures and blacklists it, and later
            // attempts return false without counting.
            if (resources == null || resources.meshes == null)
            {
                int failedLod = resources != null ? resources.lod : -1;
                if (IsBlacklisted(failedLod))
                {
                    SetSelectedLod(-1);
                    return false;
                }
                if (!loadFailures.ContainsKey(failedLod))
                {
                    loadFailures[failedLod] = 0;
                }
                loadFailures[failedLod]++;
                if (loadFailures[failedLod] >= MaxLoadFailures)
                {
                    blacklistedLods.Add(failedLod);
                }
                SetSelectedLod(-1);
                return false;
            }
            // A successful load resets the failure count, but a blacklisted LOD stays blacklisted.
            if (loadFailures.ContainsKey(resources.lod))
            {
                loadFailures[resources.lod] = 0;
            }
            if (ReferenceEquals(model.GeometryTransform, null))
            {
                SetSelectedLod(-1);
                return false;
            }
            renderResources = resources;
            Mesh mesh = resources.meshes.Value.Mesh;
            // These normal changes act directly on the mesh held by the resources.
            if (flags.normals == NormalsMode.None)
            {
                mesh.normals = null;
            }
            else if (flags.normals == NormalsMode.GeneratedVertexNormals)
            {
                mesh.RecalculateNormals();
            }

            // Bone weights are read only for unskinned nodes with a glTF parent; in that case they
            // decide whether a skinned renderer is needed.
            bool hasGlbParent = GlbParentIndex != -1;
            bool hasBlendShapes = mesh.blendShapeCount > 0;
            bool hasBoneWeights = false;
            if (animationData != null && SkinIndex == -1 && hasGlbParent)
            {
                BoneWeight[] weights = mesh.boneWeights;
                hasBoneWeights = weights != null && weights.Length != 0;
            }
            // A skinned renderer is used for animated nodes that have a skin, blend shapes, or a
            // glTF parent together with bone weights.
            bool useSkinnedRenderer = animationData != null && (SkinIndex != -1 || hasBlendShapes || hasGlbParent && hasBoneWeights);
            bool isStaticAttachment = animationData != null && SkinIndex == -1 && hasGlbParent && !hasBoneWeights && !hasBlendShapes && GlbParentIndex == -1;
            // A blend-shape node is attached to its parent bone when it has an expression or
            // parent index and is either unskinned or listed as a morph proxy parent.
            bool attachToProxy = hasBlendShapes && (VrmExpressionIndex != -1 || GlbParentIndex != -1) && animationData != null
                && (SkinIndex == -1 || animationData.morphProxyNodes != null && animationData.morphProxyNodes.Contains(GlbParentIndex));
            bool isMorphProxy = GlbParentIndex != -1 && VrmExpressionIndex == -1 && animationData?.morphProxyNodes != null && animationData.morphProxyNodes.Contains(GlbParentIndex);
            // Blend-shape nodes with animation try to borrow an existing renderer, except morph
            // proxies, which always get a new object.
            bool reuseExisting = hasBlendShapes && animationData != null && !isMorphProxy;

            SkinnedMeshRenderer existing = null;
            if (reuseExisting)
            {
                // The search order is: the expression bone's renderer first; for skinned nodes,
                // any SkinnedMeshRenderer under the parent bone; otherwise only one whose mesh has
                // blend shapes.
                int boneIndex = VrmExpressionIndex != -1 ? VrmExpressionIndex : GlbParentIndex;
                if (boneIndex != -1 && animationData.allBones[boneIndex] != null)
                {
                    if (VrmExpressionIndex != -1)
                    {
                        existing = FindSkinnedRenderer(animationData.allBones[VrmExpressionIndex]);
                    }
                    else if (SkinIndex != -1)
                    {
                        existing = FindSkinnedRenderer(animationData.allBones[GlbParentIndex]);
                    }
                    else
                    {
                        existing = FindBlendShapeRenderer(animationData.allBones[GlbParentIndex]);
                    }
                }
            }

            // Borrowing path: the found renderer gets this LOD's mesh and material, and its
            // originals are saved first so Teardown can restore them.
            if (existing != null)
            {
                model.GetSkinnedRenderers().Add(existing);
                reusedExistingRenderer = true;
                originalSharedMesh = existing.sharedMesh;
                originalSharedMaterials = existing.sharedMaterials;
                originalBones = existing.bones;
                originalRootBone = existing.rootBone;
                existing.sharedMesh = mesh;
                existing.material = resources.materials.Value;
                existing.updateWhenOffscreen = true;
                // Bones are replaced only for a skinned node whose skin index lies within the bone
                // lists; otherwise the renderer keeps its own.
                if (SkinIndex != -1 && animationData.bones != null && SkinIndex < animationData.bones.Count)
                {
                    existing.bones = animationData.bones[SkinIndex];
                    existing.rootBone = animationData.rootBones[SkinIndex];
                }
                NodeObject = existing.gameObject;
                nodeRenderer = existing;
                rendererEnabled = true;
                renderResources = resources;
                if (VrmExpressionIndex != -1)
                {
                    model.VrmInstance?.RegisterExpressionSmr(VrmExpressionIndex, existing);
                }
                if (!flags.lightProbeUsage)
                {
                    existing.lightProbeUsage = LightProbeUsage.Off;
                }
                forceHidden = false;
                frustumVisible = true;
                if (animationControl != null && animationControl.autoPlayLoop)
                {
                    Animation animation = animationData?.animationComponent;
                    if (animation != null)
                    {
                        PlayAnimation(animation, animationControl);
                    }
                }
                // A borrowed renderer always gets the layer, while a new object gets it only in
                // the occlusion branch below.
                NodeObject.layer = layer;
                return true;
            }

            NodeObject = new GameObject();
            bool expressionAlreadyRegistered = false;
            if (hasBlendShapes && VrmExpressionIndex != -1)
            {
                SkinnedMeshRenderer registered = model.VrmInstance?.GetExpressionSmr(VrmExpressionIndex);
                if (!ReferenceEquals(registered, null))
                {
                    // An expression renderer that is already registered and has at least as many
                    // blend shapes as this mesh counts as already covered.
                    expressionAlreadyRegistered = (registered.sharedMesh?.blendShapeCount ?? 0) >= mesh.blendShapeCount;
                }
            }
            // A morph proxy with blend shapes that is not yet covered gets a different object name
            // from the usual node-and-LOD name.
            bool hideProxy = isMorphProxy && hasBlendShapes && !expressionAlreadyRegistered;
            NodeObject.name = hideProxy ? StringTable.Text64() : string.Format(StringTable.Text63(), NodeName, resources.lod);
            bool hasInstances = resources.instanceMatrices != null && resources.instanceMatrices.Value != null && resources.instanceMatrices.Value.Length != 0;
            if (HasInstancedLod)
            {
                NodeObject.name += StringTable.Text65();
            }

            SkinnedMeshRenderer skinnedRenderer = null;
            Renderer renderer = null;
            // Exactly one renderer kind is created: skinned, instanced when instance matrices are
            // present and non-empty, or a plain MeshRenderer with a MeshFilter. The instanced
            // branch leaves renderer null.
            if (useSkinnedRenderer)
            {
                skinnedRenderer = NodeObject.AddComponent<SkinnedMeshRenderer>();
                skinnedRenderer.sharedMesh = mesh;
                if (SkinIndex != -1)
                {
                    skinnedRenderer.bones = animationData.bones[SkinIndex];
                    skinnedRenderer.rootBone = animationData.rootBones[SkinIndex];
                    if (!hasBlendShapes)
                    {
                        // Single-bone rebinding is skipped for blend-shape meshes.
                        RebindSingleBoneMesh(skinnedRenderer, SkinIndex);
                    }
                }
                else if (hasGlbParent && hasBoneWeights && animationData.bones != null && animationData.bones.Count > 0)
                {
                    skinnedRenderer.bones = animationData.bones[0];
                    skinnedRenderer.rootBone = animationData.rootBones[0];
                    if (animationData.bindposes != null && animationData.bindposes.Count > 0)
                    {
                        // Writes the first skin's bindposes onto the mesh, so an unskinned mesh
                        // with bone weights lines up with the first skin's bones.
                        mesh.bindposes = animationData.bindposes[0];
                    }
                    if (!hasBlendShapes)
                    {
                        RebindSingleBoneMesh(skinnedRenderer, 0);
                    }
                }
                skinnedRenderer.updateWhenOffscreen = true;
                renderer = skinnedRenderer;
            }
            else if (hasInstances)
            {
                resources.materials.Value.enableInstancing = true;
                instancedRenderer = NodeObject.AddComponent<InstancedMeshRenderer>();
                instancedRenderer.SetInstances(mesh, resources.materials.Value, resources.instanceMatrices.Value, flags);
            }
            else
            {
                MeshRenderer meshRenderer = NodeObject.AddComponent<MeshRenderer>();
                NodeObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = meshRenderer;
            }
            if (renderer != null)
            {
                renderer.material = resources.materials.Value;
                if (!flags.lightProbeUsage)
                {
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                }
            }
            // For instanced nodes nodeRenderer is null, so this relies on HasInstancedLod to
            // pick the InstancedMeshRenderer path.
            ApplyMaterial(renderResources.materials.Value);

            // Skinned nodes with a glTF parent that are not proxy-attached are parented to the
            // model geometry, so their bones move them instead of the parent bone.
            bool parentToModel = useSkinnedRenderer && GlbParentIndex != -1 && !attachToProxy;
            Transform attachTo;
            if (attachToProxy && animationData.allBones[GlbParentIndex] != null)
            {
                attachTo = animationData.allBones[GlbParentIndex];
            }
            else
            {
                // Unanimated nodes, model-parented skinned nodes and static attachments go under
                // GeometryTransform; everything else goes under the bone at GlbParentIndex.
                attachTo = GlbParentIndex == -1 || parentToModel || isStaticAttachment ? model.GeometryTransform : animationData.allBones[GlbParentIndex];
            }
            // worldPositionStays is false, so the new object keeps an identity local transform
            // relative to its parent.
            NodeObject.transform.SetParent(attachTo, false);
            nodeRenderer = renderer;
            rendererEnabled = true;
            if (VrmExpressionIndex != -1 && skinnedRenderer != null)
            {
                model.VrmInstance?.RegisterExpressionSmr(VrmExpressionIndex, skinnedRenderer);
            }
            forceHidden = false;
            frustumVisible = true;
            // Auto-play runs only when the control asks for a looping play and the node is not a
            // static attachment.
            if (animationControl != null && animationControl.autoPlayLoop && !isStaticAttachment)
            {
                Animation animation = animationData?.animationComponent;
                if (animation != null)
                {
                    PlayAnimation(animation, animationControl);
                }
            }
            // GetSelectedLod() here is resources.lod set at the top of this method, so it must
            // index a valid entry in LodLevels.
            if (occlusionCulling && LodLevels[GetSelectedLod()].TriangleCount > OcclusionTriangleThreshold && !hasGlbParent && !hasInstances && !IsTransparentMaterial(resources.shaderMaterial) && layer != -1)
            {
                NodeObject.layer = layer;
                occlusionObject = NodeObject.AddComponent<StreamingOcclusionCullingObject>();
                if (!ReferenceEquals(model.GeometryTransform, null) && !ReferenceEquals(NodeObject, null))
                {
                    Mesh bakeMesh = resources.meshes.Value.Mesh;
                    // Schedules a physics bake job for the mesh and hands its handle and mesh to
                    // the occlusion object along with the local bounds and the config.
                    JobHandle bakeHandle = new PhysicsMeshBakeJob(bakeMesh.GetInstanceID()).Schedule();
                    StreamingOcclusionCullingObject.MeshColliderData colliderData = new StreamingOcclusionCullingObject.MeshColliderData
                    {
                        MeshColliderMeshRef = bakeMesh,
                        BakeMeshJobHandle = bakeHandle
                    };
                    occlusionObject.Initialize(GetLocalBounds(), model, colliderData, config, model.OcclusionCullingMask);
                    occlusionObject.SetNode(this);
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts the root's own renderer only if its mesh has blend shapes; otherwise it searches
        /// the descendants.
        /// </summary>
        private static SkinnedMeshRenderer FindBlendShapeRenderer(Transform root)
        {
            if (root == null)
            {
                return null;
            }
            SkinnedMeshRenderer found = root.GetComponent<SkinnedMeshRenderer>();
            if (found != null && found.sharedMesh != null && found.sharedMesh.blendShapeCount > 0)
            {
                return found;
            }
            return FindBlendShapeRendererInChildren(root);
        }

        /// <summary>
        /// Accepts any SkinnedMeshRenderer on the root, otherwise the first one found among its
        /// descendants.
        /// </summary>
        private static SkinnedMeshRenderer FindSkinnedRenderer(Transform root)
        {
            if (root == null)
            {
                return null;
            }
            SkinnedMeshRenderer found = root.GetComponent<SkinnedMeshRenderer>();
            if (found != null)
            {
                return found;
            }
            return FindSkinnedRendererInChildren(root);
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is checked before its own descendants, and the
        /// first match is returned.
        /// </summary>
        private static SkinnedMeshRenderer FindSkinnedRendererInChildren(Transform root)
        {
            foreach (Transform child in root)
            {
                SkinnedMeshRenderer found = child.GetComponent<SkinnedMeshRenderer>();
                if (found != null)
                {
                    return found;
                }
                SkinnedMeshRenderer nested = FindSkinnedRendererInChildren(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        private static SkinnedMeshRenderer FindBlendShapeRendererInChildren(Transform root)
        {
            foreach (Transform child in root)
            {
                SkinnedMeshRenderer found = child.GetComponent<SkinnedMeshRenderer>();
                if (found != null && found.sharedMesh != null && found.sharedMesh.blendShapeCount > 0)
                {
                    return found;
                }
                SkinnedMeshRenderer nested = FindBlendShapeRendererInChildren(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the clip name once and caches it. A numeric animationName picks a clip by
        /// position, and any other value picks by exact name; the first clip is the fallback.
        /// </summary>
        private void PlayAnimation(Animation animation, AnimationControl control)
        {
            if (string.IsNullOrEmpty(animationClipName))
            {
                string matched = StringTable.Text26();
                string first = StringTable.Text26();
                bool byIndex = int.TryParse(control.animationName, out int wantedIndex);
                int index = 0;
                foreach (AnimationState state in animation)
                {
                    if (index == 0)
                    {
                        first = state.name;
                    }
                    if (byIndex ? index == wantedIndex : state.name == control.animationName)
                    {
                        matched = state.name;
                        break;
                    }
                    index++;
                }
                // StringTable.Text26 serves as the "no match" marker, so a match is used when
                // found and the first clip's name otherwise.
                animationClipName = matched != StringTable.Text26() ? matched : first;
            }
            if (!string.IsNullOrEmpty(animationClipName))
            {
                AnimationState clip = animation[animationClipName];
                if (clip != null)
                {
                    clip.wrapMode = WrapMode.Loop;
                    animation.Play(animationClipName);
                    return;
                }
                // If the cached clip no longer exists, the name is cleared so the next call
                // resolves it again.
                animationClipName = null;
            }
        }

        internal static bool IsTransparentMaterial(XrgcMaterial material)
        {
            // Any alpha mode other than opaque counts as transparent and is left out of occlusion.
            return material != null && material.alphaMode != (byte)AlphaMode.Opaque;
        }

        /// <summary>
        /// Tears down children of both kinds before this node. Nodes with no object only reset
        /// selectedLod and keep their other state.
        /// </summary>
        public void Teardown()
        {
            if (children != null)
            {
                foreach (StreamedNode child in children)
                {
                    child.Teardown();
                }
            }
            if (boundingBoxOnlyChildren != null)
            {
                foreach (StreamedNode child in boundingBoxOnlyChildren)
                {
                    child.Teardown();
                }
            }
            if (ReferenceEquals(NodeObject, null))
            {
                SetSelectedLod(-1);
                return;
            }
            // A mesh cloned by RebindSingleBoneMesh belongs to this node. Destroy is used in play
            // mode and DestroyImmediate outside it.
            if (!ReferenceEquals(rebindMesh, null))
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(rebindMesh);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(rebindMesh);
                }
                rebindMesh = null;
            }
            // A borrowed renderer is taken out of the model's skinned renderer list and gets its
            // original mesh, materials, bones and root bone back; the GameObject itself is not
            // destroyed.
            if (reusedExistingRenderer)
            {
                SkinnedMeshRenderer existing = NodeObject.GetComponent<SkinnedMeshRenderer>();
                if (existing != null)
                {
                    model.GetSkinnedRenderers().Remove(existing);
                    existing.sharedMesh = originalSharedMesh;
                    if (originalSharedMaterials != null)
                    {
                        existing.sharedMaterials = originalSharedMaterials;
                    }
                    if (originalBones != null)
                    {
                        existing.bones = originalBones;
                    }
                    existing.rootBone = originalRootBone;
                }
                reusedExistingRenderer = false;
                originalSharedMesh = null;
                originalSharedMaterials = null;
                originalBones = null;
                originalRootBone = null;
            }
            else if (Application.isPlaying)
            {
                // Created objects are destroyed, deferred in play mode and immediately otherwise.
                UnityEngine.Object.Destroy(NodeObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(NodeObject);
            }
            // Resets the visibility and cache fields to their initial values so a later Initialize
            // starts fresh.
            NodeObject = null;
            nodeRenderer = null;
            rendererEnabled = true;
            if (renderResources != null)
            {
                renderResources.Dispose();
                renderResources = null;
            }
            occlusionObject = null;
            SetSelectedLod(-1);
            forceHidden = false;
            frustumVisible = true;
            distanceFrame = -1;
            useInnerDistance = false;
            cachedLodIndex = -1;
        }

        public void SetLod(int lod)
        {
            SetSelectedLod(lod);
        }

        /// <summary>
        /// Rewrites meshes whose vertices all follow one bone. Such a mesh is either bound to the
        /// glTF parent bone with an identity bindpose, or moved from bone 0 to a bone chosen by
        /// name or by bind height. The clone is kept in rebindMesh for Teardown.
        /// </summary>
        private void RebindSingleBoneMesh(SkinnedMeshRenderer skinnedRenderer, int skinIndex)
        {
            Mesh source = skinnedRenderer.sharedMesh;
            if (ReferenceEquals(source, null))
            {
                return;
            }
            BoneWeight[] weights = source.boneWeights;
            if (weights == null || weights.Length == 0)
            {
                return;
            }
            // The first vertex must weigh more than 0.5 on its first bone, and every later vertex
            // must use the same bone with a weight of at least 0.5. A weight of 0.5 is rejected
            // only on the first vertex.
            int boneIndex = weights[0].boneIndex0;
            bool singleBone = weights[0].weight0 > 0.5f;
            for (int i = 1; i < weights.Length && singleBone; i++)
            {
                if (weights[i].boneIndex0 != boneIndex || weights[i].weight0 < 0.5f)
                {
                    singleBone = false;
                }
            }
            if (!singleBone)
            {
                return;
            }

            // With a valid glTF parent bone, all weights move to a single bone slot holding that
            // parent, with an identity bindpose, so the mesh follows the parent bone directly.
            if (boneIndex == 0 && GlbParentIndex >= 0 && animationData?.allBones != null && GlbParentIndex < animationData.allBones.Length)
            {
                Transform parentBone = animationData.allBones[GlbParentIndex];
                if (parentBone != null)
                {
                    skinnedRenderer.bones = new Transform[] { parentBone };
                    skinnedRenderer.rootBone = parentBone;
                    Mesh rebound = UnityEngine.Object.Instantiate(source);
                    rebound.name = source.name + StringTable.Text66();
                    rebound.bindposes = new Matrix4x4[] { Matrix4x4.identity };
                    BoneWeight[] reboundWeights = rebound.boneWeights;
                    for (int i = 0; i < reboundWeights.Length; i++)
                    {
                        reboundWeights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
                    }
                    rebound.boneWeights = reboundWeights;
                    rebound.RecalculateBounds();
                    skinnedRenderer.sharedMesh = rebound;
                    rebindMesh = rebound;
                    return;
                }
            }

            // Retargeting below applies only to meshes bound to bone 0.
            if (boneIndex != 0)
            {
                return;
            }
            Transform[] bones = animationData.bones[skinIndex];
            if (bones == null || bones.Length == 0)
            {
                return;
            }
            int boneCount = bones.Length;
            int target = -1;
            for (int i = 0; i < boneCount; i++)
            {
                if (ReferenceEquals(bones[i], null))
                {
                    continue;
                }
                string boneName = bones[i].name;
                // The first bone whose name matches one of the StringTable patterns (equals,
                // contains, or ends with) becomes the target.
                if (boneName != null && (boneName.Equals(StringTable.Text67(), StringComparison.OrdinalIgnoreCase) || boneName.EndsWith(StringTable.Text68(), StringComparison.OrdinalIgnoreCase) || boneName.Contains(StringTable.Text67())))
                {
                    target = i;
                    break;
                }
            }
            if (target < 0)
            {
                // Without a name match, the target is the bone whose inverse bindpose translation
                // has the largest Y, looking only at indexes present in both the bindposes and the
                // bone list.
                Matrix4x4[] bindposes = source.bindposes;
                if (bindposes != null && bindposes.Length != 0)
                {
                    float highest = float.MinValue;
                    int limit = Mathf.Min(bindposes.Length, boneCount);
                    for (int i = 0; i < limit; i++)
                    {
                        if (ReferenceEquals(bones[i], null))
                        {
                            continue;
                        }
                        float height = bindposes[i].inverse.GetColumn(3).y;
                        if (height > highest)
                        {
                            highest = height;
                            target = i;
                        }
                    }
                }
            }
            // No target, or a target equal to the current bone, leaves the mesh as it is.
            if (target < 0 || target == boneIndex)
            {
                return;
            }
            Mesh retargeted = UnityEngine.Object.Instantiate(source);
            retargeted.name = source.name + StringTable.Text66();
            BoneWeight[] retargetedWeights = retargeted.boneWeights;
            for (int i = 0; i < retargetedWeights.Length; i++)
            {
                retargetedWeights[i] = new BoneWeight { boneIndex0 = target, weight0 = 1f };
            }
            retargeted.boneWeights = retargetedWeights;
            Matrix4x4[] poses = retargeted.bindposes;
            // Every vertex now follows the target bone with full weight, and that bone's bindpose
            // becomes identity.
            poses[target] = Matrix4x4.identity;
            retargeted.bindposes = poses;
            retargeted.RecalculateBounds();
            skinnedRenderer.sharedMesh = retargeted;
            rebindMesh = retargeted;
        }

        public enum ChannelKind
        {
            Channel0 = 0,
            Channel1 = 1,
            Channel2 = 2,
            Channel3 = 3,
            Channel4 = 4,
            Channel5 = 5,
            Channel6 = 6,
            Channel7 = 7,
            Channel8 = 8,
            Channel9 = 9,
            Channel10 = 10,
            Channel11 = 11,
        }
    }
}
