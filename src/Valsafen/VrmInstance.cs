using System;
using System.Collections.Generic;
using UnityEngine;
using Strings;
using static Valsafen.VrmGltfParser;

namespace Valsafen
{
    /// <summary>
    /// VRM 1.0 metadata wrapper. Contains all VRM extension data parsed from the VRMC_vrm extension.
    /// </summary>
    public class VrmInstance
    {
        private readonly VrmData _vrmData;
        private readonly Transform[] _allBones;

        // Humanoid bone name to Transform lookup
        private Dictionary<string, Transform> _humanBones;
        // Node name to Transform fallback lookup (used when humanoid node indices exceed the bone array)
        private Dictionary<string, Transform> _nodeNameLookup;
        private bool _isInitialized;

        // glTF node index of an expression bind → SkinnedMeshRenderer hosting it.
        private readonly Dictionary<int, SkinnedMeshRenderer> _expressionSmrByGltfNode
            = new Dictionary<int, SkinnedMeshRenderer>();

        /// <summary>
        /// Whether this GameObject wraps a VRM avatar.
        /// </summary>
        public bool IsVrm => _vrmData != null;

        /// <summary>
        /// Whether initialization (humanoid bone lookup) has been completed.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// VRM specification version. e.g. "1.0"
        /// </summary>
        public string SpecVersion => _vrmData?.specVersion;

        /// <summary>
        /// VRM source version. e.g. "1.0"
        /// </summary>
        public string SourceVersion => _vrmData?.sourceVersion;

        /// <summary>
        /// Processing warnings encountered during GLTF -> VRM conversion.
        /// </summary>
        public string[] Warnings => _vrmData?.warnings;

        /// <summary>
        /// Humanoid bone mapping data. Maps VRM humanoid bone names to glTF node indices.
        /// </summary>
        public VrmHumanoid Humanoid => _vrmData?.humanoid;

        /// <summary>
        /// Facial expression / blend shape / material control data.
        /// </summary>
        public VrmExpressions Expressions => _vrmData?.expressions;

        /// <summary>
        /// Eye gaze control data.
        /// </summary>
        public VrmLookAt LookAt => _vrmData?.lookAt;

        /// <summary>
        /// VRM metadata (title, author, license, thumbnail, etc.).
        /// </summary>
        public VrmMeta Meta => _vrmData?.meta;

        /// <summary>
        /// Spring bone physics data (hair, skirts, pendants, etc.).
        /// </summary>
        public VrmSpringBone SpringBone => _vrmData?.springBone;

        /// <summary>
        /// Node constraint data (aim constraints, etc.).
        /// </summary>
        public VrmNodeConstraint[] NodeConstraints => _vrmData?.nodeConstraints;

        /// <summary>
        /// Settings per perspective and Mesh group for first-person view.
        /// </summary>
        public VrmFirstPerson FirstPerson => _vrmData?.firstPerson;

        /// <summary>
        /// Eye level offset from the head bone, as stored in the lookAt data.
        /// Returns Vector3.zero when lookAt data or the offset array is absent or malformed.
        /// </summary>
        public Vector3 LookAtOffset
        {
            get
            {
                // Fewer than three values is treated as absent, and any values after the third are
                // ignored.
                if (_vrmData?.lookAt?.offsetFromHeadBone == null ||
                    _vrmData.lookAt.offsetFromHeadBone.Length < 3)
                {
                    return Vector3.zero;
                }

                // Stored in glTF space; X is mirrored into Unity's, as the importer mirrors nodes.
                float[] offset = _vrmData.lookAt.offsetFromHeadBone;
                return new Vector3(-offset[0], offset[1], offset[2]);
            }
        }

        // Rest-pose local rotations per bone, captured when the instance is constructed.
        private readonly Dictionary<Transform, Quaternion> _initialLocalRotations;

        // Read-only view of the cached rest pose.
        public System.Collections.Generic.IReadOnlyDictionary<Transform, Quaternion> InitialLocalRotations
            => _initialLocalRotations;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vrmData">Parsed VRM extension data.</param>
        /// <param name="allBones">All bone Transforms in the model (including non-humanoid bones). Indexed by glTF node index.</param>
        public VrmInstance(VrmData vrmData, Transform[] allBones)
        {
            _vrmData = vrmData;
            _allBones = allBones;

            _isInitialized = false;

            _initialLocalRotations = new Dictionary<Transform, Quaternion>();

            // Snapshot each bone's current local rotation as the rest pose.
            if (allBones != null)
            {
                // The snapshot is taken here, not in Initialize, so it records the pose the bones
                // have when the instance is constructed. Any pose applied before that point
                // becomes the rest pose.
                foreach (Transform bone in allBones)
                {
                    if (bone != null)
                    {
                        // Keyed by Transform, so a Transform that appears twice in the array is
                        // stored once with its current rotation.
                        _initialLocalRotations[bone] = bone.localRotation;
                    }
                }
            }
        }

        /// <summary>
        /// Initialize the humanoid bone dictionary.
        /// </summary>
        public void Initialize()
        {
            // Repeat calls are ignored, so the bone dictionary is built once even if the bone
            // array changes later. Without VRM data the instance stays uninitialized and every
            // humanoid query returns null.
            if (_isInitialized || _vrmData == null)
                return;

            BuildHumanBoneDictionary();
            _isInitialized = true;
        }

        /// <summary>
        /// Retrieve the Transform corresponding to a humanoid bone name.
        /// </summary>
        /// <param name="boneName">VRM humanoid bone name.</param>
        /// <returns>Transform or null.</returns>
        public Transform GetHumanBone(string boneName)
        {
            // Lookups before Initialize return null rather than throwing.
            if (!_isInitialized || _humanBones == null)
                return null;

            if (_humanBones.TryGetValue(boneName, out var bone))
                return bone;

            return null;
        }

        /// <summary>
        /// Retrieve the Transform corresponding to a Unity humanoid bone.
        /// </summary>
        /// <param name="unityBone">Unity HumanBodyBones enum value.</param>
        /// <returns>Transform or null.</returns>
        public Transform GetHumanBone(HumanBodyBones unityBone)
        {
            string vrmBoneName = UnityBoneToVrmBoneName(unityBone);
            if (string.IsNullOrEmpty(vrmBoneName))
                return null;

            return GetHumanBone(vrmBoneName);
        }

        /// <summary>
        /// Retrieve a Transform by glTF node index.
        /// </summary>
        /// <param name="gltfNodeIndex">glTF node index.</param>
        /// <returns>Transform or null.</returns>
        public Transform GetBoneByGltfIndex(int gltfNodeIndex)
        {
            // Out-of-range and negative indices return null, and so does a null slot in the array.
            if (_allBones == null || gltfNodeIndex < 0 || gltfNodeIndex >= _allBones.Length)
                return null;

            return _allBones[gltfNodeIndex];
        }

        /// <summary>
        /// Registers the SMR that hosts the mesh a VRM expression's bind node points at.
        /// Negative node indices and null renderers are ignored.
        /// </summary>
        public void RegisterExpressionSmr(int vrmExpressionGltfNode, SkinnedMeshRenderer smr)
        {
            // A later registration for the same node replaces the earlier renderer.
            if (vrmExpressionGltfNode < 0 || smr == null) return;
            _expressionSmrByGltfNode[vrmExpressionGltfNode] = smr;
        }

        /// <summary>
        /// Looks up the SMR registered for a VRM expression's bind node, or null.
        /// </summary>
        public SkinnedMeshRenderer GetExpressionSmr(int vrmExpressionGltfNode)
        {
            return _expressionSmrByGltfNode.TryGetValue(vrmExpressionGltfNode, out var smr) ? smr : null;
        }

        /// <summary>
        /// Retrieve all humanoid bone Transforms.
        /// </summary>
        public IReadOnlyDictionary<string, Transform> GetAllHumanBones()
        {
            // A new empty dictionary is returned on every call before initialization. After it,
            // the live internal dictionary is returned, exposed through a read-only interface.
            if (!_isInitialized || _humanBones == null)
                return new Dictionary<string, Transform>();

            return _humanBones;
        }

        /// <summary>
        /// Head bone Transform.
        /// </summary>
        public Transform HeadBone => GetHumanBone(StringTable.Text278());

        /// <summary>
        /// Hips bone Transform.
        /// </summary>
        public Transform HipsBone => GetHumanBone(StringTable.Text279());

        /// <summary>
        /// Left eye bone Transform.
        /// </summary>
        public Transform LeftEyeBone => GetHumanBone(StringTable.Text280());

        /// <summary>
        /// Right eye bone Transform.
        /// </summary>
        public Transform RightEyeBone => GetHumanBone(StringTable.Text281());

        // -----------------------------------------------------------------------
        // Private implementation
        // -----------------------------------------------------------------------

        /// <summary>
        /// Retrieve the rest-pose local rotation captured at construction for a bone.
        /// Returns the live <c>transform.localRotation</c> if the bone is missing from the snapshot,
        /// and identity for a null transform.
        /// </summary>
        public Quaternion GetInitialLocalRotation(Transform transform)
        {
            if (transform == null)
            {
                return Quaternion.identity;
            }
            // A bone not in the snapshot falls back to its current live rotation, so the result
            // can differ between calls for such bones.
            if (_initialLocalRotations != null && _initialLocalRotations.TryGetValue(transform, out Quaternion rot))
            {
                return rot;
            }
            return transform.localRotation;
        }

        /// <summary>
        /// Build the humanoid bone Transform from VRM humanoid data.
        /// Fall back to node name matching when glTF node index lookup fails.
        /// </summary>
        private void BuildHumanBoneDictionary()
        {
            // Both dictionaries are replaced on every build, so an empty humanoid or bone set
            // leaves empty lookups rather than null, and GetHumanBone then returns null for every
            // name.
            _humanBones = new Dictionary<string, Transform>();
            _nodeNameLookup = new Dictionary<string, Transform>();

            if (_vrmData?.humanoid?.humanBones == null || _allBones == null || _allBones.Length == 0)
                return;

            // Use index lookup when every humanBone node index fits in the bone array;
            // otherwise fall back to node name matching.
            int maxNodeIndex = 0;
            // maxNodeIndex starts at 0, so negative indices never raise it; they are dropped later
            // by the range check in the index branch.
            foreach (var kvp in _vrmData.humanoid.humanBones)
            {
                if (kvp.Value.node > maxNodeIndex)
                    maxNodeIndex = kvp.Value.node;
            }

            // When any humanoid node index is at or past the end of the bone array, the whole
            // dictionary is built from names, not only the out-of-range bones. Example: 60 bones
            // and a largest index of 60 gives 60 <= 60, so every bone is matched by name,
            // including ones whose index would have fit.
            bool useNameFallback = _allBones.Length <= maxNodeIndex;

            if (useNameFallback)
            {
                BuildNodeNameLookup();
            }

            foreach (var kvp in _vrmData.humanoid.humanBones)
            {
                string boneName = kvp.Key;
                int nodeIndex = kvp.Value.node;

                Transform boneTransform = null;

                if (useNameFallback)
                {
                    // Index lookup not possible; find via node name
                    boneTransform = FindBoneByVrmName(boneName);
                }
                else
                {
                    // Normal index lookup
                    if (nodeIndex >= 0 && nodeIndex < _allBones.Length)
                    {
                        boneTransform = _allBones[nodeIndex];
                    }
                }

                // Bones that cannot be resolved are skipped, so the dictionary may hold fewer
                // entries than the humanoid data lists.
                if (boneTransform != null)
                {
                    _humanBones[boneName] = boneTransform;
                }
            }
        }

        /// <summary>
        /// Build Transform lookup by node name.
        /// </summary>
        private void BuildNodeNameLookup()
        {
            foreach (Transform bone in _allBones)
            {
                // Null and unnamed entries are skipped so they cannot take part in name matching.
                if (bone != null && !string.IsNullOrEmpty(bone.name))
                {
                    // Later bones overwrite earlier ones with the same name, so with duplicate
                    // node names the one at the highest index wins.
                    _nodeNameLookup[bone.name] = bone;
                }
            }
        }

        /// <summary>
        /// Find a bone Transform by VRM humanoid bone name via its mapped node name.
        /// </summary>
        private Transform FindBoneByVrmName(string vrmBoneName)
        {
            // Look up the mapped node name
            string matchedName = GetExactNodeName(vrmBoneName);
            if (matchedName != null && _nodeNameLookup.TryGetValue(matchedName, out var transform))
            {
                return transform;
            }

            return null;
        }

        /// <summary>
        /// Map a VRM humanoid bone name to the node name used by the name-based fallback.
        /// Returns null for bones without a mapping.
        /// </summary>
        private static string GetExactNodeName(string vrmBoneName)
        {
            // The comparisons are checked top to bottom and the first match wins; a name with no
            // entry returns null, and the bone is then treated as not found.
            if (vrmBoneName == StringTable.Text279()) return StringTable.Text332();
            if (vrmBoneName == StringTable.Text283()) return StringTable.Text333();
            if (vrmBoneName == StringTable.Text284()) return StringTable.Text334();
            if (vrmBoneName == StringTable.Text285()) return StringTable.Text335();
            if (vrmBoneName == StringTable.Text282()) return StringTable.Text336();
            if (vrmBoneName == StringTable.Text278()) return StringTable.Text337();
            if (vrmBoneName == StringTable.Text280()) return StringTable.Text338();
            if (vrmBoneName == StringTable.Text281()) return StringTable.Text339();
            if (vrmBoneName == StringTable.Text289()) return StringTable.Text340();
            if (vrmBoneName == StringTable.Text290()) return StringTable.Text341();
            if (vrmBoneName == StringTable.Text292()) return StringTable.Text342();
            if (vrmBoneName == StringTable.Text286()) return StringTable.Text343();
            if (vrmBoneName == StringTable.Text322()) return StringTable.Text359();
            if (vrmBoneName == StringTable.Text323()) return StringTable.Text360();
            if (vrmBoneName == StringTable.Text325()) return StringTable.Text361();
            if (vrmBoneName == StringTable.Text327()) return StringTable.Text362();
            if (vrmBoneName == StringTable.Text291()) return StringTable.Text378();
            if (vrmBoneName == StringTable.Text293()) return StringTable.Text379();
            if (vrmBoneName == StringTable.Text287()) return StringTable.Text380();
            if (vrmBoneName == StringTable.Text288()) return StringTable.Text381();
            if (vrmBoneName == StringTable.Text324()) return StringTable.Text382();
            if (vrmBoneName == StringTable.Text326()) return StringTable.Text383();
            if (vrmBoneName == StringTable.Text328()) return StringTable.Text384();
            if (vrmBoneName == StringTable.Text329()) return StringTable.Text385();
            if (vrmBoneName == StringTable.Text319()) return StringTable.Text356();
            if (vrmBoneName == StringTable.Text295()) return StringTable.Text357();
            if (vrmBoneName == StringTable.Text302()) return StringTable.Text358();
            if (vrmBoneName == StringTable.Text294()) return StringTable.Text344();
            if (vrmBoneName == StringTable.Text299()) return StringTable.Text345();
            if (vrmBoneName == StringTable.Text301()) return StringTable.Text346();
            if (vrmBoneName == StringTable.Text304()) return StringTable.Text347();
            if (vrmBoneName == StringTable.Text308()) return StringTable.Text348();
            if (vrmBoneName == StringTable.Text311()) return StringTable.Text349();
            if (vrmBoneName == StringTable.Text312()) return StringTable.Text350();
            if (vrmBoneName == StringTable.Text316()) return StringTable.Text351();
            if (vrmBoneName == StringTable.Text318()) return StringTable.Text352();
            if (vrmBoneName == StringTable.Text305()) return StringTable.Text353();
            if (vrmBoneName == StringTable.Text309()) return StringTable.Text354();
            if (vrmBoneName == StringTable.Text313()) return StringTable.Text355();
            if (vrmBoneName == StringTable.Text317()) return StringTable.Text375();
            if (vrmBoneName == StringTable.Text307()) return StringTable.Text376();
            if (vrmBoneName == StringTable.Text315()) return StringTable.Text377();
            if (vrmBoneName == StringTable.Text306()) return StringTable.Text363();
            if (vrmBoneName == StringTable.Text310()) return StringTable.Text364();
            if (vrmBoneName == StringTable.Text314()) return StringTable.Text365();
            if (vrmBoneName == StringTable.Text320()) return StringTable.Text366();
            if (vrmBoneName == StringTable.Text330()) return StringTable.Text367();
            if (vrmBoneName == StringTable.Text296()) return StringTable.Text368();
            if (vrmBoneName == StringTable.Text297()) return StringTable.Text369();
            if (vrmBoneName == StringTable.Text300()) return StringTable.Text370();
            if (vrmBoneName == StringTable.Text303()) return StringTable.Text371();
            if (vrmBoneName == StringTable.Text321()) return StringTable.Text372();
            if (vrmBoneName == StringTable.Text331()) return StringTable.Text373();
            if (vrmBoneName == StringTable.Text298()) return StringTable.Text374();
            return null;
        }

        /// <summary>
        /// Convert Unity's HumanBodyBones enum to the VRM bone name string.
        /// </summary>
        private static string UnityBoneToVrmBoneName(HumanBodyBones bone)
        {
            switch (bone)
            {
                case HumanBodyBones.Hips: return StringTable.Text279();
                case HumanBodyBones.Spine: return StringTable.Text283();
                case HumanBodyBones.Chest: return StringTable.Text284();
                case HumanBodyBones.UpperChest: return StringTable.Text285();
                case HumanBodyBones.Neck: return StringTable.Text282();
                case HumanBodyBones.Head: return StringTable.Text278();
                case HumanBodyBones.LeftEye: return StringTable.Text280();
                case HumanBodyBones.RightEye: return StringTable.Text281();
                // Jaw maps to a VRM name that has no entry in GetExactNodeName, so in
                // name-fallback mode it always resolves to null.
                case HumanBodyBones.Jaw: return StringTable.Text386();
                case HumanBodyBones.LeftShoulder: return StringTable.Text289();
                case HumanBodyBones.LeftUpperArm: return StringTable.Text290();
                case HumanBodyBones.LeftLowerArm: return StringTable.Text292();
                case HumanBodyBones.LeftHand: return StringTable.Text286();
                case HumanBodyBones.RightShoulder: return StringTable.Text322();
                case HumanBodyBones.RightUpperArm: return StringTable.Text323();
                case HumanBodyBones.RightLowerArm: return StringTable.Text325();
                case HumanBodyBones.RightHand: return StringTable.Text327();
                case HumanBodyBones.LeftUpperLeg: return StringTable.Text291();
                case HumanBodyBones.LeftLowerLeg: return StringTable.Text293();
                case HumanBodyBones.LeftFoot: return StringTable.Text287();
                case HumanBodyBones.LeftToes: return StringTable.Text288();
                case HumanBodyBones.RightUpperLeg: return StringTable.Text324();
                case HumanBodyBones.RightLowerLeg: return StringTable.Text326();
                case HumanBodyBones.RightFoot: return StringTable.Text328();
                case HumanBodyBones.RightToes: return StringTable.Text329();
                case HumanBodyBones.LeftThumbProximal: return StringTable.Text319();
                case HumanBodyBones.LeftThumbIntermediate: return StringTable.Text295();
                case HumanBodyBones.LeftThumbDistal: return StringTable.Text302();
                case HumanBodyBones.LeftIndexProximal: return StringTable.Text294();
                case HumanBodyBones.LeftIndexIntermediate: return StringTable.Text299();
                case HumanBodyBones.LeftIndexDistal: return StringTable.Text301();
                case HumanBodyBones.LeftMiddleProximal: return StringTable.Text304();
                case HumanBodyBones.LeftMiddleIntermediate: return StringTable.Text308();
                case HumanBodyBones.LeftMiddleDistal: return StringTable.Text311();
                case HumanBodyBones.LeftRingProximal: return StringTable.Text312();
                case HumanBodyBones.LeftRingIntermediate: return StringTable.Text316();
                case HumanBodyBones.LeftRingDistal: return StringTable.Text318();
                case HumanBodyBones.LeftLittleProximal: return StringTable.Text305();
                case HumanBodyBones.LeftLittleIntermediate: return StringTable.Text309();
                case HumanBodyBones.LeftLittleDistal: return StringTable.Text313();
                case HumanBodyBones.RightThumbProximal: return StringTable.Text317();
                case HumanBodyBones.RightThumbIntermediate: return StringTable.Text307();
                case HumanBodyBones.RightThumbDistal: return StringTable.Text315();
                case HumanBodyBones.RightIndexProximal: return StringTable.Text306();
                case HumanBodyBones.RightIndexIntermediate: return StringTable.Text310();
                case HumanBodyBones.RightIndexDistal: return StringTable.Text314();
                case HumanBodyBones.RightMiddleProximal: return StringTable.Text320();
                case HumanBodyBones.RightMiddleIntermediate: return StringTable.Text330();
                case HumanBodyBones.RightMiddleDistal: return StringTable.Text296();
                case HumanBodyBones.RightRingProximal: return StringTable.Text297();
                case HumanBodyBones.RightRingIntermediate: return StringTable.Text300();
                case HumanBodyBones.RightRingDistal: return StringTable.Text303();
                case HumanBodyBones.RightLittleProximal: return StringTable.Text321();
                case HumanBodyBones.RightLittleIntermediate: return StringTable.Text331();
                case HumanBodyBones.RightLittleDistal: return StringTable.Text298();
                // Unity bones without a VRM counterpart return null, and GetHumanBone then returns
                // null without a lookup.
                default: return null;
            }
        }
    }
}
