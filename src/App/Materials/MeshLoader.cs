/*
 * Loads one mesh for a resource view. LoadAsync reads the bytes through the load request using the
 * view and cache prefix, decodes them with the stored bounds, and builds a Unity Mesh with the
 * stored bind poses, returning it with the decoded material. The built mesh stays in a field so
 * OnLastRelease can destroy it and lower the global mesh counter. LoadAsync also calls
 * OnLastRelease itself when decoding fails or the load is cancelled at the end.
 */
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
        private readonly ResourceHandle _View;
        private readonly string _CachePrefix;
        /// <summary>
        /// VRAM usage is only stored and reported by this class; loading never reads it.
        /// </summary>
        private uint _VramUsage;

        private BoundingBox _Bounds;
        private Matrix4x4[] _Bindposes;
        /// <summary>
        /// Kept separately from the returned LoadedMesh so release can destroy it; it is set back
        /// to null afterwards, so a second OnLastRelease neither decrements the counter again nor
        /// destroys twice.
        /// </summary>
        private Mesh _Mesh;

        internal ResourceHandle GetView() => _View;
        internal string GetCachePrefix() => _CachePrefix;
        internal uint GetVramUsage() => _VramUsage;
        private void SetVramUsage(uint vramUsage) => _VramUsage = vramUsage;

        internal MeshLoader(string cachePrefix, ResourceHandle view)
        {
            _CachePrefix = cachePrefix;
            _View = view;
        }

        ~MeshLoader()
        {
        }

        internal void SetBounds(BoundingBox value)
        {
            _Bounds = value;
        }
        /// <summary>
        /// Bounds and bind poses are read by LoadAsync, so they must be set before loading
        /// starts.
        /// </summary>
        internal void SetBindposes(Matrix4x4[] bindposes)
        {
            _Bindposes = bindposes;
        }

        internal void UpdateVramUsage(uint vramUsage)
        {
            SetVramUsage(vramUsage);
        }

        protected override async Task<LoadedMesh> LoadAsync(LoadRequest request, CancellationToken cancellationToken)
        {
            var completeMesh = new LoadedMesh();
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Read file
                var bytes = await request.ReadAsync(GetView(), GetCachePrefix(), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Decode mesh data
                var decoded = await ModelLoader.LoadAsync(bytes, _Bounds, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Generate mesh
                _Mesh = MeshFactory.BuildMesh(decoded, _Bindposes);
                // Counted as soon as it exists, so OnLastRelease's decrement always matches.
                if (_Mesh != null)
                {
                    GlobalMeshCount.Count++;
                }

                // Set
                completeMesh.Mesh = _Mesh;
                completeMesh.Material = decoded.Material;

                // Drops the decoded arrays once the mesh has been built from them; the returned
                // LoadedMesh keeps only the mesh and the material.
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
                throw; // normal flow
            }
            catch (Exception ex)
            {
                // Other failures are logged and rethrown, so the load fails instead of giving a
                // LoadedMesh without a mesh.
                Debug.LogError(
                    string.Format(StringTable.Text637(), GetCachePrefix(), ex));
                // Releases any mesh already built before the failure, keeping the global count
                // balanced.
                OnLastRelease();
                throw;
            }

            // A cancellation that arrives after the last check still releases the built mesh
            // before throwing, so a cancelled load returns nothing and leaves no counted mesh
            // behind.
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

                // Destroy is deferred and meant for play mode; outside play mode, as in the
                // editor, DestroyImmediate is used instead.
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

            // Tells the runtime not to run this instance's finalizer once it has been released.
            GC.SuppressFinalize(this);
        }
    }
}
