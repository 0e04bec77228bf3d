// Stand-in for the UniVRM add-on: its VRMA animation bridge, which plays a .vrma on the avatar as a legacy clip. Not the add-on's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;
using Valsafen;
using Valsafen.GLTFast;
using Animation = UnityEngine.Animation;
using AnimationClip = UnityEngine.AnimationClip;

namespace UniVrmAddon
{
    /// <summary>
    /// Reads a .vrma (a glTF binary with VRMC_vrm_animation) with SharpGLTF and plays its first
    /// animation as a legacy clip on the owner's Animation component. Each of its humanoid bones is
    /// found on the avatar under the name the file gives: a rotation key is taken relative to the
    /// VRMA node's rest and put on the avatar bone's rest rotation; a translation key (VRMA moves the
    /// hips alone) becomes an offset from the bone's rest position. Keys are mirrored on X into
    /// Unity's handedness as the glTF importer mirrors them. Bones that are not below the owner's
    /// GameObject are not animated.
    /// </summary>
    public sealed class VrmaAnimationBridge : IUniVrmAnimationBridge
    {
        private const string Extension = "VRMC_vrm_animation";
        private const string StateName = nameof(VrmaAnimationBridge);

        private readonly VrmInstance vrmInstance;
        private readonly Animation animation;
        private readonly Dictionary<Transform, Vector3> restPositions = new Dictionary<Transform, Vector3>();
        private AnimationClip clip;
        private bool loop = true;
        private bool paused;
        private float speed = 1f;
        private float blendWeight = 1f;

        public VrmaAnimationBridge(VrmInstance vrmInstance, MonoBehaviour owner)
        {
            this.vrmInstance = vrmInstance;
            IsInitialized = vrmInstance != null && vrmInstance.IsVrm;
            if (!IsInitialized)
            {
                return;
            }
            animation = owner.GetComponent<Animation>();
            if (animation == null)
            {
                animation = owner.gameObject.AddComponent<Animation>();
            }
            foreach (Transform bone in vrmInstance.GetAllHumanBones().Values)
            {
                restPositions[bone] = bone.localPosition;
            }
        }

        public bool IsInitialized { get; }

        public bool IsLoaded => clip != null;

        // The loaded clip's state on the owner's Animation, or null.
        private AnimationState State => clip != null ? animation[StateName] : null;

        public float GetDuration()
        {
            return clip != null ? clip.length : 0f;
        }

        /// <summary>
        /// False for bytes that are no glTF binary and for a glTF without VRMC_vrm_animation.
        /// </summary>
        public Task<bool> LoadFromBytesAsync(byte[] vrmaBytes, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            Unload();
            if (!IsInitialized || vrmaBytes == null)
            {
                return Task.FromResult(false);
            }
            ModelRoot model;
            string json = null;
            try
            {
                var settings = new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip, JsonPreprocessor = text => json = text };
                model = ModelRoot.ParseGLB(new ArraySegment<byte>(vrmaBytes), settings);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                if (!document.RootElement.TryGetProperty("extensions", out JsonElement extensions)
                    || !extensions.TryGetProperty(Extension, out JsonElement vrma))
                {
                    return Task.FromResult(false);
                }
                clip = new AnimationClip { name = StateName, legacy = true };
                if (vrma.TryGetProperty("humanoid", out JsonElement humanoid) && humanoid.TryGetProperty("humanBones", out JsonElement humanBones))
                {
                    AddCurves(model, humanBones);
                }
            }
            animation.AddClip(clip, StateName);
            ApplySettings();
            return Task.FromResult(true);
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            paused = false;
            ApplySettings();
            animation.Play(StateName);
        }

        public void Stop()
        {
            paused = false;
            AnimationState state = State;
            if (state != null)
            {
                state.enabled = false;
                state.time = 0f;
            }
        }

        public void Pause()
        {
            paused = true;
            ApplySettings();
        }

        public void Resume()
        {
            paused = false;
            ApplySettings();
        }

        public void SetLoop(bool loop)
        {
            this.loop = loop;
            ApplySettings();
        }

        public void SetSpeed(float speed)
        {
            this.speed = speed;
            ApplySettings();
        }

        public void SetBlendWeight(float weight)
        {
            blendWeight = weight;
            ApplySettings();
        }

        public void Unload()
        {
            Stop();
            if (clip != null)
            {
                animation.RemoveClip(clip);
                UnityEngine.Object.Destroy(clip);
                clip = null;
            }
        }

        private void ApplySettings()
        {
            AnimationState state = State;
            if (state != null)
            {
                state.wrapMode = loop ? WrapMode.Loop : WrapMode.Once;
                state.speed = paused ? 0f : speed;
                state.weight = blendWeight;
            }
        }

        private void AddCurves(ModelRoot model, JsonElement humanBones)
        {
            var bones = new Dictionary<int, Transform>();
            foreach (JsonProperty humanBone in humanBones.EnumerateObject())
            {
                Transform bone = vrmInstance.GetHumanBone(humanBone.Name);
                if (bone != null && humanBone.Value.TryGetProperty("node", out JsonElement node))
                {
                    bones[node.GetInt32()] = bone;
                }
            }
            foreach (AnimationChannel channel in model.LogicalAnimations.Take(1).SelectMany(a => a.Channels))
            {
                if (channel.TargetNode == null || !bones.TryGetValue(channel.TargetNode.LogicalIndex, out Transform bone))
                {
                    continue;
                }
                string path = PathFrom(animation.transform, bone);
                if (path == null)
                {
                    continue;
                }
                var rest = channel.TargetNode.LocalTransform;
                if (channel.TargetNodePath == PropertyPath.rotation)
                {
                    Quaternion boneRest = vrmInstance.GetInitialLocalRotation(bone);
                    var retarget = new System.Numerics.Quaternion(boneRest.x, boneRest.y, boneRest.z, boneRest.w)
                        * System.Numerics.Quaternion.Inverse(AnimationBuilder.Mirror(rest.Rotation));
                    AnimationBuilder.AddRotationCurves(clip, path, channel.GetRotationSampler(), q => retarget * AnimationBuilder.Mirror(q));
                }
                else if (channel.TargetNodePath == PropertyPath.translation && restPositions.TryGetValue(bone, out Vector3 position))
                {
                    var offset = new System.Numerics.Vector3(position.x, position.y, position.z) - AnimationBuilder.Mirror(rest.Translation);
                    AnimationBuilder.AddVectorCurves(clip, path, "localPosition", channel.GetTranslationSampler(), v => AnimationBuilder.Mirror(v) + offset);
                }
            }
        }

        // The names from root down to bone, or null when bone is not below root.
        private static string PathFrom(Transform root, Transform bone)
        {
            string path = bone.name;
            for (Transform parent = bone.parent; parent != root; parent = parent.parent)
            {
                if (parent == null)
                {
                    return null;
                }
                path = parent.name + "/" + path;
            }
            return path;
        }
    }
}
