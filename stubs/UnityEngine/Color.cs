// Stand-in for UnityEngine (no registry serves it): Color, Color32, Gradient, GradientColorKey, GradientAlphaKey, AnimationCurve, Keyframe.
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public Color gamma => new Color(Mathf.LinearToGammaSpace(r), Mathf.LinearToGammaSpace(g), Mathf.LinearToGammaSpace(b), a);
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public partial struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        /// <summary>
        /// The key arrays are public fields here, so changing an array that was read changes the
        /// gradient, and assigning one skips the sorting that SetKeys does; in Unity, colorKeys and
        /// alphaKeys are properties that hand out copies.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(this.colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(this.alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }
        /// <summary>
        /// This always blends linearly between neighbouring keys, whereas Unity's Gradient follows
        /// its mode property, which can also be Fixed, where each key's colour holds until the next
        /// key.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white; float al = 1f;
            if (colorKeys.Length > 0)
            {
                int i = 0;
                while (i < colorKeys.Length && colorKeys[i].time < time) i++;
                if (i == 0) c = colorKeys[0].color;
                else if (i == colorKeys.Length) c = colorKeys[i - 1].color;
                else { var p = colorKeys[i - 1]; var q = colorKeys[i]; c = Color.Lerp(p.color, q.color, q.time > p.time ? (time - p.time) / (q.time - p.time) : 1f); }
            }
            if (alphaKeys.Length > 0)
            {
                int i = 0;
                while (i < alphaKeys.Length && alphaKeys[i].time < time) i++;
                if (i == 0) al = alphaKeys[0].alpha;
                else if (i == alphaKeys.Length) al = alphaKeys[i - 1].alpha;
                else { var p = alphaKeys[i - 1]; var q = alphaKeys[i]; al = Mathf.Lerp(p.alpha, q.alpha, q.time > p.time ? (time - p.time) / (q.time - p.time) : 1f); }
            }
            c.a = al;
            return c;
        }
    }

    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    // Evaluates as a cubic Hermite curve through the keys (clamped outside the key range).
    public partial class AnimationCurve
    {
        Keyframe[] m_keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public AnimationCurve() { m_keys = new Keyframe[0]; }
        public Keyframe[] keys
        {
            get => (Keyframe[])m_keys.Clone();
            set { m_keys = (Keyframe[])value.Clone(); Array.Sort(m_keys, (p, q) => p.time.CompareTo(q.time)); }
        }
        public int length => m_keys.Length;
        public Keyframe this[int index] => m_keys[index];
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float t = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }
        public float Evaluate(float time)
        {
            int n = m_keys.Length;
            if (n == 0) return 0f;
            // Times before the first key, or after the last, always clamp here, since this stub
            // has no wrap modes; Unity's AnimationCurve applies preWrapMode and postWrapMode,
            // which clamp only when left at their default.
            if (time <= m_keys[0].time) return m_keys[0].value;
            if (time >= m_keys[n - 1].time) return m_keys[n - 1].value;
            int i = 1;
            while (m_keys[i].time < time) i++;
            Keyframe p = m_keys[i - 1], q = m_keys[i];
            float dt = q.time - p.time;
            if (dt <= 0f) return q.value;
            if (float.IsInfinity(p.outTangent) || float.IsInfinity(q.inTangent)) return p.value;
            float s = (time - p.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * p.value + (s3 - 2f * s2 + s) * dt * p.outTangent + (-2f * s3 + 3f * s2) * q.value + (s3 - s2) * dt * q.inTangent;
        }
    }
}
