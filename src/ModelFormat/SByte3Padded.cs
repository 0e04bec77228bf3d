/*
 * Three signed byte components plus a fourth field the constructor sets to zero.
 */
namespace ModelFormat
{
    internal struct SByte3Padded
    {
        public sbyte X, Y, Z, reserved;

        public SByte3Padded(sbyte x, sbyte y, sbyte z)
        {
            X = x;
            Y = y;
            Z = z;
            reserved = 0;
        }
    }
}
