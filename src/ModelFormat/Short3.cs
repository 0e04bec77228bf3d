/*
 * Three 16-bit signed integer components, set together by the constructor.
 */
namespace ModelFormat
{
    internal struct Short3
    {
        public short X, Y, Z;

        public Short3(short x, short y, short z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
