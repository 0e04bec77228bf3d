/*
 * Three signed byte components, set together by the constructor.
 */
namespace ModelFormat
{
    internal struct SByte3
    {
        public sbyte X, Y, Z;

        public SByte3(sbyte x, sbyte y, sbyte z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
