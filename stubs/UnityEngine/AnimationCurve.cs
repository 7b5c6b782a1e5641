// Stand-in for the Unity engine (UnityEngine): AnimationCurve (Hermite keys as Unity's), Keyframe, Gradient.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time;
        [SerializeField] float m_Value;
        [SerializeField] float m_InTangent;
        [SerializeField] float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] List<Keyframe> m_Curve = new List<Keyframe>();
        [SerializeField] WrapMode m_PreInfinity = WrapMode.ClampForever;
        [SerializeField] WrapMode m_PostInfinity = WrapMode.ClampForever;

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => m_Curve.ToArray();
            set
            {
                m_Curve = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                m_Curve.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Curve.Count;
        public Keyframe this[int index] => m_Curve[index];

        public WrapMode preWrapMode
        {
            get => m_PreInfinity;
            set => m_PreInfinity = value;
        }

        public WrapMode postWrapMode
        {
            get => m_PostInfinity;
            set => m_PostInfinity = value;
        }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            foreach (Keyframe k in m_Curve)
            {
                if (k.time == key.time) return -1;
            }
            int i = 0;
            while (i < m_Curve.Count && m_Curve[i].time < key.time) i++;
            m_Curve.Insert(i, key);
            return i;
        }

        public int MoveKey(int index, Keyframe key)
        {
            // The key is removed first, so when another key already sits at key.time, AddKey
            // returns -1 and the moved key is lost. In that case Unity's MoveKey keeps the key and
            // uses the old key's time instead.
            m_Curve.RemoveAt(index);
            return AddKey(key);
        }

        public void RemoveKey(int index) => m_Curve.RemoveAt(index);

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        static float Wrap(float time, float start, float end, WrapMode mode)
        {
            float len = end - start;
            if (len <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, len);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, len);
                default:
                    return Mathf.Clamp(time, start, end);
            }
        }

        public float Evaluate(float time)
        {
            int n = m_Curve.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Curve[0].value;
            float start = m_Curve[0].time, end = m_Curve[n - 1].time;
            if (time < start) time = Wrap(time, start, end, m_PreInfinity);
            else if (time > end) time = Wrap(time, start, end, m_PostInfinity);
            int i = 0;
            while (i < n - 2 && time > m_Curve[i + 1].time) i++;
            Keyframe k0 = m_Curve[i], k1 = m_Curve[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * m1;
        }

        public bool Equals(AnimationCurve other)
        {
            if (other is null || other.m_Curve.Count != m_Curve.Count) return false;
            for (int i = 0; i < m_Curve.Count; i++)
            {
                if (!m_Curve[i].Equals(other.m_Curve[i])) return false;
            }
            return true;
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public override int GetHashCode() => m_Curve.Count;
    }

    public enum GradientMode
    {
        Blend,
        Fixed,
        PerceptualBlend
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        [SerializeField] GradientMode m_Mode;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                m_ColorKeys = (GradientColorKey[])value.Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = (GradientAlphaKey[])value.Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientMode mode
        {
            get => m_Mode;
            set => m_Mode = value;
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        Color EvaluateColor(float t)
        {
            GradientColorKey[] k = m_ColorKeys;
            if (k.Length == 0) return Color.white;
            if (t <= k[0].time) return k[0].color;
            for (int i = 0; i + 1 < k.Length; i++)
            {
                if (t > k[i + 1].time) continue;
                if (m_Mode == GradientMode.Fixed) return k[i + 1].color;
                float span = k[i + 1].time - k[i].time;
                // Only Fixed is singled out, so PerceptualBlend also gets this plain RGB Lerp.
                // Unity blends that mode in a perceptual color space.
                return Color.Lerp(k[i].color, k[i + 1].color, span <= 0f ? 1f : (t - k[i].time) / span);
            }
            return k[k.Length - 1].color;
        }

        float EvaluateAlpha(float t)
        {
            GradientAlphaKey[] k = m_AlphaKeys;
            if (k.Length == 0) return 1f;
            if (t <= k[0].time) return k[0].alpha;
            for (int i = 0; i + 1 < k.Length; i++)
            {
                if (t > k[i + 1].time) continue;
                if (m_Mode == GradientMode.Fixed) return k[i + 1].alpha;
                float span = k[i + 1].time - k[i].time;
                return Mathf.Lerp(k[i].alpha, k[i + 1].alpha, span <= 0f ? 1f : (t - k[i].time) / span);
            }
            return k[k.Length - 1].alpha;
        }
    }
}
