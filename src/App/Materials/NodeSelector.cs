/*
 * Builds change candidates between a current and a target tree of streamed nodes, then picks one
 * to apply. DiffNodes walks both trees together and appends a Candidate to the caller's list for
 * each leaf or subtree that differs. Most candidates carry a net triangle count, a mean viewer
 * distance and a resource cost. Select ranks them by index through ScoreComparer, using an
 * efficiency computed once per candidate. It returns the first candidate that has no locked
 * removed node and passes the mobile budget rule.
 */
using System;
using System.Collections.Generic;
using Valsafen;
using Unity.Mathematics;
using UnityEngine;

namespace App.Materials
{
    internal static class NodeSelector
    {
        /// <summary>
        /// A candidate is blocked if any node it would remove reports locks. An empty Removed list
        /// gives false, so Reindex candidates are never blocked here.
        /// </summary>
        public static bool HasBlockingEntry(Candidate candidate)
        {
            foreach (var entry in candidate.Removed)
            {
                if (entry.Node.HasLocks())
                    return true;
            }
            return false;
        }

		// returns null if nobody can fit
        public static Candidate? Select(List<Candidate> options, bool isMobile, HiddenNodeSettings hiddenNodeSettings)
        {
            return SelectBest(options, isMobile, hiddenNodeSettings);
        }

        /// <summary>
        /// Rents two pooled arrays that may be longer than options.Count. It fills one with the
        /// identity order and the other with per-candidate efficiencies, sorts only the first Count
        /// slots, and then scans in sorted order.
        /// </summary>
        private static Candidate? SelectBest(List<Candidate> options, bool isMobile, HiddenNodeSettings hiddenNodeSettings)
        {
            if (options.Count == 0)
                return null;

            // The nested try/finally blocks return both rented buffers even if sorting or a
            // candidate check throws. The index buffer is returned last.
            var indexBuffer = ArrayPoolWrapper<int>.Rent(options.Count, null);
            try
            {
                var efficiencyBuffer = ArrayPoolWrapper<double>.Rent(options.Count, null);
                try
                {
                    int[] order = indexBuffer.Array;
                    double[] efficiencies = efficiencyBuffer.Array;

                    for (int i = 0; i < options.Count; i++)
                    {
                        order[i] = i;
                        // Efficiencies are cached up front, so the comparer does not re-sum
                        // triangle counts on every comparison.
                        efficiencies[i] = ComputeEfficiency(options[i]);
                    }

                    var comparer = new ScoreComparer(options, isMobile, efficiencies);
                    // Sorting indices leaves the options list untouched. The final index tie-break
                    // in ScoreComparer makes the order total.
                    Array.Sort(order, 0, options.Count, comparer);

                    for (int i = 0; i < options.Count; i++)
                    {
                        var option = options[order[i]];

                        if (HasBlockingEntry(option))
                            continue;

                        // On mobile, a candidate that adds triangles is skipped unless the
                        // settings allow the override and the candidate is an Insert. With null
                        // settings, every growing candidate is rejected on mobile.
                        if (isMobile && option.NetCount > 0)
                        {
                            bool allowed = false;
                            if (hiddenNodeSettings != null && hiddenNodeSettings.allowHighPriorityBudgetOverride)
                                allowed = option.Reason == Candidate.CandidateReason.Insert;

                            if (!allowed)
                                continue;
                        }

                        return option;
                    }

                    // Reached when every candidate was blocked or rejected.
                    return null;
                }
                finally
                {
                    efficiencyBuffer.Dispose();
                }
            }
            finally
            {
                indexBuffer.Dispose();
            }
        }

        /// <summary>
        /// Returns the square root of the added triangle total, floored at 1, divided by Score,
        /// floored at about 0.1. Example: 400 added triangles with score 5 give 20 / 5 = 4. An
        /// empty Added list with score 0 gives 1 / 0.1 = 10.
        /// </summary>
        private static double ComputeEfficiency(Candidate option)
        {
            int addedTriangles = 0;
            foreach (var entry in option.Added)
                addedTriangles += entry.Node.GetLodTriangleCount(entry.Lod);

            double gain = Math.Sqrt(Math.Max(addedTriangles, 1));
            double score = Math.Max(option.Score, 0.1f);
            return gain / score;
        }

        /// <summary>
        /// Equivalent to Math.Sign for int. It lets the comparer group candidates by whether they
        /// shrink, keep or grow the triangle count.
        /// </summary>
        private static int Sign(int value)
        {
            if (value < 0)
                return -1;
            if (value == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Gathers leaves depth-first in child order into a pooled buffer, then copies them into a
        /// new list so the buffer can be returned. Each ref uses the leaf's Index as its LOD and 0
        /// as its secondary value.
        /// </summary>
        private static List<NodeRef> CollectLeafRefs(TreeNode node)
        {
            var buffer = PooledBuffer.Create(16);
            try
            {
                CollectLeafRefs(node, ref buffer);
                return buffer.ToList();
            }
            finally
            {
                buffer.Dispose();
            }
        }

        private static void CollectLeafRefs(TreeNode node, ref PooledBuffer buffer)
        {
            if (node.IsLeaf)
            {
                buffer.AddEntry(node.Content, node.Index);
                return;
            }

            if (node.HasChildren)
            {
                foreach (var child in node.Children)
                    CollectLeafRefs(child, ref buffer);
            }
        }

		/// <summary>
		/// Only one candidate is added per call for the matched pair. A leaf turning into a subtree
		/// gives Gather, and a subtree turning into a leaf gives Expand. Leaves that differ give
		/// Reindex, Replace or Insert, and two subtrees recurse child by child. Equal leaves add
		/// nothing. The visibility parameters are forwarded unchanged to the recursive calls.
		/// </summary>
		public static void DiffNodes
	    (
	        TreeNode current, 
	        TreeNode target,
			List<Candidate> leftOptionsToFillChoice,
		    bool hideOutsideSceneView = false,
            HiddenNodeSettings hiddenNodeSettings = null,
		    Plane[] planes = null,
		    Vector3? cameraPos = null
	    )
	    {
            if (current.IsLeaf && target.HasChildren)
            {
                var added = CollectLeafRefs(target);
                if (added.Count > 0)
                {
                    // The removed ref uses current.Index as its LOD, so RecomputeScore counts the
                    // triangles at the node's own selected LOD.
                    var option = new Candidate
                    {
                        Removed = new List<NodeRef>() { new NodeRef(current.Content, current.Index, 0) },
                        Added = added,
                        Reason = Candidate.CandidateReason.Gather,
                        Kind = PatchKind.DD
                    };
                    option.RecomputeScore();
                    option.ComputeAddedCost();
                    leftOptionsToFillChoice.Add(option);
                    return;
                }
            }
            else
            {
                if (current.HasChildren && target.IsLeaf)
                {
                    var option = new Candidate
                    {
                        Removed = CollectLeafRefs(current),
                        Added = new List<NodeRef>() { new NodeRef(target.Content, target.Index, 0) },
                        Reason = Candidate.CandidateReason.Expand,
                        Kind = PatchKind.Dd
                    };
                    option.RecomputeScore();
                    option.ComputeAddedCost();
                    leftOptionsToFillChoice.Add(option);
                    return;
                }

                // This check runs before the index check. A leaf pair differing in both secondary
                // index and index therefore yields only a Reindex candidate in this call.
                if (current.IsLeaf && target.IsLeaf && current.SecondaryIndex != target.SecondaryIndex)
                {
                    var option = new Candidate
                    {
                        Moved = new List<NodeRef>() { new NodeRef(current.Content, current.Index, target.SecondaryIndex) },
                        Added = new List<NodeRef>(),
                        Removed = new List<NodeRef>(),
                        Reason = Candidate.CandidateReason.Reindex,
                        Kind = PatchKind.DD
                    };
                    // RecomputeScore and ComputeAddedCost are not called, so Score, NetCount and
                    // AddedCost stay 0.
                    leftOptionsToFillChoice.Add(option);
                    return;
                }

                if (current.IsLeaf && target.IsLeaf && current.Index != target.Index)
                {
                    // Current content that already has a node object is swapped out. Otherwise the
                    // target is added with nothing removed.
                    if (current.Content.HasNodeObject())
                    {
                        var swap = new Candidate
                        {
                            Removed = new List<NodeRef>() { new NodeRef(current.Content, current.Index, 0) },
                            Added = new List<NodeRef>() { new NodeRef(target.Content, target.Index, 0) },
                            Reason = Candidate.CandidateReason.Replace,
                            Kind = PatchKind.DD
                        };
                        swap.RecomputeScore();
                        swap.ComputeAddedCost();
                        leftOptionsToFillChoice.Add(swap);
                        return;
                    }

                    var insert = new Candidate
                    {
                        Removed = new List<NodeRef>(),
                        Added = new List<NodeRef>() { new NodeRef(target.Content, target.Index, target.SecondaryIndex) },
                        Reason = Candidate.CandidateReason.Insert,
                        Kind = PatchKind.Dc
                    };
                    insert.RecomputeScore();
                    insert.ComputeAddedCost();
                    leftOptionsToFillChoice.Add(insert);
                    return;
                }

                if (current.HasChildren && target.HasChildren)
                {
                    // Target children are matched to current children by content reference,
                    // scanning forward from cursor only. Matched or skipped current children are
                    // never revisited. Example: with current [A,B,C] and target [C,A], C matches
                    // at index 2 and cursor becomes 3. A then finds no match and is appended as a
                    // new child.
                    int cursor = 0;
                    for (int t = 0; t < target.Children.Count; t++)
                    {
                        var targetChild = target.Children[t];
                        TreeNode match = null;

                        for (; cursor < current.Children.Count; cursor++)
                        {
                            var currentChild = current.Children[cursor];
                            if (ReferenceEquals(currentChild.Content, targetChild.Content))
                            {
                                match = currentChild;
                                cursor++;
                                break;
                            }
                        }

                        if (match == null)
                            match = current.AddChild(targetChild.Content, -1, -1);

                        DiffNodes(match, targetChild, leftOptionsToFillChoice, hideOutsideSceneView, hiddenNodeSettings, planes, cameraPos);
                    }
                }
            }
	    }

        /// <summary>
        /// Puts the higher reason rank first. Scores more than 1 apart are ordered ascending.
        /// Otherwise NetCount decides: ascending when missingFirst is set, else descending. After
        /// that comes exact score, then Ordinal. Example: scores 3.2 and 3.9 differ by only 0.7, so
        /// NetCount decides.
        /// </summary>
        private class CandidateComparer : IComparer<Candidate>
        {
	        private readonly bool missingFirst;
	        
            public CandidateComparer(bool missingFirst) => this.missingFirst = missingFirst;

            public int Compare(Candidate a, Candidate b)
            {
                var rankA = Rank(a);
                var rankB = Rank(b);
                if (rankA != rankB)
                    return rankB.CompareTo(rankA);

                if (Math.Abs(a.Score - b.Score) > 1d)
                    return a.Score.CompareTo(b.Score);

                if (missingFirst)
                {
                    if (a.NetCount != b.NetCount)
                        return a.NetCount.CompareTo(b.NetCount);
                }
                else
                {
                    if (a.NetCount != b.NetCount)
                        return b.NetCount.CompareTo(a.NetCount);
                }

                var byScore = a.Score.CompareTo(b.Score);
                if (byScore != 0)
                    return byScore;

                return a.Ordinal.CompareTo(b.Ordinal);
            }

            private int Rank(Candidate x)
            {
                switch (x.Reason)
                {
                    // These ranks differ from the enum values. Reindex and any other reason rank
                    // lowest.
                    case Candidate.CandidateReason.Insert: return 4;
                    case Candidate.CandidateReason.Gather: return 3;
                    case Candidate.CandidateReason.Expand: return 2;
                    case Candidate.CandidateReason.Replace: return 1;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// A mutable struct: RecomputeScore and ComputeAddedCost must run on the local variable
        /// before it is added to a list. A list element read back is only a copy.
        /// </summary>
        public struct Candidate
        {
            internal int Ordinal;
            public List<NodeRef> Removed;
            public List<NodeRef> Added;
            public List<NodeRef> Moved;
            public CandidateReason Reason;
            /// <summary>
            /// Triangles added minus triangles removed; a negative value means the change shrinks
            /// the total.
            /// </summary>
            public int NetCount;
            public double Score;
            public long AddedCost;
            public PatchKind Kind;

            /// <summary>
            /// Sums triangle counts and viewer distances over both lists and averages the distance.
            /// A removed node without a node object counts 0 triangles but still adds its distance.
            /// Example: removing 300 triangles at distance 10 and adding two nodes of 200 at
            /// distances 20 and 30 gives NetCount 100 and Score 60 / 3 = 20.
            /// </summary>
            public void RecomputeScore()
            {
                NetCount = 0;
                Score = 0d;

                foreach (var toRemove in Removed)
                {
                    int size = toRemove.Node.HasNodeObject() ? toRemove.Node.GetLodTriangleCount(toRemove.Node.GetSelectedLod()) : 0;
                    NetCount -= size;
                    Score += toRemove.Node.GetDistanceToViewer();
                }

                foreach (var toProduce in Added)
                {
                    int size = toProduce.Node.GetLodTriangleCount(toProduce.Lod);
                    NetCount += size;
                    Score += toProduce.Node.GetDistanceToViewer();
                }

                Score /= Removed.Count + Added.Count;
            }

            public void ComputeAddedCost()
            {
                AddedCost = 0L;
                // Summed as long, so large resource costs do not overflow int.
                foreach (var toProduce in Added)
                    AddedCost += toProduce.Node.GetLodResourceCost(toProduce.Lod);
            }

            public enum CandidateReason
            {
                Gather = 0,
                Expand = 1,
                Replace = 2,
                Insert = 3,
                Reindex = 4,
            }
        }

        /// <summary>
        /// Orders indices into options. Insert candidates come first. Next comes the sign of
        /// NetCount: ascending on mobile so shrinking candidates lead, descending otherwise. Then
        /// higher efficiency wins, and finally the lower index. Example on mobile: NetCount -50
        /// against 20 gives -1 - 1 = -2, so the shrinking one sorts first.
        /// </summary>
        private readonly struct ScoreComparer : IComparer<int>
        {
            private readonly List<Candidate> options;
            private readonly bool isMobile;
            private readonly double[] efficiencies;

            public ScoreComparer(List<Candidate> options, bool isMobile, double[] efficiencies)
            {
                this.options = options;
                this.isMobile = isMobile;
                this.efficiencies = efficiencies;
            }

            public int Compare(int i, int j)
            {
                Candidate a = options[i];
                Candidate b = options[j];

                int insertA = a.Reason == Candidate.CandidateReason.Insert ? 1 : 0;
                int insertB = b.Reason == Candidate.CandidateReason.Insert ? 1 : 0;
                if (insertA != insertB)
                    return insertB - insertA;

                int signA = Sign(a.NetCount);
                int signB = Sign(b.NetCount);
                if (signA != signB)
                {
                    if (isMobile)
                        return signA - signB;
                    return signB - signA;
                }

                // The arguments are swapped so a higher efficiency sorts earlier.
                int byEfficiency = efficiencies[j].CompareTo(efficiencies[i]);
                if (byEfficiency != 0)
                    return byEfficiency;

                return i.CompareTo(j);
            }
        }
    }
}
