/*
 * Walks a StreamedNode tree recursively, building a matching tree of PriorityQueueNode entries and
 * summing triangle counts into one total. A node with a node object becomes a leaf entry that
 * records its selected level and that level's data, and its children are not visited; a node
 * without one gets a child entry per child, and the walk continues into each. With renderableOnly
 * set, only renderable nodes add to the total, plus any parentless node when includeRoot is true.
 */
using System.Collections.Generic;

namespace App.Materials
{
    internal static class PathCollector
    {
        /// <summary>
        /// Collects the tree of nodes with their selected levels of detail and counts their triangles.
        /// </summary>
        public static (PriorityQueueNode, int) CollectNodes(StreamedNode node, bool renderableOnly = false, bool includeRoot = true)
        {
            var root = new PriorityQueueNode();
            root.node = node;
            int count = 0;
            Collect(node, root, ref count, renderableOnly, includeRoot);
            return (root, count);
        }

        private static void Collect(StreamedNode node, PriorityQueueNode entry, ref int count, bool renderableOnly, bool includeRoot = true)
        {
            // Root means having no parent, not being the node the walk started from, so a walk
            // over a subtree does not treat its starting node as a root.
            bool isRoot = node.parent == null;
            if (node.HasNodeObject())
            {
                entry.lodIndex = node.GetSelectedLod();
                entry.lodData = node.LodLevels[node.GetSelectedLod()].GetData();
                bool counts;
                if (!renderableOnly)
                    counts = true;
                else
                    counts = node.IsRenderable() || isRoot && includeRoot;
                // Example: selected level with 1200 triangles on a hidden node, renderableOnly
                // true, node has a parent: counts is false and the total stays unchanged.
                if (counts)
                    count = count + node.GetLodTriangleCount(node.GetSelectedLod());
            }
            else
            {
                entry.children = new List<PriorityQueueNode>(node.children.Count);
                foreach (StreamedNode child in node.children)
                {
                    var childEntry = entry.AddChild(child, -1, -1);
                    Collect(child, childEntry, ref count, renderableOnly, includeRoot);
                }
            }
        }
    }
}
