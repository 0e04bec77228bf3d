using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using Valsafen;
using ModelFormat;
using Strings;

namespace App.Materials
{
    // Cachable complete mesh
    internal class LoadedMesh
    {
        internal Mesh Mesh;
        internal XrgcMaterial Material;
    }

    // Read through Cache or download and decode to complete mesh
    internal class MeshLoader : AsyncResourceLoader<LoadedMesh>
    {
        private readonly ResourceHandle _Store;
        private readonly string _FileName;
        private uint _Revision;

        private BoundingBox _Bounds;
        private Matrix4x4[] _InstanceMatrices;
        private Mesh _Mesh;

        internal ResourceHandle Release() => _Store;
        internal string GetAssetPath() => _FileName;
        internal uint GetRevision() => _Revision;
        private void SetRevision(uint revision) => _Revision = revision;

        internal MeshLoader(string fileName, ResourceHandle store)
        {
            _FileName = fileName;
            _Store = store;
        }

        ~MeshLoader()
        {
        }

        internal void SetBounds(BoundingBox value)
        {
            _Bounds = value;
        }
        /// <summary>
        /// Bounds and instance matrices are read by LoadAsync, so they must be set before loading
        /// starts.
        /// </summary>
        internal void SetInstanceMatrices(Matrix4x4[] m)
        {
            _InstanceMatrices = m;
        }

        internal void UpdateRevision(uint revision)
        {
            SetRevision(revision);
        }

        protected override async Task<LoadedMesh> LoadAsync(LoadRequest task, CancellationToken cancellationToken)
        {
            var completeMesh = new LoadedMesh();
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Read file
                var bytes = await task.ReadAsync(Release(), GetAssetPath(), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Decode mesh data
                var decoded = await ModelLoader.LoadAsync(bytes, _Bounds, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Generate mesh
                _Mesh = MeshFactory.BuildMesh(decoded, _InstanceMatrices);
                // Counted as soon as it exists, so OnLastRelease's decrement always matches.
                if (_Mesh != null)
                {
                    GlobalMeshCount.Count++;
                }

                // Set
                completeMesh.Mesh = _Mesh;
                completeMesh.Material = decoded.Material;

                // Drops these references once the mesh is built, so the large decoded arrays are
                // not kept alive through decoded.
                decoded.Vertices = null;
                decoded.Normals = null;
                decoded.Triangles = null;
                decoded.UvChannels = null;
                decoded.Colors = null;
                decoded.BoneWeights = null;
                decoded.BlendShapes = null;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller instead of being logged as a load
                // failure by the general catch below.
                throw; // normal flow
            }
            catch (Exception ex)
            {
                // Other failures are logged and rethrown, so the load fails instead of giving a
                // LoadedMesh without a mesh.
                Debug.LogError(
                    string.Format(StringTable.Text637(), GetAssetPath(), ex));
                OnLastRelease();
                throw;
            }

            // A cancellation that arrives after the mesh was built destroys it here before
            // throwing, so the built mesh is not left alive with no owner.
            if (cancellationToken.IsCancellationRequested)
            {
                OnLastRelease();
                cancellationToken.ThrowIfCancellationRequested();
            }

            return completeMesh;
        }

        protected override void OnLastRelease()
        {
            if (_Mesh != null)
            {
                GlobalMeshCount.Count--;

                // Destroy is deferred to end of frame and is meant for play mode; in edit mode
                // DestroyImmediate is used.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_Mesh);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_Mesh);
                }

                _Mesh = null;
            }

            GC.SuppressFinalize(this);
        }
    }
}
