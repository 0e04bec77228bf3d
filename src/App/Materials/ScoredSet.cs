/*
 * Orders items by a float score in a SortedSet of (score, item) tuples so the lowest or highest
 * entry can be read or removed. The comparer looks at the score alone, so an item added with a
 * score already present is treated as a duplicate and not stored. On an empty set Min and Max are
 * null, so the getters and removers throw NullReferenceException.
 */
using System;
using System.Collections.Generic;

namespace App.Materials
{
    internal class ScoredSet<T0>
    {
        internal SortedSet<Tuple<float, T0>> entries = new SortedSet<Tuple<float, T0>>(new ScoreComparer());

        private class ScoreComparer : Comparer<Tuple<float,T0>>
        {
            public override int Compare(Tuple<float, T0> lhs, Tuple<float, T0> rhs)
            {
                return lhs.Item1.CompareTo(rhs.Item1);
            }
        }

        public void Add(T0 key, float value)
        {
            entries.Add(new Tuple<float, T0>(value,key));
        }
        
        public T0 GetMax()
        {
            return entries.Max.Item2;
        }

        public T0 GetMin()
        {
            return entries.Min.Item2;
        }
        
        public float GetMaxScore()
        {
            return entries.Max.Item1;
        }

        public float GetMinScore()
        {
            return entries.Min.Item1;
        }

        public T0 RemoveMax()
        {
            var max = entries.Max;
            entries.Remove(max);
            return max.Item2;
        }
        public T0 RemoveMin()
        {
            var min = entries.Min;
            entries.Remove(min);
            return min.Item2;
        }
        
        /// <summary>
        /// Returns the items without their scores and order; equal items collapse into one element.
        /// </summary>
        public HashSet<T0> ToHashSet()
        {
            var set = new HashSet<T0>();
            foreach (var tuple in entries)
            {
                set.Add(tuple.Item2);
            }
            return set;
        }

        public int Count => entries.Count;
    }
}
