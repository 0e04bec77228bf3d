using System.Collections.Generic;
using App.Materials;
using Unity.Jobs;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Sits on a large opaque node and estimates, once per frame, how much of the node the viewer
    /// can see (VisibilityPoint, 0 to 1). The occluders are the other occlusion objects of the
    /// same model whose layer is in the occlusion mask, each standing in by its boxes in model
    /// space (its bounding-box-only partitions when the config uses them). A sample point of the
    /// node (its centre and its corners, pulled slightly inward) counts as seen when the line
    /// from the viewer to it crosses no occluder box.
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

        private static readonly List<StreamingOcclusionCullingObject> active = new List<StreamingOcclusionCullingObject>();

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
            if (!active.Contains(this))
            {
                active.Add(this);
            }
        }

        internal void SetNode(StreamedNode node)
        {
            this.node = node;
        }

        private void Update()
        {
            VisibilityPoint = ComputeVisibility();
        }

        private void OnDestroy()
        {
            active.Remove(this);
        }

        private float ComputeVisibility()
        {
            if (model == null || model.ViewerCamera == null || model.GeometryTransform == null)
            {
                return 1f;
            }
            Vector3 viewer = model.GetViewerLocalPosition();
            if (localBounds.Contains(viewer))
            {
                return 1f;
            }
            Vector3 centre = localBounds.GetCentre();
            int seen = 0;
            for (int sample = 0; sample < 9; sample++)
            {
                Vector3 point = centre;
                if (sample > 0)
                {
                    int corner = sample - 1;
                    Vector3 cornerPoint = new Vector3(
                        (corner & 1) == 0 ? localBounds.minX : localBounds.maxX,
                        (corner & 2) == 0 ? localBounds.minY : localBounds.maxY,
                        (corner & 4) == 0 ? localBounds.minZ : localBounds.maxZ);
                    point = cornerPoint + (centre - cornerPoint) * 0.05f;
                }
                if (!IsBlocked(viewer, point))
                {
                    seen++;
                }
            }
            return seen / 9f;
        }

        private bool IsBlocked(Vector3 from, Vector3 to)
        {
            foreach (StreamingOcclusionCullingObject other in active)
            {
                if (other == null || other == this || other.model != model || (mask.value & (1 << other.gameObject.layer)) == 0)
                {
                    continue;
                }
                foreach (BoundingBox box in other.GetOccluderBoxes())
                {
                    // A box around the viewer or around the sample point hides nothing.
                    if (!box.Contains(from) && !box.Contains(to) && SegmentCrosses(from, to, box))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private IEnumerable<BoundingBox> GetOccluderBoxes()
        {
            if (config.useBboxOnlyPartitions && node != null)
            {
                return node.GetBoundingBoxes();
            }
            return new[] { localBounds };
        }

        /// <summary>
        /// Slab test of the segment against the box.
        /// </summary>
        private static bool SegmentCrosses(Vector3 from, Vector3 to, BoundingBox box)
        {
            float enter = 0f;
            float exit = 1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float start = from[axis];
                float delta = to[axis] - start;
                float min = box.getMin(axis);
                float max = box.getMax(axis);
                if (Mathf.Abs(delta) < 1e-9f)
                {
                    if (start < min || start > max)
                    {
                        return false;
                    }
                    continue;
                }
                float t0 = (min - start) / delta;
                float t1 = (max - start) / delta;
                if (t0 > t1)
                {
                    float swap = t0;
                    t0 = t1;
                    t1 = swap;
                }
                enter = Mathf.Max(enter, t0);
                exit = Mathf.Min(exit, t1);
                if (enter > exit)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
