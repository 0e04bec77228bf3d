/*
 * Instantiates scene 0 of a loaded GLTFast import under a given root and returns the created node
 * transforms. Any partly created nodes are destroyed on an exception, an unsuccessful result or
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valsafen
{
    public static class Gltf
    {
        public static async Task<Transform[]> InstantiateNodes(GLTFast.GltfImport gltfFile, Transform root, CancellationToken ct, bool skeletonOnly = false)
        {
            var instantiator = new GltfInstantiator(root, gltfFile, skeletonOnly);
            bool success;
            try
            {
                success = await gltfFile.InstantiateSceneAsync(instantiator, 0, ct);
            }
            catch
            {
                instantiator.DestroyNodes();
                throw;
            }

            // A cancelled run returns null without logging, while an unsuccessful run that was not
            // cancelled also logs an error.
            if (!success || ct.IsCancellationRequested)
            {
                instantiator.DestroyNodes();
                if(!ct.IsCancellationRequested)
                    Debug.LogError("Gltf: Instantiation failed");

                return null;
            }

            return instantiator.NodeTransforms;
        }
    }
}
