/*
 * Runs a three-matrix track through MatrixTrackEncoder and MatrixTrackReader.DecodeMatrices, once
 * with channels 9 to 11 palette-coded, and checks that decoding gives the matrices back. It also
 * covers the two non-matrix results: null when the first byte is changed, and an empty array when
 * byte 4 holds a higher track version.
 */
using ModelFormat;
using UnityEngine;
using Valsafen.Tests.Support;
using Xunit;

namespace Valsafen.Tests
{
    public class MatrixTrackReaderTests
    {
        /// <summary>
        /// The first two matrices share a translation while rotation and scale change. The third
        /// changes all of them, non-uniform scale included.
        /// </summary>
        private static readonly Matrix4x4[] Track =
        {
            Matrix4x4.TRS(new Vector3(1f, 2f, 3f), Quaternion.Euler(10f, 20f, 30f), new Vector3(1f, 1f, 1f)),
            Matrix4x4.TRS(new Vector3(1f, 2f, 3f), Quaternion.Euler(-40f, 5f, 0f), new Vector3(2f, 2f, 2f)),
            Matrix4x4.TRS(new Vector3(-4f, 2f, 0.5f), Quaternion.identity, new Vector3(1f, 0.5f, 1f)),
        };

        [Fact]
        public void DecodesRawAndPaletteChannels()
        {
            // Rotation/scale channels raw, the translation channels (9..11) as palette runs.
            byte[] bytes = MatrixTrackEncoder.Encode(Track, 9, 10, 11);

            Matrix4x4[] decoded = MatrixTrackReader.DecodeMatrices(bytes);

            Assert.Equal(Track.Length, decoded.Length);
            for (int k = 0; k < Track.Length; k++)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Each of the 16 elements must match to 5 decimal places.
                    Assert.Equal(Track[k][i], decoded[k][i], 5);
                }
            }
        }

        [Fact]
        public void OtherDataGivesNoMatrices()
        {
            byte[] bytes = MatrixTrackEncoder.Encode(Track);
            // Replacing the first byte makes the data unrecognised, which gives null.
            bytes[0] = (byte)'y';
            Assert.Null(MatrixTrackReader.DecodeMatrices(bytes));

            bytes = MatrixTrackEncoder.Encode(Track);
            bytes[4] = 2; // a newer track version
            // A recognised track of an unknown version gives an empty array, not null.
            Assert.Empty(MatrixTrackReader.DecodeMatrices(bytes));
        }
    }
}
