using System;
using System.Threading;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Streams one model into the scene under this GameObject: on Start it creates the model,
    /// gives it this transform and the main camera, and starts loading; on destroy it discards it.
    /// </summary>
    public class StreamControllerImplementation : MonoBehaviour
    {
        /// <summary>
        /// Bounding-box-only partitions: when used, distances near a node are measured to its
        /// finer partition boxes, from leafDistanceThreshold on.
        /// </summary>
        [Serializable]
        public struct BoundingBoxOnlyConfig
        {
            public bool useBboxOnlyPartitions;
            public float leafDistanceThreshold;
        }

        /// <summary>The model's address: a URL, a file path or a streaming-assets path.</summary>
        public string modelAddress;
        /// <summary>The hash the model file was written for; a file written without a stored key is not checked.</summary>
        public string hashCode;
        public Material material;
        public Material transparentMaterial;
        public MaterialFlags materialFlags = new MaterialFlags();
        public StreamingModelRuntimeOptions runtimeOptions = new StreamingModelRuntimeOptions();
        public AnimationControl animationControl = new AnimationControl();

        public int layer;
        public bool occlusionCulling;
        public BoundingBoxOnlyConfig boundingBoxOnlyConfig = new BoundingBoxOnlyConfig { leafDistanceThreshold = 10f };
        public LayerMask occlusionMask;

        /// <summary>Handed to the model before it starts loading.</summary>
        public Action OnLoadSuccess;
        public Action<Exception> OnLoadFail;

        public ModelImplementation Model { get; private set; }

        private void Start()
        {
            Model = new ModelImplementation(modelAddress, hashCode, material, transparentMaterial, materialFlags, runtimeOptions, animationControl, CancellationToken.None);
            Model.ModelLayer = layer;
            Model.UseOcclusionCulling = occlusionCulling;
            Model.OcclusionConfig = boundingBoxOnlyConfig;
            Model.OcclusionCullingMask = occlusionMask;
            Model.OnLoadSuccess = OnLoadSuccess;
            Model.OnLoadFail = OnLoadFail;
            Model.GeometryTransform = transform;
            Model.ViewerCamera = Camera.main;
            Model.StartInitialize(CancellationToken.None);
        }

        private void OnDestroy()
        {
            Model?.Discard();
        }
    }
}
