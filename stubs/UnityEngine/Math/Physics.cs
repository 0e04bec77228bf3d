// Stand-in for the Unity engine: Physics (no physics scene). Not Unity's code.
namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>Would cook collision data for the mesh; the stand-in has no physics, so it does nothing.</summary>
        public static void BakeMesh(int meshID, bool convex)
        {
        }
    }
}
