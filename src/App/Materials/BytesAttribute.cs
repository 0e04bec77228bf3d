using System;

namespace App.Materials
{
    /// <summary>
    /// Marks a type or field with a byte count for serialization tools. It has no effect at run
    /// time.
    /// </summary>
    internal sealed class BytesAttribute : Attribute
    {
        public BytesAttribute(int count)
        {
        }
    }
}
