// Stand-in for glTFast's legacy animation import: glTF animations to AnimationClips. Written from its
// callers and the glTF 2.0 specification; not glTFast's code.
using System;
using System.Linq;
using SharpGLTF.Schema2;
using UnityEngine;
using AnimationClip = UnityEngine.AnimationClip;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Valsafen.GLTFast
{
    /// <summary>
    /// One legacy clip per glTF animation. Curves are bound by the path of node names below the
    /// transform that the nodes are instantiated under, where the Animation component goes. Values
    /// are in the mirrored space the instantiator leaves the nodes in: translation x and rotation
    /// y and z change sign. Morph target weights animate "blendShape.NAME" of the node's
    /// SkinnedMeshRenderer, on Unity's 0-100 scale.
    /// </summary>
    internal static class AnimationBuilder
    {
        public static AnimationClip[] Build(ModelRoot model, string[] nodePaths)
        {
            var clips = new AnimationClip[model.LogicalAnimations.Count];
            for (int a = 0; a < clips.Length; a++)
            {
                var animation = model.LogicalAnimations[a];
                var clip = new AnimationClip();
                clip.name = string.IsNullOrEmpty(animation.Name) ? "Animation " + a : animation.Name;
                clip.legacy = true;
                foreach (var channel in animation.Channels)
                {
                    var node = channel.TargetNode;
                    if (node == null)
                    {
                        continue;
                    }
                    string path = nodePaths[node.LogicalIndex];
                    switch (channel.TargetNodePath)
                    {
                        case PropertyPath.translation:
                            AddVectorCurves(clip, path, "localPosition", channel.GetTranslationSampler(), Mirror);
                            break;
                        case PropertyPath.scale:
                            AddVectorCurves(clip, path, "localScale", channel.GetScaleSampler(), v => v);
                            break;
                        case PropertyPath.rotation:
                            AddRotationCurves(clip, path, channel.GetRotationSampler(), Mirror);
                            break;
                        case PropertyPath.weights:
                            AddWeightCurves(clip, path, node, channel.GetMorphSampler());
                            break;
                    }
                }
                clips[a] = clip;
            }
            return clips;
        }

        internal static Vector3 Mirror(Vector3 v) => new Vector3(-v.X, v.Y, v.Z);

        internal static Quaternion Mirror(Quaternion q) => new Quaternion(q.X, -q.Y, -q.Z, q.W);

        internal static void AddVectorCurves(AnimationClip clip, string path, string property, IAnimationSampler<Vector3> sampler, Func<Vector3, Vector3> convert)
        {
            var components = new Func<Vector3, float>[] { v => v.X, v => v.Y, v => v.Z };
            string[] suffixes = { ".x", ".y", ".z" };
            for (int c = 0; c < 3; c++)
            {
                var get = components[c];
                var curve = BuildCurve(sampler.InterpolationMode,
                    sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE ? null : sampler.GetLinearKeys().Select(k => (k.Key, get(convert(k.Value)))).ToArray(),
                    sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE ? sampler.GetCubicKeys().Select(k => (k.Key, get(convert(k.Value.TangentIn)), get(convert(k.Value.Value)), get(convert(k.Value.TangentOut)))).ToArray() : null);
                clip.SetCurve(path, typeof(Transform), property + suffixes[c], curve);
            }
        }

        internal static void AddRotationCurves(AnimationClip clip, string path, IAnimationSampler<Quaternion> sampler, Func<Quaternion, Quaternion> convert)
        {
            var components = new Func<Quaternion, float>[] { q => q.X, q => q.Y, q => q.Z, q => q.W };
            string[] properties = { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" };
            (float, Quaternion)[] linear = null;
            (float, Quaternion, Quaternion, Quaternion)[] cubic = null;
            if (sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE)
            {
                cubic = sampler.GetCubicKeys().Select(k => (k.Key, convert(k.Value.TangentIn), convert(k.Value.Value), convert(k.Value.TangentOut))).ToArray();
            }
            else
            {
                linear = sampler.GetLinearKeys().Select(k => (k.Key, convert(k.Value))).ToArray();
                // The curves are interpolated per component, so each key takes the sign nearer the
                // key before it (q and -q are the same rotation).
                for (int i = 1; i < linear.Length; i++)
                {
                    if (Quaternion.Dot(linear[i - 1].Item2, linear[i].Item2) < 0f)
                    {
                        linear[i].Item2 = Quaternion.Negate(linear[i].Item2);
                    }
                }
            }
            for (int c = 0; c < 4; c++)
            {
                var get = components[c];
                var curve = BuildCurve(sampler.InterpolationMode,
                    linear?.Select(k => (k.Item1, get(k.Item2))).ToArray(),
                    cubic?.Select(k => (k.Item1, get(k.Item2), get(k.Item3), get(k.Item4))).ToArray());
                clip.SetCurve(path, typeof(Transform), properties[c], curve);
            }
        }

        static void AddWeightCurves(AnimationClip clip, string path, Node node, IAnimationSampler<float[]> sampler)
        {
            if (node.Mesh == null)
            {
                return;
            }
            int targetCount = MeshBuilder.GetTargetCount(node.Mesh);
            string[] names = MeshBuilder.GetTargetNames(node.Mesh, targetCount);
            (float, float[])[] linear = null;
            (float, float[], float[], float[])[] cubic = null;
            if (sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE)
            {
                cubic = sampler.GetCubicKeys().Select(k => (k.Key, k.Value.TangentIn, k.Value.Value, k.Value.TangentOut)).ToArray();
            }
            else
            {
                linear = sampler.GetLinearKeys().Select(k => (k.Key, k.Value)).ToArray();
            }
            for (int t = 0; t < targetCount; t++)
            {
                int index = t;
                Func<float[], float> get = w => w != null && index < w.Length ? w[index] * 100f : 0f;
                var curve = BuildCurve(sampler.InterpolationMode,
                    linear?.Select(k => (k.Item1, get(k.Item2))).ToArray(),
                    cubic?.Select(k => (k.Item1, get(k.Item2), get(k.Item3), get(k.Item4))).ToArray());
                clip.SetCurve(path, typeof(SkinnedMeshRenderer), "blendShape." + names[t], curve);
            }
        }

        /// <summary>
        /// LINEAR keys get the slopes of their segments as tangents, so the Hermite curve between two
        /// keys is the straight line; STEP keys get infinite tangents (hold the value); CUBICSPLINE
        /// keys take the document's tangents, which are per second as Unity's are.
        /// </summary>
        static AnimationCurve BuildCurve(AnimationInterpolationMode mode, (float time, float value)[] linear, (float time, float inTangent, float value, float outTangent)[] cubic)
        {
            Keyframe[] keys;
            if (mode == AnimationInterpolationMode.CUBICSPLINE)
            {
                keys = cubic.Select(k => new Keyframe(k.time, k.value, k.inTangent, k.outTangent)).ToArray();
            }
            else
            {
                keys = new Keyframe[linear.Length];
                for (int i = 0; i < linear.Length; i++)
                {
                    float inTangent = 0f;
                    float outTangent = 0f;
                    if (mode == AnimationInterpolationMode.STEP)
                    {
                        inTangent = float.PositiveInfinity;
                        outTangent = float.PositiveInfinity;
                    }
                    else
                    {
                        if (i > 0)
                        {
                            inTangent = Slope(linear[i - 1], linear[i]);
                        }
                        if (i < linear.Length - 1)
                        {
                            outTangent = Slope(linear[i], linear[i + 1]);
                        }
                    }
                    keys[i] = new Keyframe(linear[i].time, linear[i].value, inTangent, outTangent);
                }
            }
            return new AnimationCurve(keys);
        }

        static float Slope((float time, float value) from, (float time, float value) to)
        {
            float dt = to.time - from.time;
            return dt > 0f ? (to.value - from.value) / dt : 0f;
        }
    }
}
