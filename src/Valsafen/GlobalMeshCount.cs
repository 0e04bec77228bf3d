/*
 * Holds one static mesh counter, readable anywhere but settable only inside this assembly.
 */
namespace Valsafen
{
    public class GlobalMeshCount
    {
        static int g_MeshCount;

        public static int Count
        {
            get => g_MeshCount;
            internal set => g_MeshCount = value;
        }
    }
}
