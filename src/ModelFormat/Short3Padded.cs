/*
 * Three 16-bit signed components plus a fourth field the constructor sets to zero.
 */
namespace ModelFormat
{
    internal struct Short3Padded
    {
        public short X, Y, Z, reserved;

        public Short3Padded(short x, short y, short z)
        {
            X = x;
            Y = y;
            Z = z;
            reserved = 0;
        }
    }
}
