// Stand-in for the Unity engine: Unity.Mathematics (half, float2, float3, float4, float4x4). Not Unity's code.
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

        public static explicit operator half(float v) => new half(v);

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

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);

        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);
    }

    [Serializable]
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);

        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
    }

    [Serializable]
    public struct float4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);

        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
    }

    /// <summary>A 4x4 matrix stored as four columns, like Matrix4x4.</summary>
    [Serializable]
    public struct float4x4
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public static implicit operator float4x4(UnityEngine.Matrix4x4 m) => new float4x4(m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m.GetColumn(3));

        public static implicit operator UnityEngine.Matrix4x4(float4x4 m) => new UnityEngine.Matrix4x4(m.c0, m.c1, m.c2, m.c3);
    }
}
