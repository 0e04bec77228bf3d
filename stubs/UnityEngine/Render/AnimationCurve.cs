// Stand-in for the Unity engine: AnimationCurve, Keyframe, WrapMode. Curves evaluate as Unity's do
// (cubic Hermite between keys, a step where a tangent is infinite). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }

        public float value { get; set; }

        public float inTangent { get; set; }

        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>
        /// Fixed at ClampForever and read-only in this stub, unlike Unity, where preWrapMode can be
        /// set, so the Loop and PingPong branches of Wrap are never reached through Evaluate.
        /// </summary>
        public WrapMode preWrapMode { get; } = WrapMode.ClampForever;

        /// <summary>
        /// Fixed at ClampForever and read-only here as well, unlike Unity's settable postWrapMode.
        /// </summary>
        public WrapMode postWrapMode { get; } = WrapMode.ClampForever;

        /// <summary>
        /// Write-only in this stub, whereas Unity's keys can also be read back as an array.
        /// </summary>
        public Keyframe[] keys
        {
            set
            {
                m_Keys.Clear();
                if (value != null)
                {
                    m_Keys.AddRange(value);
                    m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
                }
            }
        }

        public int length
        {
            get { return m_Keys.Count; }
        }

        public Keyframe this[int index]
        {
            get { return m_Keys[index]; }
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                return m_Keys[0].value;
            }
            float start = m_Keys[0].time;
            float end = m_Keys[count - 1].time;
            float span = end - start;
            if (time < start)
            {
                time = Wrap(time, start, span, preWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, span, postWrapMode);
            }
            if (time <= start)
            {
                return m_Keys[0].value;
            }
            if (time >= end)
            {
                return m_Keys[count - 1].value;
            }
            int hi = 1;
            while (m_Keys[hi].time < time)
            {
                hi++;
            }
            return Interpolate(m_Keys[hi - 1], m_Keys[hi], time);
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f)
            {
                return start;
            }
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Repeat(time - start, span);
                case WrapMode.PingPong:
                    return start + PingPong(time - start, span);
                default:
                    return Math.Clamp(time, start, start + span);
            }
        }

        internal static float Repeat(float t, float length)
        {
            float r = t - (float)Math.Floor(t / length) * length;
            return Math.Clamp(r, 0f, length);
        }

        internal static float PingPong(float t, float length)
        {
            float r = Repeat(t, length * 2f);
            return length - Math.Abs(r - length);
        }

        private static float Interpolate(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float t = (time - a.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }
}
