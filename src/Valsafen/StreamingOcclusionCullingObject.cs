using App.Materials;
using Unity.Jobs;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Sits on a large opaque node for occlusion culling: it holds the node's bounds, its model,
    /// the baked collider mesh and the occlusion settings. VisibilityPoint (0 to 1) is read through
    /// StreamedNode.GetVisibilityPoint, which only the run-time LOD re-selection (left out of the
    /// build) calls; until something estimates it, the node counts as fully visible.
    /// </summary>
    public class StreamingOcclusionCullingObject : MonoBehaviour
    {
        /// <summary>
        /// The node's mesh and the job baking its collision data; the job is completed before
        /// the mesh is used.
        /// </summary>
        public class MeshColliderData
        {
            public Mesh MeshColliderMeshRef;
            public JobHandle BakeMeshJobHandle;
        }

        public float VisibilityPoint { get; private set; } = 1f;

        private BoundingBox localBounds;
        private ModelImplementation model;
        private MeshColliderData colliderData;
        private StreamControllerImplementation.BoundingBoxOnlyConfig config;
        private LayerMask mask;
        private StreamedNode node;

        internal void Initialize(BoundingBox localBounds, ModelImplementation model, MeshColliderData colliderData, StreamControllerImplementation.BoundingBoxOnlyConfig config, LayerMask mask)
        {
            this.localBounds = localBounds;
            this.model = model;
            this.colliderData = colliderData;
            this.config = config;
            this.mask = mask;
            colliderData?.BakeMeshJobHandle.Complete();
        }

        internal void SetNode(StreamedNode node)
        {
            this.node = node;
        }
    }
}
