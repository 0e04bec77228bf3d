/*
 * Chooses which level of each streamed node to show under a triangle budget and a memory budget,
 * by best-first refinement. FindPath seeds a min-priority queue with the highest-indexed usable
 * level of each given node, or with its descendants through EnqueueChildren when it has none. It
 * then pops the cheapest entry and either moves it to the next lower-indexed usable level or, when
 * none is left, replaces it with its children. ComputeCost supplies the priority, and a
 * VisitTracker is told of every level added, changed or removed so its memory estimate can end the
 * loop, while work keeps the running triangle total.
 */
using System;
using System.Collections.Generic;
using ModelFormat;
using Valsafen;
using UnityEngine;

namespace App.Materials
{
    internal static class PathSearch
    {
        /// <summary>
        /// A child that is not renderable and was culled less than this many seconds before
        /// Time.time is passed through to its descendants instead of being queued.
        /// </summary>
        private const float RecentCullSeconds = 3f;
        /// <summary>
        /// Used both as the distance argument passed to GetDistance and as the quality factor when
        /// a model's QualityPriority is zero.
        /// </summary>
        private const double MinimumDistance = 0.01;
        private const double QualityScale = 2d;

        /// <summary>
        /// When remainingTime is above this value, FindPath sets no cost limit at all.
        /// </summary>
        private static float TimeWithoutCostLimit = 1f;

        /// <summary>
        /// Calculates the cost of refining this node to the given level of detail. Lower costs are refined first.
        /// Nodes whose object is not renderable get double.MaxValue, unless they are roots that are always allowed.
        /// </summary>
        public static double ComputeCost(StreamedNode node, int lodIndex, SearchSettings settings)
        {
            // Worked example: 1000 triangles over SurfaceArea 50 gives 20; QualityPriority 4 gives
            // factor 2/4 = 0.5, so 10; distance 3 with exponent 2 gives 9, so the cost is 90.
            double priority = node.GetLodTriangleCount(lodIndex) / node.SurfaceArea;
            double qualityFactor = node.model.QualityPriority == 0d ? MinimumDistance : QualityScale / node.model.QualityPriority;
            priority *= qualityFactor;
            // A non-renderable node with a node object is excluded with double.MaxValue; a
            // parentless node escapes this only while AllowUnbuilt is set, and nodes without a
            // node object are never excluded here.
            bool nodeIsGuaranteed = node.parent == null && settings.AllowUnbuilt;
            if (node.HasNodeObject() && !node.IsRenderable() && !nodeIsGuaranteed)
                return double.MaxValue;

            double minDistance =
                node.GetDistance(settings.ConsiderHidden, true, MinimumDistance);
            double distanceExponent;
            // A NearThreshold of zero or less turns the near exponent off, so every node uses
            // ExponentFar.
            if (settings.NearThreshold > 0d && minDistance < settings.NearThreshold)
                distanceExponent = settings.ExponentNear;
            else
                distanceExponent = settings.ExponentFar;
            minDistance = Math.Pow(minDistance, distanceExponent);
            return priority * minDistance;
        }

        /// <summary>
        /// Returns the highest index below lodIndex whose level has triangles and is renderable, or
        /// -1 when none does; from index 0 it returns -1 at once, and inputs below -1 are clamped
        /// to -1.
        /// </summary>
        private static int FindNextLod(StreamedNode node, int lodIndex)
        {
            int lod = lodIndex - 1;
            if (lod < -1)
                lod = -1;
            while (lod >= 0)
            {
                if (node.GetLodTriangleCount(lod) > 0 && node.IsLodRenderable(lod))
                    break;
                lod--;
            }
            return lod;
        }

        /// <summary>
        /// Scans down from the maximum index for the first level with triangles that is renderable,
        /// returning -1 when none qualifies, which callers treat as a grouping node to pass
        /// through. A parentless node with no levels and no selected level gets 0 unless it is
        /// bounding-box-only or skinned.
        /// </summary>
        private static int FindCoarsestLod(StreamedNode node)
        {
            int lod = node.GetMaxLodIndex();
            if (lod == -1 && node.parent == null && node.GetSelectedLod() == -1)
            {
                if (node.HasBoundingBoxOnly())
                    return -1;
                if (node.IsSkinned())
                    return -1;
                return 0;
            }
            while (lod >= 0)
            {
                if (node.GetLodTriangleCount(lod) > 0 && node.IsLodRenderable(lod))
                    break;
                lod--;
            }
            return lod;
        }

        /// <summary>
        /// Adds entries for each child of node under entry, recursing through children that cannot
        /// be queued themselves. Queued children add their triangles to work and lower minDistance
        /// when nearer; every child with a usable level is reported to the tracker.
        /// </summary>
        private static void EnqueueChildren(PriorityQueue<PriorityQueueNode> queue, PriorityQueueNode entry, StreamedNode node,
            SearchSettings settings, ref double minDistance, ref int work, ref VisitTracker tracker)
        {
            foreach (StreamedNode child in node.children)
            {
                if (settings.HiddenNodeConfig != null && settings.HiddenNodeConfig.IsEnabled)
                {
                    if (child.HasNodeObject())
                    {
                        // A cull time of -1 counts as never culled. Example: culled at 10.0 with
                        // Time.time 12.5 gives 2.5, below 3, so the child is passed through.
                        bool recentlyCulled = child.GetLastCullTime() != -1f &&
                                              Time.time - child.GetLastCullTime() < RecentCullSeconds;
                        if (!child.IsRenderable() && recentlyCulled)
                        {
                            var hiddenEntry = entry.AddChild(child, -1, -1);
                            EnqueueChildren(queue, hiddenEntry, child, settings, ref minDistance, ref work, ref tracker);
                            continue;
                        }
                    }

                    if (!child.HasNodeObject() && !child.IsFrustumVisible())
                    {
                        var invisibleEntry = entry.AddChild(child, -1, -1);
                        EnqueueChildren(queue, invisibleEntry, child, settings, ref minDistance, ref work, ref tracker);
                        continue;
                    }
                }

                int lod = FindCoarsestLod(child);
                if (lod >= 0)
                {
                    double distance = child.GetDistance(settings.ConsiderHidden, false, MinimumDistance);
                    if (distance < minDistance)
                        minDistance = distance;
                    // Casting double.MaxValue to float gives positive infinity, which fails the
                    // check below, so excluded children are not queued; any cost above
                    // float.MaxValue is excluded the same way.
                    float cost = (float)ComputeCost(child, lod, settings);
                    if (cost < float.MaxValue)
                    {
                        var childEntry = entry.AddChild(child, lod, 0);
                        queue.Push(childEntry, cost);
                        work = work + child.GetLodTriangleCount(lod);
                    }
                    else
                    {
                        // An excluded child is kept at its current selected level and not refined,
                        // and the tracker records that level.
                        entry.AddChild(child, child.GetSelectedLod(), 0);
                        lod = child.GetSelectedLod();
                    }
                    tracker.Add(child, lod);
                }
                else
                {
                    var groupEntry = entry.AddChild(child, null, null);
                    EnqueueChildren(queue, groupEntry, child, settings, ref minDistance, ref work, ref tracker);
                }
            }

            // Bounding-box-only children are always passed through to their own descendants,
            // regardless of settings.
            if (node.GetBoundingBoxOnlyChildren() != null)
            {
                foreach (StreamedNode boxChild in node.GetBoundingBoxOnlyChildren())
                {
                    var boxEntry = entry.AddChild(boxChild, -1, -1);
                    EnqueueChildren(queue, boxEntry, boxChild, settings, ref minDistance, ref work, ref tracker);
                }
            }
        }

        /// <summary>
        /// Builds the tree of nodes to show, refining the cheapest nodes first until the work or memory budget is spent.
        /// </summary>
        public static List<PriorityQueueNode> FindPath(List<StreamedNode> nodes, float remainingTime, SearchSettings settings)
        {
            List<PriorityQueueNode> result = new List<PriorityQueueNode>();
            PriorityQueue<PriorityQueueNode> nodePriorityQueue = new PriorityQueue<PriorityQueueNode>(64);
            int work = 0;
            double minDistance = double.MaxValue;
            VisitTracker tracker = new VisitTracker();
            // Zero means no memory limit; otherwise megabytes become bytes, for example 256
            // becomes 268,435,456.
            double memoryLimit = settings.MaxMemoryMegabytes == 0d
                ? double.MaxValue
                : settings.MaxMemoryMegabytes * 1024d * 1024d;

            foreach (var node in nodes)
            {
                var entry = new PriorityQueueNode();
                entry.node = node;
                result.Add(entry);
                int lod = FindCoarsestLod(node);
                if (lod >= 0)
                {
                    entry.lodIndex = lod;
                    double distance = node.GetDistance(settings.ConsiderHidden, false, MinimumDistance);
                    if (distance < minDistance)
                        minDistance = distance;
                    float cost;
                    // A node with no selected level is given a very low cost so it pops early: a
                    // fixed 0.0001 when AllowUnbuilt is set, otherwise its computed cost capped at
                    // 0.1.
                    if (node.GetSelectedLod() == -1)
                    {
                        if (settings.AllowUnbuilt)
                            cost = 0.0001f;
                        else
                            cost = (float)Math.Min(0.1f, ComputeCost(node, lod, settings));
                    }
                    else
                    {
                        cost = (float)ComputeCost(node, lod, settings);
                    }
                    nodePriorityQueue.Push(entry, cost);
                    work += node.GetLodTriangleCount(lod);
                    tracker.Add(node, lod);
                }
                else
                {
                    EnqueueChildren(nodePriorityQueue, entry, node, settings, ref minDistance, ref work, ref tracker);
                }
            }

            bool viewerIsNear = minDistance < settings.NearThreshold;
            // Example: remainingTime 0.5, nearest distance 20, NearThreshold 10 and MinCostLimit
            // 50 give a limit of 50; with remainingTime 2 or distance 5 the limit is 0 and nothing
            // is dropped for cost.
            double costLimit = remainingTime > TimeWithoutCostLimit ? 0d : viewerIsNear ? 0d : settings.MinCostLimit;

            // The budgets are checked only before each pop, so the last refinement or split can
            // take work or memory past its limit.
            while (nodePriorityQueue.Count > 0 && work < settings.MaxWork && tracker.GetMemoryUsage() < memoryLimit)
            {
                float cost = nodePriorityQueue.PeekMinScore();
                var node = nodePriorityQueue.PopMin();
                // An entry at or above the limit is dropped rather than pushed back, so it keeps
                // the level it already has.
                if (costLimit > 0d && cost >= costLimit)
                    continue;

                bool nodeIsGuaranteed = node.node.parent == null && settings.AllowUnbuilt;
                if (settings.SkipHiddenNodes && node.node.HasNodeObject() && !node.node.IsRenderable() && !nodeIsGuaranteed)
                    continue;

                // A node is refined through its own levels before it is ever split into children;
                // after each step it is pushed again with the cost of its new level.
                int nextLod = FindNextLod(node.node, node.lodIndex);
                if (nextLod != -1)
                {
                    int previousCount = node.node.GetLodTriangleCount(node.lodIndex);
                    // Only the difference is added to work, since the old level's triangles were
                    // counted when that level was queued.
                    int addedCount = node.node.GetLodTriangleCount(nextLod) - previousCount;
                    tracker.Update(node.node, nextLod);
                    work += addedCount;
                    node.lodIndex = nextLod;
                    float nextCost = (float)ComputeCost(node.node, node.lodIndex, settings);
                    nodePriorityQueue.Push(node, nextCost);
                }
                else if (node.node.children.Count > 0)
                {
                    // Splitting: the parent's level leaves the tracker and its triangles are
                    // subtracted from work, while the queued children's triangles are added back
                    // at the end.
                    int parentCount = node.node.GetLodTriangleCount(node.lodIndex);
                    int childNodePointCount = 0;
                    tracker.Remove(node.node, node.lodIndex);
                    foreach (StreamedNode child in node.node.children)
                    {
                        int childLod = FindCoarsestLod(child);
                        // A child with no usable level is passed through like a grouping node, so
                        // its descendants enter the queue.
                        if (childLod < 0)
                        {
                            var groupEntry = node.AddChild(child, null, null);
                            // Triangles of descendants queued here go straight into work inside
                            // EnqueueChildren, so they are not part of childNodePointCount.
                            EnqueueChildren(nodePriorityQueue, groupEntry, child, settings, ref minDistance, ref work, ref tracker);
                            continue;
                        }
                        float childCost = (float)ComputeCost(child, childLod, settings);
                        if (childCost < float.MaxValue)
                        {
                            var childEntry = node.AddChild(child, childLod, 0);
                            childNodePointCount += child.GetLodTriangleCount(childLod);
                            nodePriorityQueue.Push(childEntry, childCost);
                        }
                        else
                        {
                            node.AddChild(child, child.GetSelectedLod(), 0);
                            childLod = child.GetSelectedLod();
                        }
                        // The selected-level fallback can be -1, and such a child is not reported
                        // to the tracker.
                        if (childLod >= 0)
                            tracker.Add(child, childLod);
                    }

                    if (node.node.GetBoundingBoxOnlyChildren() != null)
                    {
                        foreach (StreamedNode boxChild in node.node.GetBoundingBoxOnlyChildren())
                        {
                            var boxEntry = node.AddChild(boxChild, -1, -1);
                            EnqueueChildren(nodePriorityQueue, boxEntry, boxChild, settings, ref minDistance, ref work, ref tracker);
                        }
                    }

                    work += childNodePointCount - parentCount;
                }
            }

            return result;
        }

        /// <summary>
        /// Options read by the search: MaxWork caps total triangles, MaxMemoryMegabytes caps the
        /// tracker's estimate, the exponents and NearThreshold shape the distance term, and
        /// MinCostLimit is the cost cutoff used when time is short and the viewer is not near.
        /// </summary>
        public struct SearchSettings
        {
            public int MaxWork;
            public double MaxMemoryMegabytes;
            public double ExponentFar;
            public double MinCostLimit;
            public bool ConsiderHidden;
            public double NearThreshold;
            public double ExponentNear;
            public HiddenNodeSettings HiddenNodeConfig;
            public bool SkipHiddenNodes;
            public bool AllowUnbuilt;
            public Plane[] ViewPlanes;
            public Vector3? StartPosition;
            public Vector3? EndPosition;
            public Matrix4x4? WorldMatrix;
        }
    }
}
