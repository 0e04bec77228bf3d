using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// Writes the instance-matrix track that ModelFormat.MatrixTrackReader decodes ("xrtc"):
    ///   4  magic "xrtc"; 4 version (uint32 LE, 0 or 1); 4 count (uint32 LE);
    ///   then 12 channels, one float per matrix each, in file (right-handed) space:
    ///   c0..c2 = column 0 (m00, m10, m20), c3..c5 = column 1, c6..c8 = column 2, c9..c11 = the
    ///   translation (m03, m13, m23). The reader mirrors on X: the Unity matrix has m10, m20, m01,
    ///   m02 and m03 negated. A channel is
    ///   byte 0, then count floats (LE)                                     raw, or
    ///   byte 1, uint32 palette size, the palette floats, uint32 run count,
    ///   byte index width, byte length width, then per run index and length (LE, those widths).
    /// Encode takes Unity-space matrices (as the reader returns them); the channels listed in
    /// paletteChannels are written as palette runs, the others raw.
    /// </summary>
    internal static class MatrixTrackEncoder
    {
        public static byte[] Encode(Matrix4x4[] matrices, params int[] paletteChannels)
        {
            var output = new MemoryStream();
            var w = new BinaryWriter(output);
            w.Write(new byte[] { (byte)'x', (byte)'r', (byte)'t', (byte)'c' });
            w.Write(1u);
            w.Write((uint)matrices.Length);
            for (int channel = 0; channel < 12; channel++)
            {
                var values = new float[matrices.Length];
                for (int k = 0; k < matrices.Length; k++)
                {
                    values[k] = FileValue(matrices[k], channel);
                }
                if (Array.IndexOf(paletteChannels, channel) < 0)
                {
                    w.Write((byte)0);
                    foreach (float v in values)
                    {
                        w.Write(v);
                    }
                    continue;
                }

                var palette = new List<float>();
                var runs = new List<(int Index, int Length)>();
                foreach (float v in values)
                {
                    int index = palette.IndexOf(v);
                    if (index < 0)
                    {
                        index = palette.Count;
                        palette.Add(v);
                    }
                    if (runs.Count > 0 && runs[runs.Count - 1].Index == index)
                    {
                        runs[runs.Count - 1] = (index, runs[runs.Count - 1].Length + 1);
                    }
                    else
                    {
                        runs.Add((index, 1));
                    }
                }
                int indexWidth = Width(palette.Count);
                int lengthWidth = Width(matrices.Length + 1);
                w.Write((byte)1);
                w.Write((uint)palette.Count);
                foreach (float v in palette)
                {
                    w.Write(v);
                }
                w.Write((uint)runs.Count);
                w.Write((byte)indexWidth);
                w.Write((byte)lengthWidth);
                foreach (var run in runs)
                {
                    WritePacked(w, run.Index, indexWidth);
                    WritePacked(w, run.Length, lengthWidth);
                }
            }
            w.Flush();
            return output.ToArray();
        }

        private static float FileValue(Matrix4x4 m, int channel)
        {
            switch (channel)
            {
                case 0: return m.m00;
                case 1: return -m.m10;
                case 2: return -m.m20;
                case 3: return -m.m01;
                case 4: return m.m11;
                case 5: return m.m21;
                case 6: return -m.m02;
                case 7: return m.m12;
                case 8: return m.m22;
                case 9: return -m.m03;
                case 10: return m.m13;
                default: return m.m23;
            }
        }

        private static int Width(int max)
        {
            int width = 1;
            while (width < 8 && (max >> (8 * width)) != 0)
            {
                width++;
            }
            return width;
        }

        private static void WritePacked(BinaryWriter w, long value, int width)
        {
            for (int i = 0; i < width; i++)
            {
                w.Write((byte)(value >> (8 * i)));
            }
        }
    }
}
