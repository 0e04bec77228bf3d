using System.Collections.Generic;

namespace App.Materials
{
    /// <summary>
    /// Keeps up to poolSize cleared sets for reuse. Safe to use from several threads.
    /// </summary>
    internal class HashSetPool<T>
    {
        private readonly Stack<HashSet<T>> pool = new Stack<HashSet<T>>();
        private readonly int poolSize;
        private readonly int capacity;

        public HashSetPool(int poolSize, int capacity)
        {
            this.poolSize = poolSize;
            this.capacity = capacity;
        }

        public HashSet<T> Rent()
        {
            lock (pool)
            {
                if (pool.Count > 0)
                {
                    return pool.Pop();
                }
            }
            return new HashSet<T>(capacity);
        }

        /// <summary>
        /// Clears the set, so the next renter starts empty; it is dropped when the pool is full.
        /// </summary>
        public void Return(HashSet<T> set)
        {
            set.Clear();
            lock (pool)
            {
                if (pool.Count < poolSize)
                {
                    pool.Push(set);
                }
            }
        }
    }
}
