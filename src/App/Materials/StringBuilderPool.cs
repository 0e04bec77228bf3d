using System.Collections.Generic;
using System.Text;

namespace App.Materials
{
    /// <summary>
    /// Keeps up to poolSize cleared builders for reuse. Safe to use from several threads.
    /// </summary>
    internal class StringBuilderPool
    {
        private readonly Stack<StringBuilder> pool = new Stack<StringBuilder>();
        private readonly int poolSize;
        private readonly int capacity;

        public StringBuilderPool(int poolSize, int capacity)
        {
            this.poolSize = poolSize;
            this.capacity = capacity;
        }

        public StringBuilder Rent()
        {
            lock (pool)
            {
                if (pool.Count > 0)
                {
                    return pool.Pop();
                }
            }
            return new StringBuilder(capacity);
        }

        /// <summary>
        /// Clears the builder; it is dropped when the pool is full.
        /// </summary>
        public void Return(StringBuilder builder)
        {
            builder.Clear();
            lock (pool)
            {
                if (pool.Count < poolSize)
                {
                    pool.Push(builder);
                }
            }
        }
    }
}
