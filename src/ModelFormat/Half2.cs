/*
 * Stores a float2 as two half-precision values, converting each component separately.
 */
using Unity.Mathematics;

namespace ModelFormat
{
    internal struct Half2
    {
        public half X, Y;

        public Half2(float2 v)
        {
            X = new half(v.x);
            Y = new half(v.y);
        }
    }
}
