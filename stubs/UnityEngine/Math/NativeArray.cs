// Stand-in for the Unity engine: Unity.Collections (NativeArray, NativeSlice, Allocator) and
// Unity.Collections.LowLevel.Unsafe. Backed by pinned managed arrays. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            if (allocator == Allocator.Invalid)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            m_Array = GC.AllocateArray<T>(length, pinned: true);
        }

        public NativeArray(T[] array, Allocator allocator)
            : this(array?.Length ?? throw new ArgumentNullException(nameof(array)), allocator)
        {
            Array.Copy(array, m_Array, array.Length);
        }

        public int Length => m_Array?.Length ?? 0;

        internal T[] Checked()
        {
            if (m_Array == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated or was never created.");
            }
            return m_Array;
        }

        public void Dispose()
        {
            Checked();
            m_Array = null;
        }

        public void CopyFrom(T[] array)
        {
            T[] own = Checked();
            if (array.Length != own.Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(array, own, own.Length);
        }

        public static implicit operator NativeSlice<T>(NativeArray<T> array) => new NativeSlice<T>(array, 0, array.Length);

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)Checked()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Array, other.m_Array);

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => m_Array == null ? 0 : RuntimeHelpers.GetHashCode(m_Array);
    }

    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        internal T[] m_Array;
        internal int m_Start;
        internal int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            T[] data = array.Checked();
            if (start < 0 || length < 0 || start + length > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Slice is out of range");
            }
            m_Array = data;
            m_Start = start;
            m_Length = length;
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException();
                }
                return m_Array[m_Start + index];
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++)
            {
                yield return m_Array[m_Start + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        /// <summary>The address of the first element (the stand-in's arrays are pinned, so it stays valid until Dispose).</summary>
        public static void* GetUnsafePtr<T>(this NativeArray<T> array) where T : struct
        {
            T[] data = array.Checked();
            return data.Length == 0 ? null : global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref data[0]);
        }

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> array) where T : struct
        {
            return GetUnsafePtr(array);
        }
    }
}
