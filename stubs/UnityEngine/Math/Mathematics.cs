// Stand-in for the Unity engine: Unity.Mathematics (half, float2). Not Unity's code.
#pragma warning disable CS8981 // lower-case type names, as Unity.Mathematics spells them
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct half : IEquatable<half>
    {
        public ushort value;

        public half(float v)
        {
            value = BitConverter.HalfToUInt16Bits((Half)v);
        }

        public static implicit operator float(half d) => (float)BitConverter.UInt16BitsToHalf(d.value);

        public bool Equals(half other) => value == other.value;

        public override bool Equals(object o) => o is half h && Equals(h);

        public override int GetHashCode() => value;

        public override string ToString() => ((float)this).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [Serializable]
    public struct float2
    {
        public float x;
        public float y;
    }
}
