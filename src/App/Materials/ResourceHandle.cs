using System;

namespace App.Materials
{
    /// <summary>
    /// One view of a model file: a named byte range, stored compressed or not (layout in
    /// HeaderReader.cs). Equal when all four members are equal.
    /// </summary>
    internal readonly struct ResourceHandle : IEquatable<ResourceHandle>
    {
        public readonly string Name;
        /// <summary>
        /// From the start of the file.
        /// </summary>
        public readonly long Offset;
        /// <summary>
        /// The stored length, compressed if IsCompressed.
        /// </summary>
        public readonly long Length;
        public readonly bool IsCompressed;

        public ResourceHandle(string name, long offset, long length, bool isCompressed)
        {
            Name = name;
            Offset = offset;
            Length = length;
            IsCompressed = isCompressed;
        }

        /// <summary>
        /// The byte cost of the view: the bytes read from the file.
        /// </summary>
        public long ByteCost => Length;

        public long GetEnd() => Offset + Length;

        public bool Equals(ResourceHandle other)
        {
            return Name == other.Name && Offset == other.Offset && Length == other.Length && IsCompressed == other.IsCompressed;
        }

        public override bool Equals(object obj) => obj is ResourceHandle other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Name, Offset, Length, IsCompressed);
    }
}
