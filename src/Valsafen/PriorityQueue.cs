/*
 * Each item's heap slot is mirrored in _indices, and every move in SiftUp, SiftDown and PopMin
 * writes the new slot back, which lets UpdatePriority find an item with one dictionary lookup.
 * Items are dictionary keys, so pushing an item already present adds a second heap entry while
 * _indices keeps only its latest slot. UpdatePriority throws ArgumentException for an item that is
 * not queued.
 */
using System;
using System.Collections.Generic;
using Strings;

namespace Valsafen
{
    /// <summary>
    /// Binary min-heap that keeps track of the position of each item so its priority can be updated.
    /// </summary>
    public class PriorityQueue<T>
    {
        private List<HeapNode> _heap;
        private Dictionary<T, int> _indices;

        public PriorityQueue(int capacity = 64)
        {
            _heap = new List<HeapNode>(capacity);
            _indices = new Dictionary<T, int>(capacity);
        }

        public void Push(T item, float priority)
        {
            _heap.Add(new HeapNode(priority, item));
            int index = _heap.Count - 1;
            _indices[item] = index;
            SiftUp(index);
        }

        public T PopMin()
        {
            // An empty queue yields default(T) here and NaN from PeekMinScore, so callers check
            // Count first.
            if (_heap.Count == 0)
                return default(T);

            T item = _heap[0].item;
            _indices.Remove(item);
            int last = _heap.Count - 1;
            // The last entry fills the root and sinks to its place; with a single entry the list
            // is simply cleared.
            if (last > 0)
            {
                _heap[0] = _heap[last];
                _indices[_heap[0].item] = 0;
                _heap.RemoveAt(last);
                SiftDown(0);
            }
            else
            {
                _heap.Clear();
            }
            return item;
        }

        public float PeekMinScore()
        {
            if (_heap.Count == 0)
                return float.NaN;
            return _heap[0].priority;
        }

        public void UpdatePriority(T item, float newPriority)
        {
            if (!_indices.TryGetValue(item, out int index))
                throw new ArgumentException(StringTable.Text239());

            float oldPriority = _heap[index].priority;
            _heap[index] = new HeapNode(newPriority, item);
            // A lower priority can only move up and any other value only down; an equal value
            // stops at once in SiftDown.
            if (newPriority < oldPriority)
            {
                SiftUp(index);
                return;
            }
            SiftDown(index);
        }

        public int Count => _heap.Count;

        private void SiftUp(int index)
        {
            HeapNode node = _heap[index];
            while (index > 0)
            {
                // Example: slot 5 has parent (5-1)/2 = 2, whose children are slots 5 and 6.
                int parent = (index - 1) / 2;
                // Using <= stops at equal priorities, so an entry never passes a parent with the
                // same priority.
                if (_heap[parent].priority <= node.priority)
                    break;
                _heap[index] = _heap[parent];
                _indices[_heap[index].item] = index;
                index = parent;
            }
            // The moving entry is written only once at its final slot, and the parents it passed
            // were shifted down into the gap.
            _heap[index] = node;
            _indices[node.item] = index;
        }

        private void SiftDown(int index)
        {
            HeapNode node = _heap[index];
            // Slots below Count/2 have at least a left child; for example Count 7 gives 3, so only
            // slots 0 to 2 have children.
            int half = _heap.Count / 2;
            while (index < half)
            {
                int left = 2 * index + 1;
                int right = left + 1;
                // On equal child priorities the left child is chosen.
                int smallest = right < _heap.Count && _heap[right].priority < _heap[left].priority ? right : left;
                if (node.priority <= _heap[smallest].priority)
                    break;
                _heap[index] = _heap[smallest];
                _indices[_heap[index].item] = index;
                index = smallest;
            }
            _heap[index] = node;
            _indices[node.item] = index;
        }

        private struct HeapNode
        {
            public float priority;
            public T item;

            public HeapNode(float priority, T item)
            {
                this.priority = priority;
                this.item = item;
            }
        }
    }
}
