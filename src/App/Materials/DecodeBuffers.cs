/*
 * Preallocates fixed-size working storage as four 65536-entry DecodeEntry arrays, four 64-byte
 * arrays and 64 int counters. The getters hand out the same array objects, so callers share and
 * mutate this state directly. ResetCounters zeroes only the counters and leaves the other tables
 * as they are. ThrowHelper keeps its throw statements in separate non-inlined methods.
 */
using System.Runtime.CompilerServices;
using System;

namespace App.Materials
{
    internal static class ThrowHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowIndexOutOfRange()
        {
            throw new IndexOutOfRangeException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowArgumentOutOfRange(string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName);
        }
    }

    /// <summary>
    /// Every array is allocated once here and never replaced, so references from the getters stay
    /// valid for the object's lifetime.
    /// </summary>
    internal sealed class DecodeBuffers
    {
        private readonly DecodeEntry[][] entryTables;
        private readonly byte[][] byteTables;
        private readonly int[] counters;

        public DecodeEntry[][] GetEntryTables()
        {
            return entryTables;
        }

        public byte[][] GetByteTables()
        {
            return byteTables;
        }

        public int[] GetCounters()
        {
            return counters;
        }

        public DecodeBuffers()
        {
            entryTables = new DecodeEntry[][]
            {
                new DecodeEntry[65536],
                new DecodeEntry[65536],
                new DecodeEntry[65536],
                new DecodeEntry[65536]
            };

            byteTables = new byte[][]
            {
                new byte[64],
                new byte[64],
                new byte[64],
                new byte[64]
            };

            counters = new int[64];
        }

        /// <summary>
        /// Clears all 64 counters to zero.
        /// </summary>
        public void ResetCounters()
        {
            Array.Clear(counters, 0, counters.Length);
        }
    }
}
