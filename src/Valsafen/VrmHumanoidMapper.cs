/*
 * Produces a humanoid bone map and a Unity Avatar for a VRM model, either by handing off to a
 * UniVRM bridge or by collecting bones itself. Initialize asks the bridge registry first; when it
 * returns an initialized bridge, Animator, Avatar and GetBone forward to it, otherwise bones are
 * read from the VrmInstance. InitializeFromSkeleton skips the bridge and matches transform names
 * under a root against candidate names for each bone. CreateHumanoidAvatar must run after an
 * initializer: it turns the mapping and the hierarchy above the hips into a HumanDescription,
 * builds the Avatar and attaches it to an Animator on this GameObject. The avatar field belongs to
 * this component only when no bridge is in use, and OnDestroy and both initializers depend on
 * that.
 */
using System;
using System.Collections.Generic;
using Strings;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Maps VRM bones to Unity Humanoid Avatar
    /// Uses the UniVRM bridge when available, otherwise builds a HumanDescription
    /// </summary>
    public class VrmHumanoidMapper : MonoBehaviour
    {
        private VrmInstance vrmInstance;
        private Animator animator;
        private Avatar avatar;
        /// <summary>
        /// Filled by BuildBoneMappingManual or MapBonesByName. It stays null until an initializer
        /// runs, so GetBoneMapping returns an empty dictionary until then.
        /// </summary>
        private Dictionary<HumanBodyBones, Transform> boneMapping;
        /// <summary>
        /// Set only when the bridge reports IsInitialized. It decides where bones come from and
        /// whether OnDestroy may destroy the avatar.
        /// </summary>
        private bool isUsingUniVrm;
        /// <summary>
        /// A later InitializeFromSkeleton, or a failed Initialize, leaves this reference in place.
        /// Every forwarding check also requires isUsingUniVrm, so a stale bridge is not consulted.
        /// </summary>
        private IUniVrmHumanoidBridge univrmBridge;
        
        /// <summary>
        /// What counts as initialized depends on the path. The bridge path always sets true, the
        /// manual VRM path needs at least one bone, and the skeleton path needs at least 15.
        /// </summary>
        public bool IsInitialized { get; private set; }
        public bool IsUsingUniVrm => isUsingUniVrm;
        /// <summary>
        /// When the bridge is active this forwards live to the bridge's Animator, not to the field
        /// copy taken in Initialize.
        /// </summary>
        public Animator Animator => isUsingUniVrm && univrmBridge != null ? univrmBridge.Animator : animator;
        public Avatar Avatar => isUsingUniVrm && univrmBridge != null ? univrmBridge.Avatar : avatar;

        /// <summary>
        /// Initializes the humanoid mapper with a VrmInstance
        /// </summary>
        public void Initialize(VrmInstance vrmInstance)
        {
            this.vrmInstance = vrmInstance;
            // A new dictionary on every call stops bones from an earlier initialization from
            // lingering in the map.
            boneMapping = new Dictionary<HumanBodyBones, Transform>();
            // An earlier bridge's avatar belongs to that bridge, so it is dropped, not destroyed.
            if (isUsingUniVrm) avatar = null;
            isUsingUniVrm = false;

            // On this early exit the mapping stays empty and isUsingUniVrm stays false, so GetBone
            // returns null.
            if (this.vrmInstance == null || !this.vrmInstance.IsVrm)
            {
                IsInitialized = false;
                return;
            }

            // Try to use UniVRM if available
            univrmBridge = UniVrmBridgeRegistry.CreateHumanoidBridge(this.vrmInstance, this);

            // The registry may return null when no bridge exists, or a bridge that failed to set
            // up. Both cases fall through to the manual mapping.
            if (univrmBridge != null && univrmBridge.IsInitialized)
            {
                // The flag must be set before BuildBoneMappingManual so that it reads bones from
                // the bridge instead of the VrmInstance.
                isUsingUniVrm = true;
                animator = univrmBridge.Animator;
                avatar = univrmBridge.Avatar;
                BuildBoneMappingManual();
                // The bridge path counts as initialized even if the bridge exposes no bones,
                // because GetBone asks the bridge directly anyway.
                IsInitialized = true;
                return;
            }

            // Fallback: build mapping manually
            BuildBoneMappingManual();
            // The manual path accepts any non-empty mapping. A model that yields only Hips still
            // counts as initialized.
            IsInitialized = boneMapping.Count > 0;
        }

        /// <summary>
        /// Initializes the humanoid mapper directly from a GameObject containing VRM bones
        /// </summary>
        public void InitializeFromSkeleton(Transform root)
        {
            // This path never consults the UniVRM bridge, so it works on a bare skeleton with no
            // VRM metadata. An earlier bridge's avatar belongs to that bridge and is dropped.
            boneMapping = new Dictionary<HumanBodyBones, Transform>();
            if (isUsingUniVrm) avatar = null;
            isUsingUniVrm = false;
            
            // The true argument includes inactive children, so disabled bones can still be mapped.
            var allTransforms = root.GetComponentsInChildren<Transform>(true);
            var nameMap = new Dictionary<string, Transform>();
            foreach (var t in allTransforms)
            {
                if (t != null && !string.IsNullOrEmpty(t.name))
                {
                    // When several transforms share a name, the last one enumerated replaces the
                    // earlier ones.
                    nameMap[t.name] = t;
                }
            }

            // Only the 22 body bones that have candidate names can be mapped here. Fingers, eyes
            // and jaw are never found on this path.
            MapBonesByName(nameMap);
            
            // At least 15 of those 22 candidate bones must match, or CreateHumanoidAvatar will
            // refuse to build.
            IsInitialized = boneMapping.Count >= 15;
        }

        /// <summary>
        /// Creates a Humanoid Avatar from mapped bones
        /// When the UniVRM bridge is in use, reports whether its avatar is a valid humanoid
        /// </summary>
        public bool CreateHumanoidAvatar(string avatarName = "VrmAvatar")
        {
            // If using UniVRM, avatar is already available
            if (isUsingUniVrm && univrmBridge != null)
            {
                // Nothing is built here. The bridge's avatar is only checked for being both valid
                // and humanoid.
                return univrmBridge.Avatar != null && univrmBridge.Avatar.isValid && univrmBridge.Avatar.isHuman;
            }

            if (!IsInitialized || boneMapping.Count == 0)
            {
                return false;
            }

            var humanBones = new List<HumanBone>();
            var skeletonBones = new List<SkeletonBone>();

            // Get root bone (Hips)
            var hipsBone = GetBone(HumanBodyBones.Hips);
            // GetBone returns null when not initialized or when Hips was not matched. Without Hips
            // the walk that finds the root has no starting point.
            if (hipsBone == null)
            {
                return false;
            }

            // Find root transform (ancestor of Hips)
            var rootTransform = hipsBone;
            // The skeleton starts at this component's GameObject, where the animator goes, when it
            // is an ancestor of the hips; otherwise at the topmost ancestor.
            while (rootTransform.parent != null && rootTransform != transform)
            {
                // For example, with Hips under Armature under this object, the loop stops at this
                // object. If this object is not an ancestor, the loop climbs to the top of the
                // scene hierarchy.
                rootTransform = rootTransform.parent;
            }

            // Build skeleton bones from root
            BuildSkeletonBones(rootTransform, skeletonBones);

            // Build human bones from mapping
            foreach (var kvp in boneMapping)
            {
                // Unity's overloaded equality also treats a destroyed transform as null, so bones
                // destroyed since mapping are skipped.
                if (kvp.Value == null) continue;

                var humanBoneName = HumanBodyBonesToString(kvp.Key);
                // Keys without a Unity human bone name, which HumanBodyBonesToString returns as
                // null, are left out of the description.
                if (string.IsNullOrEmpty(humanBoneName)) continue;

                // Each HumanBone links a Unity bone name to a transform by its name. That name
                // must also appear in the skeleton array collected from the root.
                humanBones.Add(new HumanBone
                {
                    humanName = humanBoneName,
                    boneName = kvp.Value.name,
                    limit = new HumanLimit { useDefaultValues = true }
                });
            }

            // Create HumanDescription
            var description = new HumanDescription
            {
                human = humanBones.ToArray(),
                skeleton = skeletonBones.ToArray(),
                upperArmTwist = 0.5f,
                lowerArmTwist = 0.5f,
                upperLegTwist = 0.5f,
                lowerLegTwist = 0.5f,
                armStretch = 0.05f,
                legStretch = 0.05f,
                feetSpacing = 0f,
                hasTranslationDoF = false
            };

            // Build Avatar; one built by an earlier call is released before it is replaced.
            if (avatar != null)
            {
                // The bridge branch has already returned, and both initializers drop a bridge's
                // avatar, so the one destroyed here was built by an earlier call to this method.
                UnityEngine.Object.Destroy(avatar);
            }
            // The avatar is built against rootTransform's hierarchy, so its skeleton matches the
            // bones collected from that root.
            avatar = AvatarBuilder.BuildHumanAvatar(rootTransform.gameObject, description);
            avatar.name = avatarName;

            // On failure the invalid avatar stays in the field. It is released by the next call or
            // by OnDestroy.
            if (!avatar.isValid || !avatar.isHuman)
            {
                Debug.LogWarning("[VRM HUMANOID] Avatar creation failed or invalid");
                return false;
            }

            // Set up Animator
            animator = gameObject.GetComponent<Animator>();
            if (animator == null)
            {
                animator = gameObject.AddComponent<Animator>();
            }
            // The animator goes on this component's GameObject, the root the avatar was built on
            // when the hips lie under it.
            animator.avatar = avatar;

            return true;
        }

        /// <summary>
        /// Gets a mapped bone by HumanBodyBones
        /// </summary>
        public Transform GetBone(HumanBodyBones bone)
        {
            // With the bridge active, boneMapping is ignored and every lookup goes to the bridge.
            if (isUsingUniVrm && univrmBridge != null)
            {
                return univrmBridge.GetBone(bone);
            }

            if (!IsInitialized)
            {
                return null;
            }

            // The local variable named transform hides the component's own transform property
            // inside this expression.
            return boneMapping.TryGetValue(bone, out var transform) ? transform : null;
        }

        /// <summary>
        /// Gets all mapped bones
        /// </summary>
        public IReadOnlyDictionary<HumanBodyBones, Transform> GetBoneMapping()
        {
            // Callers get the live dictionary when one exists. It is null only before any
            // initializer has run.
            return boneMapping ?? new Dictionary<HumanBodyBones, Transform>();
        }

        private void OnDestroy()
        {
            // The bridge owns its avatar, so it is left alone here.
            if (isUsingUniVrm)
            {
                return;
            }

            // Only cleanup avatar if we created it manually
            if (avatar != null)
            {
                // Destroy cannot be used outside play mode, so edit-mode teardown uses
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(avatar);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(avatar);
                }
                avatar = null;
            }
        }

        #region Private Methods

        private void BuildBoneMappingManual()
        {
            // Get all HumanBodyBones
            foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
            {
                // LastBone marks the end of the enum and names no bone; asking for it would not
                // return a transform.
                if (bone == HumanBodyBones.LastBone) continue;

                // The source follows isUsingUniVrm, which Initialize sets before calling this.
                var transform = isUsingUniVrm ? univrmBridge.GetBone(bone) : vrmInstance.GetHumanBone(bone);
                if (transform != null)
                {
                    boneMapping[bone] = transform;
                }
            }
        }

        private void MapBonesByName(Dictionary<string, Transform> nameMap)
        {
            foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
            {
                if (bone == HumanBodyBones.LastBone) continue;

                // Check all possible name variations
                var possibleNames = GetPossibleBoneNames(bone);
                // GetPossibleBoneNames returns null for bones without candidates, and those bones
                // are skipped.
                if (possibleNames == null) continue;

                bool found = false;
                // Candidates are tried in array order and the first that matches any transform
                // wins. For a single candidate, the winner is the first matching entry the
                // dictionary enumerates.
                foreach (var possibleName in possibleNames)
                {
                    // Compare against the name with its prefix removed
                    foreach (var kvp in nameMap)
                    {
                        // For example, "J_Bip_C_Hips" cleans to "Hips" and matches the Hips
                        // candidate, and "hips" would match too because case is ignored. A
                        // transform already claimed by one bone can still be matched for another,
                        // since the candidate lists share entries.
                        if (string.Equals(CleanBoneName(kvp.Key), possibleName, StringComparison.OrdinalIgnoreCase))
                        {
                            boneMapping[bone] = kvp.Value;
                            found = true;
                            break;
                        }
                    }

                    if (found) break;
                }
            }
        }

        private static string CleanBoneName(string name)
        {
            // Remove common prefixes
            if (name.StartsWith("J_Bip_C_")) return name.Substring("J_Bip_C_".Length);
            if (name.StartsWith("J_Bip_L_")) return name.Substring("J_Bip_L_".Length);
            if (name.StartsWith("J_Bip_R_")) return name.Substring("J_Bip_R_".Length);
            return name;
        }

        private static string[] GetPossibleBoneNames(HumanBodyBones bone)
        {
            // The order within each array sets its matching priority. For the toe bones, a table
            // entry comes before "LeftToes" or "RightToes" and is tried first.
            return bone switch
            {
                HumanBodyBones.Hips => new[] { "Hips", StringTable.Text427() },
                HumanBodyBones.Spine => new[] { "Spine", StringTable.Text429() },
                HumanBodyBones.Chest => new[] { "Chest", StringTable.Text429(), StringTable.Text431() },
                HumanBodyBones.UpperChest => new[] { "UpperChest", StringTable.Text431(), StringTable.Text433() },
                HumanBodyBones.Neck => new[] { "Neck" },
                HumanBodyBones.Head => new[] { "Head" },
                HumanBodyBones.LeftShoulder => new[] { "LeftShoulder", StringTable.Text436(), StringTable.Text437() },
                HumanBodyBones.LeftUpperArm => new[] { "LeftUpperArm", StringTable.Text439(), StringTable.Text440(), StringTable.Text441(), StringTable.Text442() },
                HumanBodyBones.LeftLowerArm => new[] { "LeftLowerArm", StringTable.Text444(), StringTable.Text445(), StringTable.Text446(), StringTable.Text447() },
                HumanBodyBones.LeftHand => new[] { "LeftHand", StringTable.Text449(), StringTable.Text450() },
                HumanBodyBones.RightShoulder => new[] { "RightShoulder", StringTable.Text452(), StringTable.Text453() },
                HumanBodyBones.RightUpperArm => new[] { "RightUpperArm", StringTable.Text455(), StringTable.Text456(), StringTable.Text457(), StringTable.Text458() },
                HumanBodyBones.RightLowerArm => new[] { "RightLowerArm", StringTable.Text460(), StringTable.Text461(), StringTable.Text462(), StringTable.Text463() },
                HumanBodyBones.RightHand => new[] { "RightHand", StringTable.Text465(), StringTable.Text466() },
                HumanBodyBones.LeftUpperLeg => new[] { "LeftUpperLeg", StringTable.Text468(), StringTable.Text469(), StringTable.Text470() },
                HumanBodyBones.LeftLowerLeg => new[] { "LeftLowerLeg", StringTable.Text472(), StringTable.Text473(), StringTable.Text474() },
                HumanBodyBones.LeftFoot => new[] { "LeftFoot", StringTable.Text476(), StringTable.Text477() },
                HumanBodyBones.LeftToes => new[] { StringTable.Text478(), "LeftToes", StringTable.Text480() },
                HumanBodyBones.RightUpperLeg => new[] { "RightUpperLeg", StringTable.Text482(), StringTable.Text483(), StringTable.Text484() },
                HumanBodyBones.RightLowerLeg => new[] { "RightLowerLeg", StringTable.Text486(), StringTable.Text487(), StringTable.Text488() },
                HumanBodyBones.RightFoot => new[] { "RightFoot", StringTable.Text490(), StringTable.Text491() },
                HumanBodyBones.RightToes => new[] { StringTable.Text492(), "RightToes", StringTable.Text494() },
                _ => null
            };
        }

        /// <summary>
        /// Walks the hierarchy depth-first, starting with the root itself, and records each
        /// transform's local position, rotation and scale. The recursion is as deep as the
        /// hierarchy.
        /// </summary>
        private void BuildSkeletonBones(Transform root, List<SkeletonBone> skeletonBones)
        {
            // Add root bone
            skeletonBones.Add(new SkeletonBone
            {
                name = root.name,
                position = root.localPosition,
                rotation = root.localRotation,
                scale = root.localScale
            });

            // Recursively add children
            foreach (Transform child in root)
            {
                // Every descendant is included, not only mapped bones, so the skeleton array
                // describes the whole hierarchy under the root.
                BuildSkeletonBones(child, skeletonBones);
            }
        }

        private static string HumanBodyBonesToString(HumanBodyBones bone)
        {
            // The returned strings must match Unity's human bone names, which use spaces for
            // finger bones as shown below. Finger entries only take effect when the mapping came
            // from Initialize, because the skeleton path never maps fingers.
            return bone switch
            {
                HumanBodyBones.Hips => "Hips",
                HumanBodyBones.Spine => "Spine",
                HumanBodyBones.Chest => "Chest",
                HumanBodyBones.UpperChest => "UpperChest",
                HumanBodyBones.Neck => "Neck",
                HumanBodyBones.Head => "Head",
                HumanBodyBones.LeftShoulder => "LeftShoulder",
                HumanBodyBones.LeftUpperArm => "LeftUpperArm",
                HumanBodyBones.LeftLowerArm => "LeftLowerArm",
                HumanBodyBones.LeftHand => "LeftHand",
                HumanBodyBones.RightShoulder => "RightShoulder",
                HumanBodyBones.RightUpperArm => "RightUpperArm",
                HumanBodyBones.RightLowerArm => "RightLowerArm",
                HumanBodyBones.RightHand => "RightHand",
                HumanBodyBones.LeftUpperLeg => "LeftUpperLeg",
                HumanBodyBones.LeftLowerLeg => "LeftLowerLeg",
                HumanBodyBones.LeftFoot => "LeftFoot",
                HumanBodyBones.LeftToes => "LeftToes",
                HumanBodyBones.RightUpperLeg => "RightUpperLeg",
                HumanBodyBones.RightLowerLeg => "RightLowerLeg",
                HumanBodyBones.RightFoot => "RightFoot",
                HumanBodyBones.RightToes => "RightToes",
                HumanBodyBones.LeftEye => StringTable.Text495(),
                HumanBodyBones.RightEye => StringTable.Text496(),
                HumanBodyBones.Jaw => StringTable.Text497(),
                // Fingers
                HumanBodyBones.LeftThumbProximal => "Left Thumb Proximal",
                HumanBodyBones.LeftThumbIntermediate => "Left Thumb Intermediate",
                HumanBodyBones.LeftThumbDistal => "Left Thumb Distal",
                HumanBodyBones.LeftIndexProximal => "Left Index Proximal",
                HumanBodyBones.LeftIndexIntermediate => "Left Index Intermediate",
                HumanBodyBones.LeftIndexDistal => "Left Index Distal",
                HumanBodyBones.LeftMiddleProximal => "Left Middle Proximal",
                HumanBodyBones.LeftMiddleIntermediate => "Left Middle Intermediate",
                HumanBodyBones.LeftMiddleDistal => "Left Middle Distal",
                HumanBodyBones.LeftRingProximal => "Left Ring Proximal",
                HumanBodyBones.LeftRingIntermediate => "Left Ring Intermediate",
                HumanBodyBones.LeftRingDistal => "Left Ring Distal",
                HumanBodyBones.LeftLittleProximal => "Left Little Proximal",
                HumanBodyBones.LeftLittleIntermediate => "Left Little Intermediate",
                HumanBodyBones.LeftLittleDistal => "Left Little Distal",
                HumanBodyBones.RightThumbProximal => "Right Thumb Proximal",
                HumanBodyBones.RightThumbIntermediate => "Right Thumb Intermediate",
                HumanBodyBones.RightThumbDistal => "Right Thumb Distal",
                HumanBodyBones.RightIndexProximal => "Right Index Proximal",
                HumanBodyBones.RightIndexIntermediate => "Right Index Intermediate",
                HumanBodyBones.RightIndexDistal => "Right Index Distal",
                HumanBodyBones.RightMiddleProximal => "Right Middle Proximal",
                HumanBodyBones.RightMiddleIntermediate => "Right Middle Intermediate",
                HumanBodyBones.RightMiddleDistal => "Right Middle Distal",
                HumanBodyBones.RightRingProximal => "Right Ring Proximal",
                HumanBodyBones.RightRingIntermediate => "Right Ring Intermediate",
                HumanBodyBones.RightRingDistal => "Right Ring Distal",
                HumanBodyBones.RightLittleProximal => "Right Little Proximal",
                HumanBodyBones.RightLittleIntermediate => "Right Little Intermediate",
                HumanBodyBones.RightLittleDistal => "Right Little Distal",
                _ => null
            };
        }

        #endregion
    }
}
