/*
 * Wraps a raw pointer and element count as Memory<T>, so native memory can be handed out where
 * managed Memory is expected. One instance is reused: GetSpan marks it in use, MarkUnpinned clears
 * the mark, and Reassign moves it to a new region only while it is unmarked.
 */
#pragma warning disable
using System;
using System.Buffers;


namespace A
{
    internal unsafe sealed partial class NativeMemoryManager<T>
        : System.Buffers.MemoryManager<T>
        where T : unmanaged
    {
        internal unsafe NativeMemoryManager(byte* pointer, int length)
        {
            this.pointer = pointer;
            this.length = length;
            inUse = false;
        }

        protected void OnDisposed(bool disposing)
        {

        }

        protected override void Dispose(bool disposing)
        {
            OnDisposed(disposing);
        }

        public override unsafe Span<T> GetSpan()
        {
            inUse = true;

            return new Span<T>(pointer: pointer, length: length);
        }

        public override unsafe MemoryHandle Pin(int elementIndex = 0)
        {
            // Casting to uint lets one comparison reject negative indexes as well: -1 becomes
            // 4294967295, which is never below length.
            if ((uint)elementIndex >= (uint)length)
            {
                d.A();
            }

            // The pointer field is a byte pointer, so the index is scaled by the element size. For
            // example, index 3 of int is 12 bytes in.
            return new System.Buffers.MemoryHandle(pointer: pointer + (elementIndex * System.Runtime.CompilerServices.Unsafe.SizeOf<T>()), handle: default, pinnable: this);
        }

        public void Release()
        {
        }

        /// <summary>
        /// MemoryHandle calls this when a handle returned by Pin is disposed, because Pin passes
        /// this object as the pinnable.
        /// </summary>
        public override void Unpin()
        {
            Release();
        }

        public void MarkUnpinned()
        {
            inUse = false;
        }

        public unsafe void Reassign(byte* pointer, int length)
        {
            if (inUse)
            {
                throw new System.InvalidOperationException(message: TextCatalog.E());
            }

            this.pointer = pointer;
            this.length = length;
        }
    }
}
