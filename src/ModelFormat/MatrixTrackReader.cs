/*
 * Decodes a binary track of per-frame affine matrices into Unity Matrix4x4 values. The header
 * holds four fixed signature bytes, a little-endian uint32 format number and a uint32 frame count.
 * Twelve channels follow, each either raw floats or runs of indices into a float palette. Every
 * channel is filled in full before frame k is assembled from element k of each channel. The
 * private readers share one running offset passed by ref, so each call must happen in stream
 * order.
 */
namespace ModelFormat {
    using System;
    using UnityEngine;

    internal class MatrixTrackReader {
        [global::System.Runtime.CompilerServices.MethodImpl(
            global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static ulong ReadPacked(byte[] bytes, int width, ref int offset) {
            if (bytes == null) {
                throw new ArgumentNullException(global::Strings.StringTable.Text9());
            }
            if (width < 1 || width > 8) {
                throw new ArgumentOutOfRangeException(global::Strings.StringTable.Text562(), global::Strings.StringTable.Text563());
            }
            if (offset < 0 || offset + width > bytes.Length) {
                throw new ArgumentOutOfRangeException(global::Strings.StringTable.Text564(), global::Strings.StringTable.Text565());
            }
            ulong value = 0UL;
            for (int i = 0; i < width; i++) {
                value |= (ulong) bytes[offset + i] << 8 * i;
            }
            offset = offset + width;
            return value;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(
            global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static uint ReadUInt32(byte[] bytes, ref int offset) {
            if (bytes.Length < offset + 4) {
                throw new ArgumentOutOfRangeException();
            }
            int value = bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24;
            offset = offset + 4;
            return (uint) value;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(
            global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static byte ReadByte(byte[] bytes, ref int offset) {
            if (bytes.Length < offset + 1) {
                throw new ArgumentOutOfRangeException();
            }
            byte result = bytes[offset];
            offset = offset + 1;
            return result;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(
            global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void ReadFloats(byte[] bytes, float[] target, ref int offset) {
            if (offset < 0 || (long) target.Length * 4 > (long) bytes.Length - offset) {
                throw new ArgumentOutOfRangeException();
            }
            Buffer.BlockCopy(bytes, offset, target, 0, target.Length * 4);
            offset = offset + target.Length * 4;
        }

        /// <summary>
        /// Returns null when the signature does not match, and an empty array when the format
        /// number is above 1.
        /// </summary>
        public static Matrix4x4[] DecodeMatrices(byte[] bytes) {
            if (bytes == null) {
                throw new ArgumentNullException();
            }
            // Twelve bytes is the smallest header: signature, format number and count.
            if (bytes.Length < 12) {
                throw new ArgumentOutOfRangeException();
            }
            if (bytes.Length < 4 || bytes[0] != 120 || bytes[1] != 114 || bytes[2] != 116 || bytes[3] != 99) {
                return null;
            }
            int offset = 4;
            if (MatrixTrackReader.ReadUInt32(bytes, ref offset) > 1U) {
                return new Matrix4x4[0];
            }
            uint count = MatrixTrackReader.ReadUInt32(bytes, ref offset);
            // Count must fit an int because it sizes arrays and bounds the int loop that assembles
            // the matrices.
            if (count > (uint) int.MaxValue) {
                throw new ArgumentOutOfRangeException();
            }
            float[][] channels = new float[12][];
            for (int channel = 0; channel < 12; channel++) {
                if (MatrixTrackReader.ReadByte(bytes, ref offset) == 0) {
                    // The size is checked against the remaining bytes before allocating, so a
                    // forged count fails without allocating a huge array.
                    if ((long) count * 4 > (long) bytes.Length - offset) {
                        throw new ArgumentOutOfRangeException();
                    }
                    channels[channel] = new float[count];
                    MatrixTrackReader.ReadFloats(bytes, channels[channel], ref offset);
                }
                else {
                    uint paletteSize = MatrixTrackReader.ReadUInt32(bytes, ref offset);
                    if ((long) paletteSize * 4 > (long) bytes.Length - offset) {
                        throw new ArgumentOutOfRangeException();
                    }
                    float[] palette = new float[paletteSize];
                    MatrixTrackReader.ReadFloats(bytes, palette, ref offset);
                    uint runCount = MatrixTrackReader.ReadUInt32(bytes, ref offset);
                    byte indexWidth  = MatrixTrackReader.ReadByte(bytes, ref offset);
                    byte lengthWidth = MatrixTrackReader.ReadByte(bytes, ref offset);
                    channels[channel] = new float[count];
                    int position = 0;
                    // With palette [2.5, 7] and runs (1,3),(0,2), the channel starts
                    // 7,7,7,2.5,2.5. Frames not covered by any run keep 0.
                    for (ulong run = 0UL; run < runCount; run += 1UL) {
                        ulong index  = MatrixTrackReader.ReadPacked(bytes, indexWidth,  ref offset);
                        ulong length = MatrixTrackReader.ReadPacked(bytes, lengthWidth, ref offset);
                        // The index must fall inside the palette, and a run may not write past
                        // count. Comparing length against the room left avoids overflowing
                        // position + length.
                        if (index >= (ulong) palette.Length || length > (ulong) count - (ulong) position) {
                            throw new ArgumentOutOfRangeException();
                        }
                        for (ulong step = 0UL; step < length; step += 1UL) {
                            channels[channel][position++] = palette[index];
                        }
                    }
                }
            }
            Matrix4x4[] matrices = new Matrix4x4[count];
            for (int k = 0; k < (int) count; k++) {
                matrices[k] = new Matrix4x4();
                // Unity indexes Matrix4x4 column by column, so 0-2 is the first column, 12-14 the
                // translation and 3, 7, 11, 15 the bottom row (0,0,0,1). The signs negate exactly
                // the off-diagonal entries of the first row and column, which is S·M·S with S =
                // diag(-1,1,1,1).
                matrices[k][0]  =  channels[ 0][k];
                matrices[k][1]  = -channels[ 1][k];
                matrices[k][2]  = -channels[ 2][k];
                matrices[k][3]  =  0f;
                matrices[k][4]  = -channels[ 3][k];
                matrices[k][5]  =  channels[ 4][k];
                matrices[k][6]  =  channels[ 5][k];
                matrices[k][7]  =  0f;
                matrices[k][8]  = -channels[ 6][k];
                matrices[k][9]  =  channels[ 7][k];
                matrices[k][10] =  channels[ 8][k];
                matrices[k][11] =  0f;
                matrices[k][12] = -channels[ 9][k];
                matrices[k][13] =  channels[10][k];
                matrices[k][14] =  channels[11][k];
                matrices[k][15] =  1f;
            }
            return matrices;
        }

        public static global::System.Threading.Tasks.Task<Matrix4x4[]> DecodeMatricesAsync(byte[] bytes,
            global::System.Threading.CancellationToken cancellationToken = default) {
            // The work is handed to BackgroundTasks.RunAsync along with the token. The byte array
            // is not validated here, so a decode failure surfaces through the returned task.
            return global::App.Materials.BackgroundTasks.RunAsync<Matrix4x4[]>(
                new Func<Matrix4x4[]>(new MatrixTrackReader.DecodeRequest {
                    Bytes = bytes
                }.Run
                ),
                cancellationToken);
        }

        /// <summary>
        /// Carries the byte array into the delegate passed to the background runner.
        /// </summary>
        private sealed class DecodeRequest {
            public byte[] Bytes;

            internal Matrix4x4[] Run() {
                return MatrixTrackReader.DecodeMatrices(this.Bytes);
            }
        }
    }
}
