using System.Collections.Generic;
using UnityEngine;

namespace App.Materials
{
    /// <summary>
    /// The skeleton and animation imported from a model's glTF part: every node transform, the
    /// bones, root bone and bind poses of each skin, the legacy Animation component, and the
    /// nodes that a weights (morph) animation channel targets.
    /// </summary>
    internal class AnimationData
    {
        /// <summary>Per skin, the bind pose of each joint, mirrored on X like the skeleton.</summary>
        public List<Matrix4x4[]> bindposes;
        /// <summary>Per skin, the transform of each joint.</summary>
        public List<Transform[]> bones;
        /// <summary>Per skin, its skeleton root, or null.</summary>
        public List<Transform> rootBones;
        /// <summary>Every glTF node's transform, by node index.</summary>
        public Transform[] allBones;
        public Animation animationComponent;
        /// <summary>Node indices targeted by a weights channel.</summary>
        public HashSet<int> morphProxyNodes;
    }
}
