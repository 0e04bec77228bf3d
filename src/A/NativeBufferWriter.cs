/*
 * Hands out writable memory over the unwritten tail of a NativeMemoryArray through IBufferWriter.
 * GetSpan and GetMemory both start at writeOffset, and Advance moves writeOffset past what the
 * caller wrote. GetMemory keeps one NativeMemoryManager and points it at a new region on each
 * call. Advance clears that manager's in-use mark, so if a Memory's span was taken, Advance must
 * run before the next GetMemory.
 */
#pragma warning disable
using System;


namespace A
{
    internal unsafe sealed partial class NativeBufferWriter<T> : System.Buffers.IBufferWriter<T>
        where T : unmanaged
    {
        internal NativeBufferWriter(Cysharp.Collections.NativeMemoryArray<T> nativeArray)
        {
            this.nativeArray = nativeArray;
            memoryManager = null;
        }

        /// <summary>
        /// The manager stays null until the first GetMemory, so the call is conditional and Advance
        /// works for span-only writers.
        /// </summary>
        public void Advance(int count)
        {
            writeOffset += count;
            memoryManager?.MarkUnpinned();
        }

        public Span<T> GetSpan(int sizeHint = 0)
        {
            if (sizeHint < 0)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.c(), arg0: sizeHint));
            }

            // For example, a length of 100 with writeOffset 95 leaves 5 elements, so a sizeHint of
            // 8 throws.
            if ((nativeArray.Length - writeOffset) < sizeHint)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.D(), arg0: sizeHint, arg1: nativeArray.Length, arg2: writeOffset));
            }

            // The cap keeps the result within int.MaxValue, since span lengths are int, and the
            // count is narrowed to int only after the cap.
            var length = (int)System.Math.Min(int.MaxValue, nativeArray.Length - writeOffset);

            // This is reached only with a sizeHint of 0, because any positive hint fails the check
            // above when nothing remains.
            if (length == 0)
            {
                return System.Array.Empty<T>();
            }

            // The byte offset is writeOffset times the element size. For example, writeOffset = 10
            // ints gives 40 bytes past the start.
            return new Span<T>(pointer: (void*)((nint)nativeArray.C + (writeOffset * System.Runtime.CompilerServices.Unsafe.SizeOf<T>())), length: length);
        }

        public Memory<T> GetMemory(int sizeHint = 0)
        {
            if (sizeHint < 0)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.c(), arg0: sizeHint));
            }

            if ((nativeArray.Length - writeOffset) < sizeHint)
            {
                throw new System.InvalidOperationException(string.Format(format: TextCatalog.D(), arg0: sizeHint, arg1: nativeArray.Length, arg2: writeOffset));
            }

            var length = (int)System.Math.Min(int.MaxValue, nativeArray.Length - writeOffset);

            if (length == 0)
            {
                return System.Array.Empty<T>();
            }

            if (memoryManager == null)
            {
                memoryManager = new NativeMemoryManager<T>(pointer: (byte*)((nint)nativeArray.C + (writeOffset * System.Runtime.CompilerServices.Unsafe.SizeOf<T>())), length: length);
            }
            else
            {
                // Reassign throws if the span of the last returned Memory was taken and Advance
                // has not run since.
                memoryManager.Reassign(pointer: (byte*)((nint)nativeArray.C + (writeOffset * System.Runtime.CompilerServices.Unsafe.SizeOf<T>())), length: length);
            }

            return memoryManager.Memory;
        }
    }
}
