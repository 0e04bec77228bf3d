/*
 * Builds TreeNode trees that record which LOD each streamed node should show after a number of
 * coarsening steps. Build collects every leaf at LOD 0 and applies ToStepLeaves once per step.
 * AssignIndices then descends from each root until a node's LOD appears in the set. PooledBuffer
 * is a growable NodeRef list on the shared ArrayPool. It must be disposed to return its array.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App.Materials
{

	/// <summary>
	/// Copies share the rented array but not the count. Pass it by ref, as CollectLeafRefs does, so
	/// the caller sees growth. An instance must come from Create so that the pool and array are
	/// set.
	/// </summary>
	internal struct PooledBuffer : IDisposable
    {
	    NodeRef[] _items;

	    int _count;
	    System.Buffers.ArrayPool<NodeRef> _pool;

		public int Count => _count;
		public System.ReadOnlySpan<NodeRef> AsSpan => new System.ReadOnlySpan<NodeRef>(_items, 0, _count);
	
	    public bool IsAllocated => _items != null;

	    public static PooledBuffer Create(int initialCap = 16)
	    {
	        // A capacity of at least 1 keeps the doubling in EnsureCapacity from starting at zero.
	        var pool = System.Buffers.ArrayPool<NodeRef>.Shared;
	        return new PooledBuffer
	        {
	            _pool = pool,
	            _items = pool.Rent(System.Math.Max(1, initialCap)),
	            _count = 0
	        };
	    }
	
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
	    public void Add(NodeRef value)
	    {
	        EnsureCapacity(_count + 1);
	        _items[_count++] = value;
	    }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddEntry(StreamedNode node, int lod)
        {
            EnsureCapacity(_count + 1);
            _items[_count++] = new NodeRef(node, lod, 0);
        }

	    public void Clear()
	    {
	        // Used slots are cleared so the array drops its node references.
	        if (_count > 0 && _items != null) Array.Clear(_items, 0, _count);
	        _count = 0;
	    }
	
	    public void CopyInto(List<NodeRef> target, bool clearTarget = false)
	    {
	        if (target == null) throw new ArgumentNullException(Strings.StringTable.Text14());
	        if (clearTarget) target.Clear();
	        int need = target.Count + _count;
	        // Capacity is raised once up front, so the adds below do not grow the list repeatedly.
	        if (target.Capacity < need) target.Capacity = need;
	
	        for (int i = 0; i < _count; i++)
	            target.Add(_items[i]);
	    }

	    public List<NodeRef> ToList()
	    {
	        if (_count == 0) return new List<NodeRef>(0);
	        var list = new List<NodeRef>(_count);
	        for (int i = 0; i < _count; i++)
	            list.Add(_items[i]);
	        return list;
	    }

        public ArraySegment<NodeRef> AsSegment()
        {
            return new ArraySegment<NodeRef>(_items, 0, _count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
	    private void EnsureCapacity(int need)
	    {
	        // Grows to double the length, or straight to need if that is larger. Example: length
	        // 16 and need 17 rent at least 32. The old array's used slots are cleared before it
	        // goes back to the pool.
	        if (_items.Length >= need) return;
	
	        int grow = _items.Length * 2;
	        if (grow < need) grow = need;
	        var bigger = _pool.Rent(grow);
	        Array.Copy(_items, 0, bigger, 0, _count);
	        if (_count > 0) Array.Clear(_items, 0, _count);
	        _pool.Return(_items, false);
	        _items = bigger;
	    }
	
	    public void Dispose()
	    {
	        // A second Dispose does nothing, and IsAllocated becomes false.
	        if (_items != null)
	        {
	            if (_count > 0) Array.Clear(_items, 0, _count);
	            _pool.Return(_items, false);
	            _items = null;
	            _count = 0;
	        }
	    }
	}

    internal class TreeNode
    {
        public StreamedNode Content;

        /// <summary>
        /// -1 marks an unset value.
        /// </summary>
        public int Index = -1;
        public int SecondaryIndex = -1;

        public TreeNode Parent;
        public List<TreeNode> Children;
        
        public bool IsLeaf => Children == null || Children.Count == 0;
        public bool HasChildren => Children != null && Children.Count > 0;
        
        /// <summary>
        /// Index and SecondaryIndex start from the content's selected LOD and its level entry.
        /// Explicit arguments then override them, so passing -1 forces an unset value.
        /// </summary>
        public TreeNode AddChild(StreamedNode content, int? index = null, int? secondaryIndex = null)
        {
            if (Children == null)
                Children = new List<TreeNode> ();
            
            var child = new TreeNode ();
            child.Parent = this;
            child.Content = content;
            child.Index = content.GetSelectedLod();

            if (content.GetSelectedLod() != -1)
                child.SecondaryIndex = content.LodLevels[content.GetSelectedLod()].a();
            
            if (secondaryIndex.HasValue)
                child.SecondaryIndex = secondaryIndex.Value;

            if (index.HasValue)
                child.Index = index.Value;
                
            Children.Add (child);
            return child;
        }
    }

    internal static class TreeBuilder
    {
	    private static void CollectLeaves(StreamedNode node, HashSet<NodeRef> leaves)
	    {
	        // A leaf with no LOD levels is logged and left out of the set.
	        if (node.children.Count == 0)
	        {
	            if (node.LodLevels.Count > 0)
	            {
	                leaves.Add(new NodeRef(node, 0, 0));
	                return;
	            }

	            UnityEngine.Debug.LogWarning(Strings.StringTable.Text238());
	            return;
	        }

	        foreach (var child in node.children)
	            CollectLeaves(child, leaves);
	    }
	
	    private static HashSet<NodeRef> LeavesSet(List<StreamedNode> roots)
	    {
	        HashSet<NodeRef> result = new HashSet<NodeRef>();
	        foreach (var root in roots)
	        {
	            CollectLeaves(root, result);
	        }
	
	        return result;
	    }
	
	    /// <summary>
	    /// True when the parent has LOD levels and so can stand in for this node.
	    /// </summary>
	    private static bool IsDecendant(StreamedNode potentialChild)
	    {
	        return potentialChild.parent != null && 
	               potentialChild.parent.LodLevels.Count > 0;
	    }
	    
	    /// <summary>
	    /// One coarsening step. A leaf whose parent has LODs is replaced by the parent at LOD 0;
	    /// siblings collapse into one entry because the set removes duplicates. Otherwise the LOD
	    /// rises by one until the maximum, where the entry stays. Example: siblings A and B under P
	    /// become (P,0). A step later that entry moves to P's parent, or to (P,1).
	    /// </summary>
	    private static HashSet<NodeRef> ToStepLeaves(HashSet<NodeRef> leaves)
	    {
	        HashSet<NodeRef> result = new HashSet<NodeRef>();
	        
	        foreach (var leaf in leaves)
	        {
	            if (IsDecendant(leaf.Node))
	            {
	                result.Add(new NodeRef(leaf.Node.parent, 0, 0));
	            }
	            else if (leaf.Lod < leaf.Node.GetMaxLodIndex())
	            {
	                result.Add(new NodeRef(leaf.Node, leaf.Lod + 1, 0));
	            }
	            else
	            {
	                result.Add(leaf);
	            }
	        }
	
	        return result;
	    }

	    /// <summary>
	    /// Takes the lowest LOD present in the set and stops. If none matches, a child is added for
	    /// every content child, with no LOD of its own, and each is searched in turn.
	    /// </summary>
	    private static void AssignIndices(TreeNode node, HashSet<NodeRef> leaves)
	    {
	        for (int lod = 0; lod < node.Content.LodCount; lod++)
	        {
	            if (leaves.Contains(new NodeRef(node.Content, lod, 0)))
	            {
	                node.Index = lod;
	                return;
	            }
	        }

	        // Content with no children and no matching LOD leaves the node a leaf with Index -1.
	        foreach (var child in node.Content.children)
	            AssignIndices(node.AddChild(child, -1), leaves);
	    }

	    /// <summary>
	    /// With zero steps every leaf stays at LOD 0. The result holds one TreeNode per root, in
	    /// input order.
	    /// </summary>
	    public static List<TreeNode> Build(List<StreamedNode> roots, int steps)
	    {
	        HashSet<NodeRef> leaves = LeavesSet(roots);

	        for (int step = 0; step < steps; step++)
	            leaves = ToStepLeaves(leaves);

	        var result = new List<TreeNode>();
	        foreach (var root in roots)
	        {
	            var node = new TreeNode();
	            node.Content = root;
	            AssignIndices(node, leaves);
	            result.Add(node);
	        }

	        return result;
	    }
    }

}
