// Stand-in for UnityEngine (no registry serves it): legacy Animation (clip states advanced each frame, curves sampled onto the transforms), AnimationClip, AnimationState, Animator, RuntimeAnimatorController, AssetBundle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public partial class AnimationClip : Object
    {
        // Transform curves by bone path: ten channels (localPosition xyz, localRotation xyzw, localScale xyz).
        internal readonly Dictionary<string, AnimationCurve[]> tracks = new Dictionary<string, AnimationCurve[]>();
        internal readonly Dictionary<(string, Type, string), AnimationCurve> curves = new Dictionary<(string, Type, string), AnimationCurve>();
        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }

        // Time of the last key of any curve.
        public float length => curves.Values.Select(c => c.length > 0 ? c[c.length - 1].time : 0f).DefaultIfEmpty(0f).Max();

        static readonly string[] Channels = { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w", "localScale.x", "localScale.y", "localScale.z" };
        static int Channel(string prop)
        {
            if (prop.StartsWith("m_Local")) prop = "local" + prop.Substring(7);
            return Array.IndexOf(Channels, prop);
        }

        /// <summary>
        /// The legacy flag is not checked, so curves are stored on any clip, while Unity at runtime
        /// accepts them only on legacy clips.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? "";
            var key = (relativePath, type, propertyName);
            if (curve == null) curves.Remove(key); else curves[key] = curve;
            // Only the ten Transform channels get a track, so Sample never applies any other
            // curve, though Unity's legacy animation also drives float properties of other
            // components.
            int ch = typeof(Transform).IsAssignableFrom(type) ? Channel(propertyName) : -1;
            if (ch < 0) return;
            if (!tracks.TryGetValue(relativePath, out AnimationCurve[] t)) tracks[relativePath] = t = new AnimationCurve[10];
            t[ch] = curve;
        }

        // Flips the sign of rotation keys that sit on the far side of the previous key, so interpolation takes the short way.
        public void EnsureQuaternionContinuity()
        {
            foreach (AnimationCurve[] t in tracks.Values)
            {
                if (t[3] == null || t[4] == null || t[5] == null || t[6] == null) continue;
                Keyframe[][] k = { t[3].keys, t[4].keys, t[5].keys, t[6].keys };
                int n = k.Min(a => a.Length);
                for (int i = 1; i < n; i++)
                {
                    float dot = 0f;
                    for (int c = 0; c < 4; c++) dot += k[c][i].value * k[c][i - 1].value;
                    if (dot >= 0f) continue;
                    for (int c = 0; c < 4; c++) { k[c][i].value = -k[c][i].value; k[c][i].inTangent = -k[c][i].inTangent; k[c][i].outTangent = -k[c][i].outTangent; }
                }
                for (int c = 0; c < 4; c++) t[3 + c].keys = k[c];
            }
        }
    }

    public partial class AnimationState : TrackedReference
    {
        internal Animation owner;
        internal float fadeTarget = -1f, fadeSpeed;
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip ? clip.length : 0f;
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }

        // Time within the clip by the wrap mode.
        internal float SampleTime()
        {
            float len = length;
            if (len <= 0f) return 0f;
            switch (wrapMode)
            {
                case WrapMode.Loop: return ((time % len) + len) % len;
                case WrapMode.PingPong: { float p = ((time % (2 * len)) + 2 * len) % (2 * len); return p > len ? 2 * len - p : p; }
                default: return Mathf.Clamp(time, 0f, len);
            }
        }
    }

    public partial class Animation : Behaviour, IEnumerable, StandIn.IAfterClone
    {
        internal List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// This value is only stored, and Update animates with either culling type, unlike Unity,
        /// where BasedOnRenderers pauses the animation while its renderers are not visible.
        /// </summary>
        public AnimationCullingType cullingType { get; set; }

        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();

        // Each copy gets states of its own (a shallow copy would share them with the original).
        public void AfterClone()
        {
            states = states.Select(s => new AnimationState
            {
                owner = this, clip = s.clip, name = s.name, enabled = s.enabled, time = s.time, speed = s.speed,
                weight = s.weight, layer = s.layer, wrapMode = s.wrapMode, fadeTarget = s.fadeTarget, fadeSpeed = s.fadeSpeed
            }).ToList();
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) throw new NullReferenceException("AddClip: clip is null");
            AnimationState s = this[newName];
            if (s == null) states.Add(s = new AnimationState { owner = this, name = newName });
            s.clip = clip;
            s.wrapMode = clip.wrapMode != WrapMode.Default ? clip.wrapMode : wrapMode;
        }

        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);
        public bool Play(string animation, PlayMode mode)
        {
            AnimationState s = this[animation];
            if (s == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return false; }
            foreach (AnimationState o in states)
                if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) StopState(o);
            s.enabled = true; s.weight = 1f; s.fadeTarget = -1f;
            return true;
        }

        // Fades the state in to weight 1 and the others on its layer out to 0 over fadeLength seconds.
        public void CrossFade(string animation, float fadeLength)
        {
            AnimationState s = this[animation];
            if (s == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return; }
            if (fadeLength <= 0f) { Play(animation); return; }
            if (!s.enabled) { s.enabled = true; s.weight = 0f; }
            foreach (AnimationState o in states)
            {
                if (o.layer != s.layer || !o.enabled) continue;
                o.fadeTarget = o == s ? 1f : 0f;
                o.fadeSpeed = 1f / fadeLength;
            }
        }

        public void Stop() { foreach (AnimationState s in states) StopState(s); }
        static void StopState(AnimationState s) { s.enabled = false; s.time = 0f; s.fadeTarget = -1f; }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (AnimationState s in states.ToArray())
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                if (s.fadeTarget >= 0f)
                {
                    s.weight = Mathf.MoveTowards(s.weight, s.fadeTarget, s.fadeSpeed * dt);
                    if (s.weight == s.fadeTarget)
                    {
                        if (s.fadeTarget == 0f) StopState(s);
                        s.fadeTarget = -1f;
                    }
                }
                // Once (and Default) stop and rewind at the end; the other modes keep running.
                if (s.enabled && (s.wrapMode == WrapMode.Once || s.wrapMode == WrapMode.Default) && s.length > 0f && (s.speed >= 0f ? s.time >= s.length : s.time <= 0f))
                    StopState(s);
            }
            Sample();
        }

        // Poses the transforms from the enabled states, blended by weight; a total weight under 1 keeps that share of the current pose.
        public void Sample()
        {
            var acc = new Dictionary<Transform, (float[] sum, float[] w)>();
            var found = new Dictionary<string, Transform>();
            foreach (AnimationState s in states)
            {
                if (!s.enabled || s.weight <= 0f || !s.clip) continue;
                float t = s.SampleTime();
                foreach (var track in s.clip.tracks)
                {
                    if (!found.TryGetValue(track.Key, out Transform tr)) found[track.Key] = tr = track.Key == "" ? transform : transform.Find(track.Key);
                    if (!tr) continue;
                    if (!acc.TryGetValue(tr, out var a)) acc[tr] = a = (new float[10], new float[10]);
                    AnimationCurve[] c = track.Value;
                    Quaternion cur = tr.localRotation;
                    var q = new Vector4(c[3]?.Evaluate(t) ?? cur.x, c[4]?.Evaluate(t) ?? cur.y, c[5]?.Evaluate(t) ?? cur.z, c[6]?.Evaluate(t) ?? cur.w);
                    if (q.x * cur.x + q.y * cur.y + q.z * cur.z + q.w * cur.w < 0f) q = -q;
                    for (int ch = 0; ch < 10; ch++)
                    {
                        if (c[ch] == null) continue;
                        float v = ch >= 3 && ch < 7 ? q[ch - 3] : c[ch].Evaluate(t);
                        a.sum[ch] += v * s.weight;
                        a.w[ch] += s.weight;
                    }
                }
            }
            foreach (var kv in acc)
            {
                Transform tr = kv.Key;
                var (sum, w) = kv.Value;
                Vector3 p = tr.localPosition, sc = tr.localScale;
                Quaternion r = tr.localRotation;
                float[] cur = { p.x, p.y, p.z, r.x, r.y, r.z, r.w, sc.x, sc.y, sc.z };
                for (int ch = 0; ch < 10; ch++)
                    if (w[ch] > 0f) cur[ch] = w[ch] >= 1f ? sum[ch] / w[ch] : sum[ch] + cur[ch] * (1f - w[ch]);
                tr.localPosition = new Vector3(cur[0], cur[1], cur[2]);
                float m = (float)Math.Sqrt(cur[3] * cur[3] + cur[4] * cur[4] + cur[5] * cur[5] + cur[6] * cur[6]);
                if (m > 1e-6f) tr.localRotation = new Quaternion(cur[3] / m, cur[4] / m, cur[5] / m, cur[6] / m);
                tr.localScale = new Vector3(cur[7], cur[8], cur[9]);
            }
        }

        void Start()
        {
            if (playAutomatically && clip && this[clip.name] != null) Play(clip.name);
        }

        void OnDestroy() { foreach (AnimationState s in states) s.tracked = false; }
    }

    public partial class RuntimeAnimatorController : Object { }

    // No state machine runs here (the game's controllers are not available): the Animator keeps its settings.
    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
    }

    // Unity's bundle format is not read here: a missing file or one without the "UnityFS" header gives null, as Unity does for
    // an invalid bundle; a real bundle opens but yields no assets.
    public partial class AssetBundle : Object
    {
        /// <summary>
        /// A second load of the same file gives another bundle here, whereas Unity logs an error
        /// and returns null while a bundle with the same contents is still loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            byte[] head = new byte[7];
            int n;
            using (FileStream f = File.OpenRead(path)) n = f.ReadAtLeast(head, head.Length, false);
            if (n < head.Length || System.Text.Encoding.ASCII.GetString(head) != "UnityFS") { Debug.LogError("Unable to read header from archive file: " + path); return null; }
            return new AssetBundle { name = Path.GetFileName(path) };
        }
        public T LoadAsset<T>(string name) where T : Object
        {
            Debug.LogWarning("AssetBundle " + this.name + ": asset " + name + " could not be loaded (bundle contents are not read by the stand-in)");
            return null;
        }
    }
}
