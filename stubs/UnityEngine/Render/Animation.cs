// Stand-in for the Unity engine: legacy animation (AnimationClip, Animation, AnimationState).
// Clips really evaluate their curves onto the target's transforms (found by path) and blend
// shapes; a playing Animation advances and samples each frame through EngineHost. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        internal sealed class CurveBinding
        {
            public string path;
            public Type type;
            public string propertyName;
            public AnimationCurve curve;
        }

        internal readonly List<CurveBinding> m_Bindings = new List<CurveBinding>();

        public AnimationClip()
        {
            name = string.Empty;
        }

        /// <summary>
        /// The value is only stored and nothing here reads it, so Animation plays a clip whatever
        /// its value; Unity's Animation component does not play clips that are not marked legacy.
        /// </summary>
        public bool legacy { get; set; }

        /// <summary>
        /// There is no setter here, so a clip's wrap mode never changes from its default value;
        /// Unity's AnimationClip.wrapMode can be set.
        /// </summary>
        public WrapMode wrapMode { get; }

        /// <summary>
        /// The time of the last key over all curves.
        /// </summary>
        public float length
        {
            get
            {
                float end = 0f;
                foreach (CurveBinding binding in m_Bindings)
                {
                    int count = binding.curve.length;
                    if (count > 0)
                    {
                        end = Math.Max(end, binding.curve[count - 1].time);
                    }
                }
                return end;
            }
        }

        /// <summary>
        /// Binds a curve to a property of the component of type `type` on the object at
        /// relativePath. A null curve removes the binding. Transform properties (localPosition,
        /// localRotation, localScale, localEulerAngles, also with Unity's m_ names, each with .x
        /// .y .z [.w]) and SkinnedMeshRenderer "blendShape.NAME" are applied when sampled.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? string.Empty;
            int index = m_Bindings.FindIndex(b => b.path == relativePath && b.type == type && b.propertyName == propertyName);
            if (curve == null)
            {
                if (index >= 0)
                {
                    m_Bindings.RemoveAt(index);
                }
                return;
            }
            var binding = new CurveBinding { path = relativePath, type = type, propertyName = propertyName, curve = curve };
            if (index >= 0)
            {
                m_Bindings[index] = binding;
            }
            else
            {
                m_Bindings.Add(binding);
            }
        }

        /// <summary>
        /// Poses the objects under go as the clip is at `time`.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null)
            {
                throw new ArgumentNullException(nameof(go));
            }
            AnimationSampler.Sample(go, new List<(AnimationClip, float, float)> { (this, time, 1f) });
        }
    }

    public sealed class AnimationState
    {
        internal float m_FadeTarget = -1f;
        internal float m_FadeSpeed;

        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public string name { get; set; }

        public AnimationClip clip { get; internal set; }

        public bool enabled { get; set; }

        public float time { get; set; }

        public float speed { get; set; } = 1f;

        public float weight { get; set; } = 1f;

        /// <summary>
        /// There is no setter here, so every state stays on layer 0, and Play and CrossFade treat
        /// all states as one layer; Unity's AnimationState.layer can be set.
        /// </summary>
        public int layer { get; }

        public WrapMode wrapMode { get; set; }

        public float length
        {
            get { return clip != null ? clip.length : 0f; }
        }
    }

    /// <summary>
    /// The legacy Animation component: named states over clips; Play, Stop and CrossFade; the
    /// playing states advance by Time.deltaTime each frame and pose the GameObject's hierarchy.
    /// </summary>
    public class Animation : Behaviour, IEnumerable
    {
        private static readonly List<Animation> s_Live = new List<Animation>();
        private readonly List<AnimationState> m_States = new List<AnimationState>();

        static Animation()
        {
            EngineHost.AnimationUpdate += UpdateAll;
        }

        public Animation()
        {
            lock (s_Live)
            {
                s_Live.Add(this);
            }
        }

        public AnimationClip clip { get; set; }

        /// <summary>
        /// There is no setter here, so this never changes from its default value; Unity's
        /// Animation.wrapMode can be set.
        /// </summary>
        public WrapMode wrapMode { get; }

        public bool isPlaying
        {
            get { return m_States.Exists(s => s.enabled); }
        }

        public AnimationState this[string name]
        {
            get { return m_States.Find(s => s.name == name); }
        }

        public IEnumerator GetEnumerator()
        {
            return new List<AnimationState>(m_States).GetEnumerator();
        }

        /// <summary>
        /// Adds a state for the clip; a state of the same name gets the new clip.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null)
            {
                throw new ArgumentNullException(nameof(clip));
            }
            AnimationState existing = this[newName];
            if (existing != null)
            {
                existing.clip = clip;
                return;
            }
            m_States.Add(new AnimationState(clip, newName));
        }

        public void RemoveClip(AnimationClip clip)
        {
            m_States.RemoveAll(s => ReferenceEquals(s.clip, clip));
        }

        /// <summary>
        /// Plays the named state at once and stops the others. A state already playing is not
        /// rewound.
        /// </summary>
        public bool Play(string animation)
        {
            AnimationState target = this[animation];
            if (target == null && clip != null && clip.name == animation)
            {
                AddClip(clip, animation);
                target = this[animation];
            }
            if (target == null || target.clip == null)
            {
                return false;
            }
            foreach (AnimationState state in m_States)
            {
                if (!ReferenceEquals(state, target) && state.layer == target.layer)
                {
                    StopState(state);
                }
            }
            target.enabled = true;
            target.m_FadeTarget = -1f;
            return true;
        }

        /// <summary>
        /// Fades the named state in and the others on its layer out over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength = 0.3f)
        {
            AnimationState target = this[animation];
            if (target == null || target.clip == null)
            {
                return;
            }
            if (fadeLength <= 0f)
            {
                Play(animation);
                return;
            }
            float speed = 1f / fadeLength;
            foreach (AnimationState state in m_States)
            {
                if (ReferenceEquals(state, target) || state.layer != target.layer || !state.enabled)
                {
                    continue;
                }
                state.m_FadeTarget = 0f;
                state.m_FadeSpeed = speed;
            }
            if (!target.enabled)
            {
                target.enabled = true;
                target.weight = 0f;
            }
            target.m_FadeTarget = 1f;
            target.m_FadeSpeed = speed;
        }

        /// <summary>
        /// Stops every state and rewinds it.
        /// </summary>
        public void Stop()
        {
            foreach (AnimationState state in m_States)
            {
                StopState(state);
            }
        }

        /// <summary>
        /// Poses the hierarchy from the playing states now.
        /// </summary>
        public void Sample()
        {
            var layers = new List<(AnimationClip, float, float)>();
            foreach (AnimationState state in m_States)
            {
                if (state.enabled && state.clip != null && state.weight > 0f)
                {
                    layers.Add((state.clip, SampleTime(state), state.weight));
                }
            }
            if (layers.Count > 0)
            {
                AnimationSampler.Sample(gameObject, layers);
            }
        }

        internal override void OnDestroyObject()
        {
            lock (s_Live)
            {
                s_Live.Remove(this);
            }
            base.OnDestroyObject();
        }

        private static void StopState(AnimationState state)
        {
            state.enabled = false;
            state.time = 0f;
            if (state.m_FadeTarget >= 0f)
            {
                state.weight = 1f;
                state.m_FadeTarget = -1f;
            }
        }

        private WrapMode EffectiveWrapMode(AnimationState state)
        {
            WrapMode mode = state.wrapMode;
            if (mode == WrapMode.Default)
            {
                mode = state.clip.wrapMode;
            }
            if (mode == WrapMode.Default)
            {
                mode = wrapMode;
            }
            return mode == WrapMode.Default ? WrapMode.Once : mode;
        }

        private float SampleTime(AnimationState state)
        {
            float length = state.length;
            if (length <= 0f)
            {
                return 0f;
            }
            switch (EffectiveWrapMode(state))
            {
                case WrapMode.Loop:
                    return AnimationCurve.Repeat(state.time, length);
                case WrapMode.PingPong:
                    return AnimationCurve.PingPong(state.time, length);
                default:
                    return Math.Clamp(state.time, 0f, length);
            }
        }

        /// <summary>
        /// One frame: fades, advances and samples the playing states; a Once state that passed
        /// its end is posed at the end, then stopped and rewound.
        /// </summary>
        private void Advance(float deltaTime)
        {
            var finished = new List<AnimationState>();
            foreach (AnimationState state in m_States)
            {
                if (!state.enabled || state.clip == null)
                {
                    continue;
                }
                if (state.m_FadeTarget >= 0f)
                {
                    float step = state.m_FadeSpeed * deltaTime;
                    state.weight = state.weight < state.m_FadeTarget
                        ? Math.Min(state.m_FadeTarget, state.weight + step)
                        : Math.Max(state.m_FadeTarget, state.weight - step);
                    if (state.weight == state.m_FadeTarget)
                    {
                        if (state.m_FadeTarget == 0f)
                        {
                            finished.Add(state);
                        }
                        state.m_FadeTarget = -1f;
                    }
                }
                state.time += deltaTime * state.speed;
                WrapMode mode = EffectiveWrapMode(state);
                if (mode == WrapMode.Once && (state.time >= state.length || state.time < 0f))
                {
                    finished.Add(state);
                }
            }
            Sample();
            foreach (AnimationState state in finished)
            {
                StopState(state);
                state.weight = 1f;
            }
        }

        private static void UpdateAll()
        {
            Animation[] live;
            lock (s_Live)
            {
                live = s_Live.ToArray();
            }
            float deltaTime = Time.deltaTime;
            foreach (Animation animation in live)
            {
                if (animation == null || !animation.isActiveAndEnabled)
                {
                    continue;
                }
                if (animation.m_States.Exists(s => s.enabled))
                {
                    animation.Advance(deltaTime);
                }
            }
        }
    }

    /// <summary>
    /// Evaluates clips onto a hierarchy, blending several by weight. Where the weights add up
    /// to less than one, the current pose makes up the rest.
    /// </summary>
    internal static class AnimationSampler
    {
        public const int Position = 0;
        public const int Rotation = 1;
        public const int Scale = 2;
        public const int Euler = 3;
        public const int BlendShape = 4;

        private sealed class Accumulator
        {
            public Vector4 sum;
            public float weight;
            public Vector4 reference;
            public bool hasReference;
        }

        /// <summary>
        /// Splits a bound property into its kind, group and component (x=0 .. w=3).
        /// </summary>
        public static bool Parse(Type type, string propertyName, out int kind, out string group, out int component)
        {
            kind = -1;
            group = null;
            component = 0;
            if (string.IsNullOrEmpty(propertyName))
            {
                return false;
            }
            if (type != null && typeof(SkinnedMeshRenderer).IsAssignableFrom(type))
            {
                if (propertyName.StartsWith("blendShape.", StringComparison.Ordinal))
                {
                    kind = BlendShape;
                    group = propertyName.Substring("blendShape.".Length);
                    return true;
                }
                return false;
            }
            if (type != null && !typeof(Transform).IsAssignableFrom(type))
            {
                return false;
            }
            int dot = propertyName.LastIndexOf('.');
            if (dot < 0 || dot != propertyName.Length - 2)
            {
                return false;
            }
            group = propertyName.Substring(0, dot);
            component = "xyzw".IndexOf(propertyName[dot + 1]);
            switch (group)
            {
                case "localPosition":
                case "m_LocalPosition":
                    kind = Position;
                    break;
                case "localRotation":
                case "m_LocalRotation":
                    kind = Rotation;
                    break;
                case "localScale":
                case "m_LocalScale":
                    kind = Scale;
                    break;
                case "localEulerAngles":
                case "localEulerAnglesRaw":
                case "localEulerAnglesBaked":
                case "m_LocalEulerAngles":
                    kind = Euler;
                    break;
                default:
                    return false;
            }
            return component >= 0 && (component < 3 || kind == Rotation);
        }

        public static void Sample(GameObject root, List<(AnimationClip clip, float time, float weight)> layers)
        {
            var pathCache = new Dictionary<string, Transform>();
            var order = new List<(Object target, int kind, string shape)>();
            var blended = new Dictionary<(Object target, int kind, string shape), Accumulator>();

            foreach (var layer in layers)
            {
                var values = new Dictionary<(Object target, int kind, string shape), (Vector4 value, int mask)>();
                foreach (AnimationClip.CurveBinding binding in layer.clip.m_Bindings)
                {
                    // Bindings that Parse rejects, such as material or script fields, are skipped
                    // with no effect, whereas Unity's legacy animation also drives such float
                    // properties.
                    if (!Parse(binding.type, binding.propertyName, out int kind, out string group, out int component))
                    {
                        continue;
                    }
                    Transform transform = Resolve(root.transform, binding.path, pathCache);
                    if (transform == null)
                    {
                        continue;
                    }
                    Object target = transform;
                    string shape = null;
                    if (kind == BlendShape)
                    {
                        SkinnedMeshRenderer renderer = transform.gameObject.GetComponent<SkinnedMeshRenderer>();
                        if (renderer == null || renderer.sharedMesh == null)
                        {
                            continue;
                        }
                        target = renderer;
                        shape = group;
                    }
                    var key = (target, kind, shape);
                    values.TryGetValue(key, out var entry);
                    entry.value = With(entry.value, component, binding.curve.Evaluate(layer.time));
                    entry.mask |= 1 << component;
                    values[key] = entry;
                }

                foreach (var pair in values)
                {
                    Vector4 current = Current(pair.Key.target, pair.Key.kind, pair.Key.shape);
                    Vector4 value = current;
                    for (int c = 0; c < 4; c++)
                    {
                        if ((pair.Value.mask & (1 << c)) != 0)
                        {
                            value = With(value, c, Get(pair.Value.value, c));
                        }
                    }
                    int kind = pair.Key.kind;
                    if (kind == Euler)
                    {
                        Quaternion q = Quaternion.Euler(value.x, value.y, value.z);
                        value = new Vector4(q.x, q.y, q.z, q.w);
                        kind = Rotation;
                    }
                    if (kind == Rotation)
                    {
                        value = Normalize(value);
                    }
                    var key = (pair.Key.target, kind, pair.Key.shape);
                    if (!blended.TryGetValue(key, out Accumulator acc))
                    {
                        acc = new Accumulator();
                        blended[key] = acc;
                        order.Add(key);
                    }
                    if (kind == Rotation)
                    {
                        if (!acc.hasReference)
                        {
                            acc.reference = value;
                            acc.hasReference = true;
                        }
                        else if (Dot(acc.reference, value) < 0f)
                        {
                            value = -value;
                        }
                    }
                    acc.sum += value * layer.weight;
                    acc.weight += layer.weight;
                }
            }

            foreach (var key in order)
            {
                Accumulator acc = blended[key];
                if (acc.weight <= 0f)
                {
                    continue;
                }
                Vector4 result;
                if (acc.weight >= 1f)
                {
                    result = acc.sum / acc.weight;
                }
                else
                {
                    Vector4 current = Current(key.target, key.kind, key.shape);
                    if (key.kind == Rotation && acc.hasReference && Dot(acc.reference, current) < 0f)
                    {
                        current = -current;
                    }
                    result = current * (1f - acc.weight) + acc.sum;
                }
                Apply(key.target, key.kind, key.shape, result);
            }
        }

        private static Transform Resolve(Transform root, string path, Dictionary<string, Transform> cache)
        {
            if (string.IsNullOrEmpty(path))
            {
                return root;
            }
            if (!cache.TryGetValue(path, out Transform found))
            {
                found = root.Find(path);
                cache[path] = found;
            }
            return found;
        }

        private static Vector4 Current(Object target, int kind, string shape)
        {
            if (kind == BlendShape)
            {
                var renderer = (SkinnedMeshRenderer)target;
                int index = renderer.sharedMesh != null ? renderer.sharedMesh.GetBlendShapeIndex(shape) : -1;
                return new Vector4(index >= 0 ? renderer.GetBlendShapeWeight(index) : 0f, 0f, 0f, 0f);
            }
            var transform = (Transform)target;
            switch (kind)
            {
                case Position:
                    return ToVector4(transform.localPosition);
                case Scale:
                    return ToVector4(transform.localScale);
                case Euler:
                    return ToVector4(transform.localEulerAngles);
                default:
                    Quaternion q = transform.localRotation;
                    return new Vector4(q.x, q.y, q.z, q.w);
            }
        }

        private static void Apply(Object target, int kind, string shape, Vector4 value)
        {
            if (kind == BlendShape)
            {
                var renderer = (SkinnedMeshRenderer)target;
                int index = renderer.sharedMesh != null ? renderer.sharedMesh.GetBlendShapeIndex(shape) : -1;
                if (index >= 0)
                {
                    renderer.SetBlendShapeWeight(index, value.x);
                }
                return;
            }
            var transform = (Transform)target;
            switch (kind)
            {
                case Position:
                    transform.localPosition = new Vector3(value.x, value.y, value.z);
                    break;
                case Scale:
                    transform.localScale = new Vector3(value.x, value.y, value.z);
                    break;
                default:
                    value = Normalize(value);
                    transform.localRotation = new Quaternion(value.x, value.y, value.z, value.w);
                    break;
            }
        }

        private static float Get(Vector4 v, int component)
        {
            switch (component)
            {
                case 0: return v.x;
                case 1: return v.y;
                case 2: return v.z;
                default: return v.w;
            }
        }

        private static Vector4 With(Vector4 v, int component, float value)
        {
            switch (component)
            {
                case 0: v.x = value; break;
                case 1: v.y = value; break;
                case 2: v.z = value; break;
                default: v.w = value; break;
            }
            return v;
        }

        private static Vector4 ToVector4(Vector3 v)
        {
            return new Vector4(v.x, v.y, v.z, 0f);
        }

        private static float Dot(Vector4 a, Vector4 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        private static Vector4 Normalize(Vector4 q)
        {
            float length = (float)Math.Sqrt(Dot(q, q));
            return length > 1e-12f ? q / length : new Vector4(0f, 0f, 0f, 1f);
        }
    }
}
