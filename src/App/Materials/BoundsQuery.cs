using System.Collections.Generic;
using UnityEngine;
using BoundingBox = Valsafen.BoundingBox;

namespace App.Materials
{
    /// <summary>
    /// The finer boxes of a node: the local boxes of the leaves of its bounding-box-only
    /// subtree, or the node's own local box when it has no such children.
    /// </summary>
    internal static class BoundsQuery
    {
        public static void Collect(StreamedNode node, ref BoundingBoxCollector collector)
        {
            IReadOnlyList<StreamedNode> boxChildren = node.GetBoundingBoxOnlyChildren();
            if (boxChildren == null)
            {
                collector.Add(node.GetLocalBounds());
                return;
            }
            foreach (StreamedNode child in boxChildren)
            {
                Collect(child, ref collector);
            }
        }

        /// <summary>
        /// The squared distance from a local-space point to the nearest of the node's boxes; 0
        /// inside one; double.MaxValue when the node has no box.
        /// </summary>
        public static double SquaredDistance(StreamedNode node, Vector3 point)
        {
            List<BoundingBox> boxes = node.GetBoundingBoxes();
            double best = double.MaxValue;
            foreach (BoundingBox box in boxes)
            {
                double squared = box.SqrDistance(point);
                if (squared < best)
                {
                    best = squared;
                }
            }
            return best;
        }
    }
}
