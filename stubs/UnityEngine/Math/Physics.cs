// Stand-in for the Unity engine: Physics, RaycastHit, RaycastCommand (no physics scene: nothing is ever hit). Not Unity's code.
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Would cook collision data for the mesh; the stand-in has no physics, so it does nothing.</summary>
        public static void BakeMesh(int meshID, bool convex)
        {
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int colliderInstanceID { get; set; }
    }

    public struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = Physics.DefaultRaycastLayers, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public int layerMask { get; set; }
        public int maxHits { get; set; }

        /// <summary>Runs at once: with no colliders every result is the default hit (colliderInstanceID 0).</summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            dependsOn.Complete();
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = default;
            }
            return default;
        }
    }
}
