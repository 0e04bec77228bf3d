/*
 * Loads and tracks one streamed model instance. StartInitialize starts a single shared background
 * load under a lock: it opens the data source, parses it into a node tree, records the root's
 * children and the tree size, loads render resources for the collected nodes, applies the model
 * settings to each, and then raises OnLoadSuccess or OnLoadFail. Every failure path releases the
 * data source, drops the root and clears the stored task, so a later StartInitialize can retry.
 * Discard cancels an in-flight load through a token linked into it and tears down the tree. A
 * camera change resets the state of every node before raising CameraChanged. Static helpers
 * download a collider and turn it into a Unity mesh.
 */
using App.Materials;
using ModelFormat;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

#nullable enable
namespace Valsafen
{
    // Represents a viewer model instance
    public class ModelImplementation
    {
        // Expose geometry transform as the parent of this model's geometry data
        public Transform? GeometryTransform
        {
            get => geometryTransform;
            set => geometryTransform = value;
        }
        private Transform? geometryTransform;

        // Camera to use when calculating distance priorities.
        public Camera? ViewerCamera
        {
            get => viewerCamera;
            set
            {
                // Only a real change triggers the reset and the event; assigning the same camera
                // again does nothing.
                if (viewerCamera != value)
                {
                    // The previous camera is kept before the field is overwritten so the handler
                    // can pass both old and new cameras on.
                    Camera? oldCam = viewerCamera; 
                    viewerCamera = value;
                    HandleCameraChanged(oldCam, value);
                }
            }
        }

        /// <summary>
        /// Raised after all node states have been reset, with the old camera first and the new
        /// camera second.
        /// </summary>
        public event Action<Camera?, Camera?>? CameraChanged;

        private Camera? viewerCamera;
        /// <summary>
        /// Stays at -1 until the first camera change, then holds Time.frameCount of the latest
        /// change.
        /// </summary>
        private int cameraChangedAtFrame = -1;

        public double Quality { get => quality; set => quality = value; }
        public double QualityPriority => runtimeOptions.qualityPriority;
        public bool IsInitialized
        {
            get => isInitialized;
            private set => isInitialized = value;
        }

        public bool IsDiscarded
        {
            get => isDiscarded;
            private set => isDiscarded = value;
        }

        public string? CachePrefix
        {
            get => cachePrefix;
            private set => cachePrefix = value;
        }

        private string? cachePrefix;
        private IDataSource? dataSource;

        public DebugSettings debugSettings;
        internal readonly Material? material;
        internal readonly Material? transparentMaterial;
        internal readonly MaterialFlags materialFlags;
        private readonly StreamingModelRuntimeOptions runtimeOptions;
        internal readonly AnimationControl? animationControl;
        /// <summary>
        /// Its token is linked into each initialization, so Discard can cancel a load in progress;
        /// Discard sets it to null.
        /// </summary>
        private CancellationTokenSource? discardModelSource = new CancellationTokenSource();
        /// <summary>
        /// Holds only the root's direct children from the last successful parse, not the whole
        /// tree; GetNodeCount reports this count.
        /// </summary>
        private readonly HashSet<StreamedNode> knownNodes = new HashSet<StreamedNode>();
        private double quality = 4;
        private Task? initializationTask;
        private bool isInitialized;
        private bool isDiscarded;
        public int ModelLayer;
        public bool UseOcclusionCulling;
        private StreamedNode? rootNode;
        public VrmInstance? VrmInstance { get => vrmInstance; }
        private VrmInstance? vrmInstance;
        public bool IsVrm => vrmInstance != null && vrmInstance.IsVrm;

        private BackgroundTasks.LoadedModel? renderData;

        internal BackgroundTasks.LoadedModel? GetRenderData()
        {
            return renderData;
        }

        internal HashSet<SkinnedMeshRenderer> GetSkinnedRenderers()
        {
            return knownSkinnedMeshRenderers;
        }

        private readonly HashSet<SkinnedMeshRenderer> knownSkinnedMeshRenderers = new();


        public bool IsInitializing
        {
            get
            {
                // Uses the same lock as StartInitialize and the failure paths that clear the task,
                // so the check never sees a half-updated field.
                lock (initializationTaskLock)
                {
                    // False again after a failed load, because the failure paths clear the task.
                    return initializationTask != null &&
                           !initializationTask.IsCompleted;
                }
            }
        }

        private object initializationTaskLock = new ();

        public StreamControllerImplementation.BoundingBoxOnlyConfig OcclusionConfig
        {
            get => occlusionConfig;
            set => occlusionConfig = value;
        }
        private StreamControllerImplementation.BoundingBoxOnlyConfig occlusionConfig;

        public LayerMask OcclusionCullingMask
        {
            get => occlusionCullingMask;
            set => occlusionCullingMask = value;
        }
        private LayerMask occlusionCullingMask;

        public ModelImplementation(
            string url,
            string? hashCode,
            Material? material,
            Material? transparentMaterial,
            MaterialFlags materialFlags,
            StreamingModelRuntimeOptions streamingModelRuntimeOptionsSettings,
            AnimationControl? animationControl,
            CancellationToken ownerCancellationToken)
        {
            // A null url throws here; whitespace is accepted but makes HasUrl return false.
            source = url ?? throw new ArgumentNullException(nameof(url));

            this.material = material;
            this.transparentMaterial = transparentMaterial;
            this.materialFlags = materialFlags;
            this.runtimeOptions = streamingModelRuntimeOptionsSettings ?? throw new ArgumentNullException(nameof(streamingModelRuntimeOptionsSettings));
            this.animationControl = animationControl;
            this.ownerCancellationToken = ownerCancellationToken;
            // A null hash is stored as an empty string, so GetCacheHash returns a non-null value
            // after construction.
            SetCacheHash(hashCode ?? string.Empty);
        }

        /// <summary>
        /// Takes an already opened data source and sets no url, materials or runtime options; those
        /// readonly fields stay null.
        /// </summary>
        internal ModelImplementation(IDataSource dataSource, string hashCode, string? cachePrefix, CancellationToken ownerCancellationToken)
        {
            this.dataSource = dataSource;
            this.CachePrefix = cachePrefix;
            this.ownerCancellationToken = ownerCancellationToken;
            SetCacheHash(hashCode ?? string.Empty);
        }

        internal Task StartInitialize(CancellationToken cancellationToken)
        {
            lock (initializationTaskLock)
            {
                // Repeated or concurrent calls share one load and get the same task; a failed load
                // clears it, so the next call starts a fresh attempt.
                if (initializationTask != null)
                {
                    return initializationTask;
                }

                initializationTask = InitializeModelAsync(cancellationToken);
                return initializationTask;
            }
        }

        // Starts the model's initialization
        private async Task InitializeModelAsync(CancellationToken cancellationToken)
        {
            // A discarded model never loads, and the returned task completes at once.
            if (IsDiscarded)
            {
                return;
            }

            try
            {
                using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(ownerCancellationToken, cancellationToken, discardModelSource.Token);
                CancellationToken actualCancellationToken = linkedSource.Token;

                dataSource = await StreamingAssetsLoader.OpenDataSourceAsync(source, actualCancellationToken);
                // The cache prefix given at construction is replaced by the opened data source's
                // ID.
                this.CachePrefix = dataSource.ID;

                BackgroundTasks.ModelData result = await BackgroundTasks.LoadFromDataSourceAsync(dataSource, this,
                    materialFlags, actualCancellationToken, false, false);

                // The data source is released and the task cleared so a later StartInitialize can
                // retry. An empty parse (missing or broken file, hash mismatch, unsupported
                // version) is reported through OnLoadFail; a cancellation is not.
                if (actualCancellationToken.IsCancellationRequested || result.RootNode == null)
                {
                    dataSource.CleanUp();
                    rootNode = null;

                    lock (initializationTaskLock)
                    {
                        initializationTask = null;
                    }

                    if (!actualCancellationToken.IsCancellationRequested)
                    {
                        OnLoadFail?.Invoke(new System.IO.InvalidDataException(source));
                    }
                    return;
                }

                // The root is assigned only after a non-empty, uncancelled parse.
                rootNode = result.RootNode;

                // Only models with VRM data get a VrmInstance and face render data; for other
                // models renderData keeps its earlier value.
                if (result.Vrm != null)
                {
                    vrmInstance = new VrmInstance(result.Vrm, result.Bones);
                    vrmInstance.Initialize();
                    this.renderData = result.FaceMeshResult;
                }


                // Cleared before refilling so that an earlier attempt leaves no stale children
                // behind.
                knownNodes.Clear();
                foreach (StreamedNode knownNode in rootNode.children)
                {
                    knownNodes.Add(knownNode);
                }

                // The node count of the whole tree becomes the cache version.
                SetCacheVersion((uint) BackgroundTasks.CountNodes(rootNode));

                List<StreamedNode> figureDistanceNodes = new();
                BackgroundTasks.CollectMatchingNodes(rootNode, figureDistanceNodes);

                List<NodeRef> nodeInfo = new();
                foreach (StreamedNode modelNode in figureDistanceNodes)
                {
                    // The LOD index comes from SelectLodLevel, and the part index is read from
                    // that same LOD level.
                    nodeInfo.Add(new NodeRef(modelNode,
                        modelNode.SelectLodLevel(),
                        modelNode.LodLevels[modelNode.SelectLodLevel()].GetSelectedPartIndex()));
                }

                List<RenderResources>? newModelNodes = null;
                try
                {
                    newModelNodes = await BackgroundTasks.LoadNodesAsync(nodeInfo, actualCancellationToken);
                }
                catch (Exception e)
                {
                    dataSource?.CleanUp();
                    rootNode?.Teardown();
                    rootNode = null;

                    lock (initializationTaskLock)
                    {
                        initializationTask = null;
                    }

                    // A node that fails to load fails the model; a cancellation is not reported.
                    if (!actualCancellationToken.IsCancellationRequested)
                    {
                        OnLoadFail?.Invoke(e);
                    }
                    return;
                }

                // When Discard runs during the node load, the resources already loaded are
                // disposed. IsInitialized stays false, neither callback fires, and the task is not
                // cleared, so StartInitialize keeps returning this completed task.
                if (IsDiscarded)
                {
                    if (newModelNodes != null)
                    {
                        foreach (RenderResources node in newModelNodes)
                        {
                            node.Dispose();
                        }
                    }

                    return;
                }

                foreach (RenderResources newModelNode in newModelNodes)
                {
                    ApplySettings(newModelNode, debugSettings);
                }

                // Set before the callback so a success handler already sees the model as
                // initialized.
                this.IsInitialized = true;
                OnLoadSuccess?.Invoke();
            }
            catch (Exception e)
            {
                // The opened data source and any built tree are released as on the other failure
                // paths. Clearing the task lets StartInitialize retry after an exception;
                // OnLoadFail receives the exception, including OperationCanceledException.
                dataSource?.CleanUp();
                rootNode?.Teardown();
                rootNode = null;

                lock (initializationTaskLock)
                {
                    initializationTask = null;
                }

                OnLoadFail?.Invoke(e);
            }
        }

        // Cancels any programmatic access to the model.
        // Cancels async download tasks.
        // Releases allocated memory.
        // Use this method if you want to get rid of this model instance.
        public void Discard()
        {
            // A second call does nothing.
            if (IsDiscarded)
            {
                return;
            }

            // Cancelling reaches the linked token inside a running initialization, which then
            // takes its cancellation path.
            discardModelSource?.Cancel();
            discardModelSource?.Dispose();
            discardModelSource = null;
            if (rootNode != null)
            {
                // The tree is torn down, but the reference is kept, so GetRootNode still returns
                // it.
                rootNode.Teardown();
            }

            IsDiscarded = true;
        }

        internal StreamedNode? GetRootNode()
        {
            return rootNode;
        }

        internal IDataSource? GetDataSource()
        {
            return dataSource;
        }

        internal void ApplySettings(RenderResources node, DebugSettings debugSettings)
        {
            // Settings are ignored once the model is discarded.
            if (IsDiscarded)
            {
                return;
            }
            // Passes the model-wide material flags, occlusion options, layer and animation
            // control, together with the given debug settings, to the node.
            node.sourceNode.Initialize(node, materialFlags, UseOcclusionCulling, ModelLayer, OcclusionConfig, animationControl, debugSettings);
        }

        // Downloads a collider and converts the 3DTC format into an actual Unity Mesh.
        // This will return an exception if the collider doesn't exist
        public static async Task<UnityEngine.Mesh> FetchColliderMesh(string url)
        {
            byte[] meshData = await DownloadCollider(url);
            BoundingBox boundingBox = new BoundingBox(0, 0, 0, 1, 1, 2);
            MeshData meshVertexData = await ModelLoader.LoadAsync(meshData, boundingBox, default);
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            // Above 65535 vertices a 16-bit index cannot address every vertex, so 32-bit indices
            // are chosen before the triangles are assigned. For example, 70000 vertices switch to
            // UInt32, while 65535 stay at the default.
            if (meshVertexData.Vertices != null && meshVertexData.Vertices.Length > 65535)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.vertices = meshVertexData.Vertices;
            mesh.triangles = meshVertexData.Triangles;
            return mesh;
        }

        // Downloads a collider as a 3DTC
        public static async Task<byte[]> DownloadCollider(string url)
        {
            using UnityWebRequest www = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET, new DownloadHandlerBuffer(), null);
            await www.SendWebRequest();
            // A request error is thrown with its message, so the loader never gets null data.
            if (www.error != null)
            {
                throw new System.Net.Http.HttpRequestException(www.error);
            }
            return www.downloadHandler.data;
        }

        internal bool HasUrl()
        {
            // A whitespace-only url counts as no url, and so does a model built from a data
            // source, which has no url.
            return !String.IsNullOrWhiteSpace(source);
        }

        internal string? GetCacheHash()
        {
            return cacheHash;
        }

        private void SetCacheHash(string value)
        {
            cacheHash = value;
        }

        internal uint GetCacheVersion()
        {
            return cacheVersion;
        }

        private void SetCacheVersion(uint value)
        {
            cacheVersion = value;
        }

        internal uint GetNodeCount()
        {
            // Counts the root's direct children recorded at load. A root with 3 children and 10
            // grandchildren gives 3, while the cache version reflects the whole tree.
            return (uint) knownNodes.Count;
        }

        // Returns a vector pointing from the model creator's localized origin to the viewer's position in local coordinates
        internal Vector3 GetViewerLocalPosition()
        {
            // Without a camera or a geometry parent, the local origin is returned.
            if (ViewerCamera == null || GeometryTransform == null)
            {
                return Vector3.zero;
            }

            try
            {
                Matrix4x4 worldToLocalSpace = GeometryTransform.worldToLocalMatrix;
                Vector3 viewerPosition = ViewerCamera.transform.position;
                // Maps the camera's world position into the geometry's local space. With the
                // geometry at (10,0,0), unrotated and unscaled, and the camera at (12,0,0), the
                // result is (2,0,0).
                return worldToLocalSpace.MultiplyPoint(viewerPosition);
            }
            catch (Exception e)
            {
                // Any error is logged and treated as the origin, so callers always get a vector.
                Debug.LogError("Failed to calculate origins shift: " + e.Message);
                return Vector3.zero;
            }
        }

        public Action? OnLoadSuccess { get => onLoadSuccess; set => onLoadSuccess = value; }
        public Action<Exception>? OnLoadFail { get => onLoadFail; set => onLoadFail = value; }
        private Action? onLoadSuccess;
        private Action<Exception>? onLoadFail;
        private readonly string source;
        private string? cacheHash;
        private uint cacheVersion;
        private readonly CancellationToken ownerCancellationToken;

        private void HandleCameraChanged(Camera? oldCamera, Camera? newCamera)
        {
            // Records the frame on which the change happened.
            cameraChangedAtFrame = Time.frameCount;
            // Nodes are reset before subscribers are told of the change.
            ResetNodeStates();
            CameraChanged?.Invoke(oldCamera, newCamera);
        }

        private void ResetNodeStates()
        {
            if (rootNode != null)
            {
                ResetNodeRecursive(rootNode);
            }

            // The known children are reset as well, which still reaches them when rootNode is
            // null; a child still in the tree is reset twice.
            if (knownNodes != null)
            {
                foreach (StreamedNode node in knownNodes)
                {
                    if (node != null)
                    {
                        node.ResetState();
                    }
                }
            }
        }

        private void ResetNodeRecursive(StreamedNode? node)
        {
            if (node == null)
            {
                return;
            }

            // A node is reset before its children, and the recursion goes as deep as the tree.
            node.ResetState();
            if (node.children != null && node.children.Count > 0)
            {
                foreach (StreamedNode child in node.children)
                {
                    ResetNodeRecursive(child);
                }
            }
        }
    }
}
