/*
 * Casts camera rays spread across the view by a precomputed Halton sequence, split into time
 * slices and run as Unity jobs. Initialize allocates persistent native buffers and schedules one
 * job that fills totalRayCount 2D points. Once that job is done, each Update chains three jobs: a
 * matrix-inverse job, a job that builds RayPerFrame raycast commands from the next slice of
 * points, and a batched physics raycast. Each Update finishes the previous frame's batch before
 * calling Debug and before the shared buffers are written again.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
namespace Valsafen
{
    public partial class HaltonSequenceHelperClassNew
    {
        private NativeArray<float2> HaltonVectors;
        private int RayPerFrame = 256;
        private NativeArray<float4x4> InverseViewProjectionList;
        private NativeArray<RaycastHit> raycastHits;
        private NativeArray<RaycastCommand> commands;
        private JobHandle HaltonSetupSchedule;
        private JobHandle RayCastSchedule;
        private JobHandle RaycastSetupSchedule;
        [CanBeNull] private HashSet<int> stopInstances;
        private JobHandle MatrixInverseSchedule;
        private int totalRayCount;
        private int JobBatchSize;
        private int haltonBaseIndex;
        private LayerMask RayCastMask;
        public HaltonSequenceHelperClassNew(int timeSlicing, int rayPerFrame, LayerMask rayCastMask)
        {
            this.RayPerFrame = rayPerFrame;
            this.RayCastMask = rayCastMask;
            // With 256 rays per frame and a timeSlicing of 4, this gives 1024 points, so the whole
            // sequence is walked once every 4 frames.
            totalRayCount = this.RayPerFrame * timeSlicing;
        }

        public void Initialize()
        {
            stopInstances = new HashSet<int>(RayPerFrame);
            HaltonVectors = new NativeArray<float2>(totalRayCount, Allocator.Persistent);
            raycastHits = new NativeArray<RaycastHit>(RayPerFrame, Allocator.Persistent);
            commands = new NativeArray<RaycastCommand>(RayPerFrame, Allocator.Persistent);
            // Holds one element so the inverse matrix can pass from MatrixInverseJob to
            // RaycastSetupJob without a main-thread sync.
            InverseViewProjectionList = new NativeArray<float4x4>(1, Allocator.Persistent);
            JobBatchSize = GetJobBatchSize(RayPerFrame);

            var setupJob = new HaltonVectorSetup { HaltonVectors = HaltonVectors };

            HaltonSetupSchedule = setupJob.Schedule(totalRayCount, JobBatchSize);
        }

        public void Update(Camera camera)
        {
            // Stops Update from scheduling against unallocated buffers when Initialize has not run
            // yet.
            if (!raycastHits.IsCreated)
            {
                return;
            }

            // Polls instead of blocking, so no rays are cast until every Halton point has been
            // written.
            if (!HaltonSetupSchedule.IsCompleted)
            {
                return;
            }
            
            HaltonSetupSchedule.Complete();
            // commands and raycastHits are reused every frame, so the last batch must finish
            // before they are rewritten. Completing it also waits on the setup job it depends on.
            RayCastSchedule.Complete();
            Debug();

            var v = camera.worldToCameraMatrix;
            var p = camera.projectionMatrix;

            var InverseJob = new MatrixInverseJob
            {
                ProjectionMatrix = p,
                ViewMatrix = v,
                InverseViewProjectionMatrix = InverseViewProjectionList
            };

            MatrixInverseSchedule = InverseJob.Schedule(HaltonSetupSchedule);

            var raycastSetupJob = new RaycastSetupJob
            {
                HaltonVectors = HaltonVectors,
                Commands = commands,
                InverseViewProjectionMatrix = InverseViewProjectionList,
                CameraPosition = camera.transform.position,
                FarClipPlane = camera.farClipPlane,
                LayerMask = RayCastMask,
                HaltonBaseIndex = haltonBaseIndex,
                TotalRayCount = totalRayCount
            };
            //lancement du raycast
            RaycastSetupSchedule = raycastSetupJob.Schedule(RayPerFrame, JobBatchSize, MatrixInverseSchedule);
            //prochaine frame
            haltonBaseIndex += RayPerFrame;
            // With 256 per frame and 1024 in total, the start index goes 0, 256, 512, 768, then
            // reaches 1024 and wraps to 0.
            if (haltonBaseIndex >= totalRayCount)
            {
                haltonBaseIndex = 0;
            }
            //batchkit du raycast
            RayCastSchedule = RaycastCommand.ScheduleBatch(commands, raycastHits, JobBatchSize, RaycastSetupSchedule);
        }
        public void OnDestroy()
        {
            HaltonSetupSchedule.Complete();
            RaycastSetupSchedule.Complete();
            RayCastSchedule.Complete();
            
            
            // The IsCreated checks let OnDestroy run safely even when Initialize was never called.
            if (commands.IsCreated)
            {
                commands.Dispose();
            }

            if (raycastHits.IsCreated)
            {
                raycastHits.Dispose();
            }

            if (HaltonVectors.IsCreated)
            {
                HaltonVectors.Dispose();
            }

            if (MatrixInverseSchedule.IsCompleted)
            {
                MatrixInverseSchedule.Complete();
            }
            
            if (InverseViewProjectionList.IsCreated)
            {
                InverseViewProjectionList.Dispose();
            }
        }
        
        /// <summary>
        /// Splits one frame's rays over the worker count, using at least 2 workers. With 8 cores
        /// this is 256 / 7 = 36.57, rounded up to 37. With 1 or 2 cores it is 256 / 2 = 128.
        /// </summary>
        private int GetJobBatchSize(int rayPerFrame)
        {
            float size = Mathf.Max(2, System.Environment.ProcessorCount - 1);
            return Mathf.CeilToInt(rayPerFrame / size);
        }
    }
}
