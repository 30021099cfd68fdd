/*
 * Short-lived visual components for the character, each driving its own renderers every frame and
 * then clearing or destroying itself. SwooshRibbon keeps a time-stamped queue of positions that
 * callers feed, and redraws them as a line with the newest point first. WaveContactVisual builds
 * two mirrored local-space wisps and fades them. AshVisual places cloud, plume and fire quads once
 * in Configure, clipping them against world geometry, then plays a fixed timeline in LateUpdate
 * and removes itself at 1.9 seconds. Init or Configure must run before the first frame update,
 * which reads the objects those calls create.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace AsumaEffects01
{
    // A short-lived ribbon built from positions added each frame; points
    // older than `time` seconds are dropped.
    public sealed class SwooshRibbon : MonoBehaviour
    {
        /// <summary>
        /// At 60 frames per second and 0.13 s, about eight points stay alive, so the ribbon's
        /// length follows how far the source moved in that window.
        /// </summary>
        public float time = 0.13f;
        public float widthMultiplier = 0.17f;
        public Color startColor = Color.white;
        public Color endColor = Color.clear;
        public bool emitting;

        /// <summary>
        /// Created by Init; LateUpdate reads it without a null check, so Init must run before the
        /// first LateUpdate.
        /// </summary>
        private LineRenderer line;
        /// <summary>
        /// Parallel lists: stamps[i] is the Time.time at which pts[i] was added, so both are always
        /// added and removed together and stamps stay in ascending order.
        /// </summary>
        private readonly List<Vector3> pts = new List<Vector3>();
        private readonly List<float> stamps = new List<float>();

        public void Init(Material m)
        {
            line = FxKit.Line(transform, "swoosh ribbon", m, 0, true);
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCornerVertices = 3;
            line.numCapVertices = 0;
            // Width is full at the first position, which is the newest point (see LateUpdate),
            // 0.65 midway and zero at the oldest end.
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.5f, 0.65f), new Keyframe(1f, 0f));
        }

        public void Clear()
        {
            pts.Clear();
            stamps.Clear();
            // line may still be null when OnDisable calls Clear before Init has run.
            if (line) line.positionCount = 0;
        }

        public void AddPosition(Vector3 v)
        {
            // A point closer than 0.001 units to the last one (squared distance under 1e-6) is
            // skipped, so a still source adds nothing and the ribbon expires away.
            if (pts.Count > 0 && (pts[pts.Count - 1] - v).sqrMagnitude < 1e-6f) return;
            pts.Add(v);
            stamps.Add(Time.time);
            // The queue is capped at 300 points by discarding the oldest, which bounds memory if
            // points arrive faster than they expire.
            if (pts.Count > 300) { pts.RemoveAt(0); stamps.RemoveAt(0); }
        }

        private void LateUpdate()
        {
            float now = Time.time;
            int drop = 0;
            while (drop < stamps.Count && now - stamps[drop] > time) drop++;
            if (drop > 0) { pts.RemoveRange(0, drop); stamps.RemoveRange(0, drop); }

            int n = pts.Count;
            // A line needs two positions; with fewer the renderer is emptied so no stale ribbon
            // stays on screen.
            if (n < 2) { line.positionCount = 0; return; }
            line.positionCount = n;
            // Positions are written in reverse so index 0 is the newest point, which gets
            // startColor and the wide start of the curve while the tail fades to endColor.
            for (int i = 0; i < n; i++) line.SetPosition(i, pts[n - 1 - i]);
            // Width and colours are applied every frame, so changes to the public fields show at
            // once.
            line.widthMultiplier = widthMultiplier;
            line.startColor = startColor;
            line.endColor = endColor;
        }

        /// <summary>
        /// Disabling discards all points, so a re-enabled ribbon does not draw a stretch from where
        /// it was left.
        /// </summary>
        private void OnDisable() { Clear(); }
    }

    // Two brief cutting wisps that fade out within a fraction of a second.
    public sealed class WaveContactVisual : MonoBehaviour
    {
        private LineRenderer[] cuts;
        private float age;

        private void Start()
        {
            cuts = new LineRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject("brief cutting wisp");
                go.transform.SetParent(transform, false);
                var line = go.AddComponent<LineRenderer>();
                // Local-space positions make the wisps move and rotate with this object.
                line.useWorldSpace = false;
                line.sharedMaterial = AsumaVfx.TrailMaterial;
                line.positionCount = 3;
                line.startWidth = 0.045f;
                line.endWidth = 0f;
                // side mirrors the second wisp across local y, giving one arc above and one below
                // the centre.
                float side = i == 0 ? 1f : -1f;
                line.SetPositions(new[]
                {
                    new Vector3(-0.45f, side * 0.08f, 0f),
                    new Vector3(0f, side * 0.16f, 0.08f),
                    new Vector3(0.5f, side * 0.08f, 0f)
                });
                cuts[i] = line;
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Opacity falls linearly from 0.7 at birth to zero at 0.14 s; at age 0.07 it is 0.35.
            float fade = Mathf.Clamp01(1f - age / 0.14f) * 0.7f;
            if (cuts != null) foreach (var l in cuts)
            {
                l.startColor = new Color(0.55f, 0.85f, 1f, fade);
                l.endColor = Color.clear;
            }
            // The object removes itself when the fade reaches zero, so callers only spawn it.
            if (age >= 0.14f) Destroy(gameObject);
        }
    }

    // A sphere of overlapping billboard puffs: persistent ash, a brief plume
    // from the mouth, and a later fire blast animated from atlas frames.
    public sealed class AshVisual : MonoBehaviour
    {
        /// <summary>
        /// One camera-facing quad: an offset from the cloud centre, a base size, a 0..1 phase that
        /// staggers its timing or picks its grid row, and clear, false when clipping hid it for the
        /// whole effect.
        /// </summary>
        private sealed class Puff
        {
            public MeshRenderer renderer;
            public Vector3 offset;
            public float size;
            public float phase;
            public bool clear;
        }

        private readonly List<Puff> cloud = new List<Puff>();
        private readonly List<Puff> fire = new List<Puff>();
        private readonly List<Puff> plume = new List<Puff>();
        private MeshRenderer ignition;
        private Vector3 mouth;
        private Vector3 aim;
        private float radius;
        private float age;
        private int worldMask;

        private static readonly Vector3[] Axes =
        {
            Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back
        };

        private static float Frac(float f) { return f - Mathf.Floor(f); }

        /// <summary>
        /// Deterministic point for index i inside a sphere of radius 0.82: z spreads over -1..1 and
        /// ring = sqrt(1 - z²) makes the direction unit length, while the cube root of a second
        /// fraction spreads radii through the volume. Index 0 is always the centre.
        /// </summary>
        private static Vector3 Sample(int i)
        {
            if (i == 0) return Vector3.zero;
            float z = 1f - 2f * Frac(i * 0.754877666f);
            float a = i * 2.39996312f;
            float r = Mathf.Pow(Frac(i * 0.569840290f), 1f / 3f) * 0.82f;
            float ring = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(a) * ring, z, Mathf.Sin(a) * ring) * r;
        }

        /// <summary>
        /// A zero-length direction falls back to forward, size is clamped to 0.5..30, and elapsed
        /// lets the timeline start part-way but never below zero.
        /// </summary>
        public void Configure(Vector3 startMouth, Vector3 direction, float size, int mask, float elapsed)
        {
            mouth = startMouth;
            aim = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            radius = Mathf.Clamp(size, 0.5f, 30f);
            worldMask = mask;
            age = Mathf.Max(0f, elapsed);
            // Ash and fire use the same indices, so puff i of each sits at the same point; fire
            // puffs are larger, 0.48 against 0.40 of the radius.
            Make(cloud, 144, AsumaVfx.SmokeMaterial, "placed ash", false);
            Make(fire, 128, AsumaVfx.FireMaterial, "volumetric ignition", true);

            // A brief plume from the mouth to the cloud centre, then a small
            // ignition cue at the mouth.
            for (int i = 0; i < 18; i++)
            {
                var renderer = AsumaVfx.Visual(transform, "mouth plume", AsumaVfx.Quad, AsumaVfx.SmokeMaterial);
                // Puff 0 sits at the mouth and puff 17 at the centre; offsets are stored relative
                // to the centre, so the plume moves with the object.
                Vector3 point = Vector3.Lerp(mouth, transform.position, i / 17f);
                var p = new Puff { renderer = renderer, offset = point - transform.position,
                    size = Mathf.Lerp(0.18f, radius * 0.32f, i / 17f), phase = i / 17f };
                p.clear = Clip(transform.position + p.offset, ref p.size);
                plume.Add(p);
            }
            ignition = AsumaVfx.Visual(transform, "small mouth ignition cue", AsumaVfx.Quad, AsumaVfx.FireMaterial);
        }

        private void Make(List<Puff> list, int count, Material material, string name, bool blast)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 local = Sample(i) * radius;
                // Sizes vary by up to 15% either way with a sine of the index.
                float size = radius * (blast ? 0.48f : 0.40f) * (1f + 0.15f * Mathf.Sin(i * 8.1f));
                // A puff may not reach past the rim: size is capped at 1.414 times the gap to the
                // radius. For radius 2 and a point 1.5 from the centre, a 0.8 base size becomes at
                // most 0.71.
                size = Mathf.Min(size, (radius - local.magnitude) * 1.4142135f);
                var renderer = AsumaVfx.Visual(transform, name, AsumaVfx.Quad, material);
                var p = new Puff { renderer = renderer, offset = local, size = size,
                    phase = Frac(i * 0.6180339f) };
                p.clear = Clip(transform.position + p.offset, ref p.size);
                list.Add(p);
            }
        }

        /// <summary>
        /// Decides once, during Configure, whether a puff may ever show, and shrinks its size
        /// through the reference.
        /// </summary>
        private bool Clip(Vector3 position, ref float size)
        {
            Vector3 seg = position - transform.position;
            RaycastHit hit;
            // A puff whose straight line from the cloud centre crosses world geometry lies behind
            // a wall and stays hidden.
            if (seg.sqrMagnitude > 0.001f && Physics.Raycast(
                transform.position, seg.normalized, out hit, seg.magnitude,
                worldMask, QueryTriggerInteraction.Ignore))
                return false;

            // Shrink the puff where a wall lies within reach along any axis.
            foreach (var axis in Axes)
                if (Physics.Raycast(position, axis, out hit, size * 0.71f, worldMask,
                                    QueryTriggerInteraction.Ignore))
                    size = Mathf.Min(size, hit.distance * 1.4f);
            // Puffs squeezed below 0.04 are dropped. Example: size 1 with a wall 0.3 away along
            // one axis becomes 0.42.
            return size > 0.04f;
        }

        /// <summary>
        /// Visibility is decided every frame from alpha and the stored clear flag; quads copy the
        /// camera's rotation to face it, and keep their rotation when there is no main camera.
        /// </summary>
        private void Draw(Puff p, Vector3 position, float size, Color color, int frame, Camera camera)
        {
            bool visible = color.a > 0.001f && p.clear;
            p.renderer.enabled = visible;
            if (!visible) return;
            p.renderer.transform.position = position;
            p.renderer.transform.localScale = Vector3.one * size;
            if (camera) p.renderer.transform.rotation = camera.transform.rotation;
            // Frame -1 passes the whole texture; otherwise the rect picks one cell of an 8 by 8
            // grid, column frame % 8 and row frame / 8 from the top. Frame 10 gives scale 0.125
            // and offset (0.25, 0.75).
            var rect = frame < 0
                ? new Vector4(1f, 1f, 0f, 0f)
                : new Vector4(0.125f, 0.125f, (frame % 8) * 0.125f, 1f - ((frame / 8) + 1) * 0.125f);
            AsumaVfx.Tint(p.renderer, color, rect);
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            var camera = Camera.main;
            // Ages are in seconds: the cloud grows between 0.24 and 0.70, its puffs starting at 8%
            // of their size.
            float expansion = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.24f, 0.70f, age));
            // Cloud opacity eases up to 0.82 between 0.22 and 0.48, drops to 16% of that between
            // 0.80 and 0.89 as the fire takes over, and fades linearly to zero from 0.8 to 1.6; at
            // age 1.2 the last factor is 0.5.
            float cloudAlpha = Mathf.SmoothStep(0f, 0.82f, Mathf.InverseLerp(0.22f, 0.48f, age))
                             * Mathf.Clamp01((1.6f - age) / 0.8f)
                             * Mathf.Lerp(1f, 0.16f, Mathf.InverseLerp(0.8f, 0.89f, age));
            foreach (Puff p in cloud)
                Draw(p, transform.position + p.offset * expansion,
                    p.size * Mathf.Lerp(0.08f, 1f, expansion),
                    new Color(0.34f, 0.32f, 0.30f, cloudAlpha), -1, camera);
            foreach (Puff p in plume)
            {
                // Each plume puff fades in over 0.10 s starting at 0.12 plus up to 0.18 by phase,
                // so the mouth end shows first and the centre end at 0.30; all fade out between
                // 0.44 and 0.60.
                float life = Mathf.Clamp01((age - 0.12f - p.phase * 0.18f) / 0.10f)
                           * Mathf.Clamp01((0.60f - age) / 0.16f);
                Draw(p, transform.position + p.offset, p.size,
                    new Color(0.44f, 0.42f, 0.39f, life * 0.78f), -1, camera);
            }

            float fireAge = age - AsumaVfx.AshIgnition;
            foreach (Puff p in fire)
            {
                float life = fireAge - p.phase * 0.055f;
                // A fire puff is invisible until its staggered start, then holds full opacity
                // until 0.48 s into its life and reaches zero at 0.90.
                float alpha = life < 0f ? 0f : Mathf.Clamp01((0.90f - life) / 0.42f);
                // Row comes from phase and column from life, one column per 0.125 s held at 7;
                // phase 0.3 and life 0.5 give row 2, column 4, frame 20.
                int frame = (int)(p.phase * 8f) * 8 + Mathf.Clamp((int)(Mathf.Max(0f, life) * 8f), 0, 7);
                Draw(p, transform.position + p.offset, p.size,
                    new Color(1f, 0.88f, 0.72f, alpha), frame, camera);
            }
            ignition.enabled = age >= 0.735f && age < 0.815f;
            if (ignition.enabled)
            {
                ignition.transform.position = mouth + aim * 0.12f;
                ignition.transform.localScale = Vector3.one * 0.22f;
                if (camera) ignition.transform.rotation = camera.transform.rotation;
                // The cue always shows the first grid cell.
                AsumaVfx.Tint(ignition, new Color(1f, 0.92f, 0.72f, 1f), new Vector4(0.125f, 0.125f, 0f, 0.875f));
            }
            // Removal at 1.9 s comes after every layer has faded.
            if (age >= 1.9f) Destroy(gameObject);
        }
    }

    /// <summary>
    /// Five camera-facing flame quads on a burning target that step through grid frames, fade, then
    /// remove themselves; Configure must run before the first LateUpdate.
    /// </summary>
    public sealed class VictimBurnVisual : MonoBehaviour
    {
        private MeshRenderer[] flames;
        private float age;
        private float duration;

        public void Configure(float seconds)
        {
            duration = Mathf.Clamp(seconds, 0.10f, 2f);
            flames = new MeshRenderer[5];
            for (int i = 0; i < flames.Length; i++)
            {
                flames[i] = AsumaVfx.Visual(transform, "victim flame", AsumaVfx.Quad, AsumaVfx.FireMaterial);
                // Flames sit on a ring of radius 0.30 at angles stepping by 2.4 radians, at
                // heights 0, 0.3 and 0.6 repeating.
                flames[i].transform.localPosition = new Vector3(
                    Mathf.Sin(i * 2.4f) * 0.30f, (i % 3) * 0.3f, Mathf.Cos(i * 2.4f) * 0.30f);
                flames[i].transform.localScale = Vector3.one * 0.75f;
            }
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            var camera = Camera.main;
            for (int i = 0; i < flames.Length; i++)
            {
                if (camera) flames[i].transform.rotation = camera.transform.rotation;
                // The column advances every 0.125 s and holds on the last after 0.875 s; each
                // flame uses its own row, i counted from the top.
                int frame = Mathf.Min(7, (int)(age * 8f));
                // Opacity is full until the last 0.30 s; for a 1 s burn it is 0.5 at 0.85 s.
                AsumaVfx.Tint(flames[i], new Color(1f, 0.82f, 0.60f, Mathf.Clamp01((duration - age) / 0.30f)),
                    new Vector4(0.125f, 0.125f, frame * 0.125f, 1f - (i + 1) * 0.125f));
            }
            if (age >= duration) Destroy(gameObject);
        }
    }
}
