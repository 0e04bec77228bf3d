using System;
using UnityEngine;

#nullable enable
namespace App.Materials
{
    internal class RenderResources : IDisposable
    {
        public StreamedNode sourceNode;
        public int lod;
        public ReferenceHandle<LoadedMesh>? meshes;
        public ReferenceHandle<Material>? materials;
        public ReferenceHandle<Matrix4x4[]>? instanceMatrices;
        public Valsafen.XrgcMaterial? shaderMaterial;
        
        /// <summary>
        /// Finalizer only warns. It never frees the handles, because they must be released
        /// explicitly through Dispose.
        /// </summary>
        ~RenderResources() {
            if (meshes != null || materials != null)
            {
                Debug.LogWarning("Seems like the resource wasn't cleaned up properly as it wasn't destroyed explicitly");
            }
        }
        
        /// <summary>
        /// Safe to call more than once for meshes and materials, which are nulled.
        /// instanceMatrices is disposed but not nulled, so a second call disposes it again.
        /// </summary>
        public void Dispose() {
            materials?.Dispose();
            meshes?.Dispose();
            instanceMatrices?.Dispose();
            
            materials = null;
            meshes = null;
            GC.SuppressFinalize(this);
        }

        public MaterialTextures CreateMaterialTextures() {
            return new MaterialTextures();
        }
    }
    
}
