/*
 * Holds a static counter that any code can read but only this assembly can set.
 */
namespace Valsafen
{
    public class GlobalMaterialCount
    {
        static int count;
        public static int Count { get => count; internal set => count = value; }
    }
}
