/*
 * Bakes non-convex physics collision data for one mesh ID inside a job; an ID of 0 does nothing.
 */
using Unity.Jobs;
using UnityEngine;

namespace Valsafen
{
    public struct PhysicsMeshBakeJob : IJob
    {
        private int _meshId;

        public PhysicsMeshBakeJob(int meshId)
        {
            _meshId = meshId;
        }

        public void Execute()
        {
            if (_meshId != 0)
            {
                Physics.BakeMesh(_meshId, false);
            }
        }
    }
}
