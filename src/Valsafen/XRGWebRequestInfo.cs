using System;

namespace Valsafen
{
    /// <summary>
    /// Marks a ranged read of a model file; both positions are inclusive.
    /// </summary>
    public struct XRGWebRequestInfo : IEquatable<XRGWebRequestInfo>
    {
        public bool isXRGRequest;
        public long StartPosition;
        public long EndPosition;

        public bool Equals(XRGWebRequestInfo other)
        {
            return isXRGRequest == other.isXRGRequest && StartPosition == other.StartPosition && EndPosition == other.EndPosition;
        }

        public override bool Equals(object obj) => obj is XRGWebRequestInfo other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(isXRGRequest, StartPosition, EndPosition);
    }
}
