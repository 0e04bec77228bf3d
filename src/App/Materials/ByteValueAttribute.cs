using System;

namespace App.Materials
{
    /// <summary>
    /// Marks a type with a one-byte tag for serialization tools. It has no effect at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field, AllowMultiple = false)]
    internal sealed class ByteValueAttribute : Attribute
    {
        public readonly byte Value;

        public ByteValueAttribute(byte value)
        {
            Value = value;
        }
    }
}
