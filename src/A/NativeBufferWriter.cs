#pragma warning disable
using System;


namespace A
{
    internal unsafe sealed partial class NativeBufferWriter<T> : System.Buffers.IBufferWriter<T>
        where T : unmanaged
    {
        internal NativeBufferWriter(Cysharp.Collections.NativeMemoryArray<T> nativeArray)
        {
            this.D = nativeArray;
            d	= null;
        }

        /// <summary>
        /// Moves the write offset forward and clears the manager's in-use flag, so the next
        /// GetMemory can repoint it.
        /// </summary>
        public void Advance(int count)
        {
            E += count;
            d?.MarkUnpinned();
        }

        public Span<T> GetSpan(int sizeHint = 0)
        {
            if (sizeHint < 0)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.c(), arg0: sizeHint));
            }

            // The buffer never grows. A hint larger than the remaining room throws instead of
            // reallocating.
            if ((D.Length - E) < sizeHint)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.D(), arg0: sizeHint, arg1: D.Length, arg2: E));
            }

            // On a long-length array the remaining room can exceed the int range, so the span is
            // capped at int.MaxValue elements.
            var length	= (int)System.Math.Min(2147483647L, D.Length - E);

            if (length == 0)
            {
                return System.Array.Empty<T>();
            }

            // The byte offset is E times the element size. For example, E = 10 ints gives 40 bytes
            // past the start.
            return new Span<T>(pointer: (void*)((nint)D.C + (E * System.Runtime.CompilerServices.Unsafe.SizeOf<T>())), length: length);
        }

        public Memory<T> GetMemory(int sizeHint = 0)
        {
            if (sizeHint < 0)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.c(), arg0: sizeHint));
            }

            if ((D.Length - E) < sizeHint)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.D(), arg0: sizeHint, arg1: D.Length, arg2: E));
            }

            var length	= (int)System.Math.Min(2147483647L, D.Length - E);

            if (length == 0)
            {
                return System.Array.Empty<T>();
            }

            // One manager is reused across calls. Reassign throws if its span was taken and
            // Advance has not run since.
            if (d == null)
            {
                d	= new NativeMemoryManager<T>(pointer: (byte*)((nint)D.C + (E * System.Runtime.CompilerServices.Unsafe.SizeOf<T>())), length: length);
            }
            else
            {
                d.Reassign(pointer: (byte*)((nint)D.C + (E * System.Runtime.CompilerServices.Unsafe.SizeOf<T>())), length: length);
            }

            return d.Memory;
        }
    }
}
