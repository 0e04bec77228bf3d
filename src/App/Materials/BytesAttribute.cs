using System;

namespace App.Materials
{
    /// <summary>
    /// Marks a type or field with a byte count for serialization tools. It has no effect at run
    /// time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field, AllowMultiple = false)]
    internal sealed class BytesAttribute : Attribute
    {
        public readonly int Count;

        public BytesAttribute(int count)
        {
            Count = count;
        }
    }
}
