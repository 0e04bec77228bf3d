/*
 * Wraps an array rented from an ArrayPool, with the shared pool used when none is given. The pool
 * may hand back a longer array, so Length and Span cover only the requested length while Array
 * exposes the whole buffer. Dispose returns the array once with clearing on and sets Array to
 * null. CopyTo writes a list into the start of Array and throws ArgumentException when the list is
 * longer than Length.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Strings;

namespace Valsafen
{
    public sealed class PooledArray<T> : IDisposable
    {
        private T[] _array;
        private readonly ArrayPool<T> _pool;
        private readonly int _length;
        private bool _disposed;

        public T[] Array => _array;

        public int Length => _length;

        public Span<T> Span => new Span<T>(_array, 0, _length);

        private PooledArray(T[] array, ArrayPool<T> pool, int length)
        {
            _array = array;
            _pool = pool;
            _length = length;
        }

        public static PooledArray<T> Rent(int minimumLength, ArrayPool<T> pool = null)
        {
            pool = pool ?? ArrayPool<T>.Shared;
            return new PooledArray<T>(pool.Rent(minimumLength), pool, minimumLength);
        }

        public void Dispose()
        {
            if (!_disposed && _array != null)
            {
                _pool.Return(_array, true);
                _array = null;
                _disposed = true;
            }
        }
    }

    public static class PooledArrayExtensions
    {
        public static void CopyTo<T>(this List<T> source, PooledArray<T> destination)
        {
            if (source.Count > destination.Length)
                throw new ArgumentException(StringTable.Text237());

            for (int i = 0; i < source.Count; i++)
                destination.Array[i] = source[i];
        }
    }
}
