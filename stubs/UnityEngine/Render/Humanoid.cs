// Stand-in for the Unity engine: humanoid avatars (Animator, Avatar, AvatarBuilder,
// HumanDescription, HumanBone, HumanLimit, SkeletonBone, HumanBodyBones). BuildHumanAvatar checks
// the description as Unity would (bones found, used once, in hierarchy order, required bones
// present); nothing is retargeted. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54,
        LastBone = 55
    }

    /// <summary>
    /// Holds only useDefaultValues here, unlike Unity's HumanLimit, which also carries min, max,
    /// center and axisLength.
    /// </summary>
    public struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
    }

    public struct HumanBone
    {
        public string boneName { get; set; }

        public string humanName { get; set; }

        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist;
        public float lowerArmTwist;
        public float upperLegTwist;
        public float lowerLegTwist;
        public float armStretch;
        public float legStretch;
        public float feetSpacing;
        public bool hasTranslationDoF;
    }

    public sealed class Avatar : Object
    {
        internal Avatar()
        {
            name = string.Empty;
        }

        public bool isValid { get; internal set; }

        public bool isHuman { get; internal set; }

        internal Dictionary<HumanBodyBones, Transform> humanBones { get; } = new Dictionary<HumanBodyBones, Transform>();
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }

        public bool isHuman
        {
            get { return avatar != null && avatar.isHuman; }
        }
    }

    public static class AvatarBuilder
    {
        private static readonly HumanBodyBones[] Required =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot
        };

        /// <summary>
        /// Always gives an avatar. It is valid when every named bone is found under go, no human
        /// name or transform is used twice, each bone lies under its mapped human parent, and the
        /// required bones are present. Human names Unity does not know are skipped.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            if (go == null)
            {
                throw new ArgumentNullException(nameof(go));
            }
            // Only the human array is read: the skeleton poses and the twist, stretch, feet
            // spacing and translation settings are ignored, unlike Unity, which uses the skeleton
            // to set up the avatar.
            var avatar = new Avatar();
            bool valid = true;
            var used = new HashSet<Transform>();
            if (humanDescription.human != null)
            {
                foreach (HumanBone bone in humanDescription.human)
                {
                    if (!TryParseHumanName(bone.humanName, out HumanBodyBones human))
                    {
                        continue;
                    }
                    Transform transform = FindByName(go.transform, bone.boneName);
                    if (transform == null || avatar.humanBones.ContainsKey(human) || !used.Add(transform))
                    {
                        valid = false;
                        continue;
                    }
                    avatar.humanBones[human] = transform;
                }
            }
            foreach (var pair in avatar.humanBones)
            {
                HumanBodyBones parent = Parent(pair.Key);
                while (parent != HumanBodyBones.LastBone && !avatar.humanBones.ContainsKey(parent))
                {
                    parent = Parent(parent);
                }
                if (parent != HumanBodyBones.LastBone && !IsStrictDescendant(pair.Value, avatar.humanBones[parent]))
                {
                    valid = false;
                }
            }
            bool isHuman = avatar.humanBones.Count > 0;
            if (isHuman)
            {
                foreach (HumanBodyBones bone in Required)
                {
                    if (!avatar.humanBones.ContainsKey(bone))
                    {
                        valid = false;
                    }
                }
            }
            avatar.isValid = valid;
            avatar.isHuman = valid && isHuman;
            return avatar;
        }

        /// <summary>
        /// Unity's human names, with or without their spaces ("Left Thumb Proximal").
        /// </summary>
        private static bool TryParseHumanName(string humanName, out HumanBodyBones bone)
        {
            bone = HumanBodyBones.LastBone;
            if (string.IsNullOrEmpty(humanName))
            {
                return false;
            }
            string compact = humanName.Replace(" ", string.Empty);
            foreach (HumanBodyBones value in Enum.GetValues(typeof(HumanBodyBones)))
            {
                if (value != HumanBodyBones.LastBone && value.ToString() == compact)
                {
                    bone = value;
                    return true;
                }
            }
            return false;
        }

        private static Transform FindByName(Transform root, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindByName(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static bool IsStrictDescendant(Transform child, Transform ancestor)
        {
            for (Transform t = child.parent; t != null; t = t.parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The human parent of a bone (LastBone for the hips).
        /// </summary>
        private static HumanBodyBones Parent(HumanBodyBones bone)
        {
            switch (bone)
            {
                case HumanBodyBones.Hips: return HumanBodyBones.LastBone;
                case HumanBodyBones.Spine: return HumanBodyBones.Hips;
                case HumanBodyBones.Chest: return HumanBodyBones.Spine;
                case HumanBodyBones.UpperChest: return HumanBodyBones.Chest;
                case HumanBodyBones.Neck: return HumanBodyBones.UpperChest;
                case HumanBodyBones.Head: return HumanBodyBones.Neck;
                case HumanBodyBones.LeftEye:
                case HumanBodyBones.RightEye:
                case HumanBodyBones.Jaw: return HumanBodyBones.Head;
                case HumanBodyBones.LeftShoulder:
                case HumanBodyBones.RightShoulder: return HumanBodyBones.UpperChest;
                case HumanBodyBones.LeftUpperArm: return HumanBodyBones.LeftShoulder;
                case HumanBodyBones.RightUpperArm: return HumanBodyBones.RightShoulder;
                case HumanBodyBones.LeftLowerArm: return HumanBodyBones.LeftUpperArm;
                case HumanBodyBones.RightLowerArm: return HumanBodyBones.RightUpperArm;
                case HumanBodyBones.LeftHand: return HumanBodyBones.LeftLowerArm;
                case HumanBodyBones.RightHand: return HumanBodyBones.RightLowerArm;
                case HumanBodyBones.LeftUpperLeg:
                case HumanBodyBones.RightUpperLeg: return HumanBodyBones.Hips;
                case HumanBodyBones.LeftLowerLeg: return HumanBodyBones.LeftUpperLeg;
                case HumanBodyBones.RightLowerLeg: return HumanBodyBones.RightUpperLeg;
                case HumanBodyBones.LeftFoot: return HumanBodyBones.LeftLowerLeg;
                case HumanBodyBones.RightFoot: return HumanBodyBones.RightLowerLeg;
                case HumanBodyBones.LeftToes: return HumanBodyBones.LeftFoot;
                case HumanBodyBones.RightToes: return HumanBodyBones.RightFoot;
            }
            // Fingers: each joint hangs from the one before it, the proximal from the hand.
            int index = (int)bone;
            if (index >= (int)HumanBodyBones.LeftThumbProximal && index <= (int)HumanBodyBones.RightLittleDistal)
            {
                int within = (index - (int)HumanBodyBones.LeftThumbProximal) % 3;
                if (within > 0)
                {
                    return (HumanBodyBones)(index - 1);
                }
                return index < (int)HumanBodyBones.RightThumbProximal ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand;
            }
            return HumanBodyBones.LastBone;
        }
    }
}
