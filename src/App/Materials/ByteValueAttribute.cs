using System;

namespace App.Materials
{
    /// <summary>
    /// Marks a type with a one-byte tag for serialization tools. It has no effect at run time.
    /// </summary>
    internal sealed class ByteValueAttribute : Attribute
    {
        public ByteValueAttribute(byte value)
        {
        }
    }
}
