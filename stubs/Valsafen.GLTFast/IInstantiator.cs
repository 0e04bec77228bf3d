// Stand-in for glTFast's IInstantiator: the calls the importer makes while it builds a scene, in the
// shape the project's GltfInstantiator implements. Written from its callers; not glTFast's code.
using Unity.Collections;
using UnityEngine;

namespace Valsafen.GLTFast
{
    /// <summary>
    /// InstantiateSceneAsync calls BeginScene, then CreateNode and SetNodeName for every node of the
    /// scene (parents before children), then AddPrimitive for every node with a mesh (all nodes
    /// exist by then, so joints resolve), then AddAnimation, then EndScene. Transforms are handed on
    /// as the document gives them (glTF's right-handed axes); mesh data is already mirrored on X.
    /// </summary>
    public interface IInstantiator
    {
        void BeginScene(string name, uint[] rootNodeIndices);

        void EndScene(uint[] rootNodeIndices);

        void AddAnimation(AnimationClip[] animationClips);

        void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale);

        void SetNodeName(uint nodeIndex, string name);

        void AddPrimitive(uint nodeIndex, string meshName, MeshResult meshResult, uint[] joints = null, uint? rootJoint = null, float[] morphTargetWeights = null, int meshNumeration = 0);

        void AddPrimitiveInstanced(uint nodeIndex, string meshName, MeshResult meshResult, uint instanceCount, NativeArray<Vector3>? positions, NativeArray<Quaternion>? rotations, NativeArray<Vector3>? scales, int meshNumeration = 0);

        void AddCamera(uint nodeIndex, uint cameraIndex);

        void AddLightPunctual(uint nodeIndex, uint lightIndex);
    }

    /// <summary>
    /// One glTF mesh as a Unity mesh: each primitive is a sub-mesh, and materialIndices gives the
    /// glTF material of each sub-mesh (-1 for none).
    /// </summary>
    public class MeshResult
    {
        public Mesh mesh;
        public int[] materialIndices;

        public MeshResult(Mesh mesh, int[] materialIndices)
        {
            this.mesh = mesh;
            this.materialIndices = materialIndices;
        }
    }
}
