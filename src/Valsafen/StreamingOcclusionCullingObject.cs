using App.Materials;
using Unity.Jobs;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Sits on a large opaque node for occlusion culling. VisibilityPoint (0 to 1) is read through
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

        public float VisibilityPoint => 1f;

        internal void Initialize(BoundingBox localBounds, ModelImplementation model, MeshColliderData colliderData, StreamControllerImplementation.BoundingBoxOnlyConfig config, LayerMask mask)
        {
            colliderData.BakeMeshJobHandle.Complete();
        }

        internal void SetNode(StreamedNode node)
        {
        }
    }
}
