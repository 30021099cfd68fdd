/*
 * Three self-destroying effects each build child renderers once in Configure, then animate colour,
 * width, scale and sprite-sheet cells every frame from an accumulated age. StraightLineVisual
 * draws a horizontal cut from line segments and leaves out any segment whose endpoints are blocked
 * from the origin by world geometry. AshVisual scatters camera-facing quads through a sphere and
 * shrinks or hides the ones that walls clip. It then sequences smoke, a mouth plume, an ignition
 * cue and fire by age. VictimBurnVisual holds five flame billboards for a clamped duration. The
 * per-frame methods read what Configure builds, so Configure must run first.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AsumaEffects01
{
    public sealed class StraightLineVisual : MonoBehaviour
    {
        readonly List<LineRenderer> pieces = new List<LineRenderer>();
        readonly List<LineRenderer> cores = new List<LineRenderer>();
        float age;

        public void Configure(float radius, int worldMask, Vector3 forward, Vector3 right)
        {
            radius = Mathf.Clamp(radius, 1f, 15f);
            const int segments = 32;
            // The cut is a chord whose endpoints lie radius away from the origin: for radius 10,
            // it sits about 2.59 ahead and spans about ±9.66 sideways.
            float horizontal = radius * Mathf.Cos(Mathf.Deg2Rad * 75f),
                lateral = radius * Mathf.Sin(Mathf.Deg2Rad * 75f);
            for (int i = 0; i < segments; i++)
            {
                // The chord is split into 32 equal spans, each about 0.60 wide at radius 10.
                float t0 = Mathf.Lerp(-lateral, lateral, i / (float)segments),
                    t1 = Mathf.Lerp(-lateral, lateral, (i + 1) / (float)segments);
                Vector3 a = transform.position + forward * horizontal + right * t0,
                    b = transform.position + forward * horizontal + right * t1;
                // If either endpoint is blocked from the origin, that span is dropped and leaves a
                // gap where a wall is; triggers are ignored.
                if (Physics.Linecast(transform.position, a, worldMask, QueryTriggerInteraction.Ignore) || Physics.Linecast(transform.position, b, worldMask, QueryTriggerInteraction.Ignore))
                    continue;
                var go = new GameObject("single horizontal cut segment");
                go.transform.SetParent(transform, false);
                var cut = go.AddComponent<LineRenderer>();
                cut.sharedMaterial = AsumaVfx.CutMaterial;
                cut.useWorldSpace = true; cut.positionCount = 2;
                cut.SetPosition(0, a); cut.SetPosition(1, b);
                // Each segment samples its own 1/32 slice of the texture.
                var block = new MaterialPropertyBlock();
                // The offset uses i rather than a count of kept segments, so a skipped span leaves
                // a gap without shifting the texture on the others.
                block.SetVector("_MainTex_ST", new Vector4(1f / 32f, 1f, i / (float)segments, 0f));
                cut.SetPropertyBlock(block);
                cut.widthMultiplier = 0.16f; cut.numCapVertices = 0;
                cut.textureMode = LineTextureMode.Stretch;
                pieces.Add(cut);

                // The bright edge lies exactly on the same endpoints as the cut.
                var edge = new GameObject("same-line crisp energy edge").AddComponent<LineRenderer>();
                edge.transform.SetParent(transform, false);
                edge.sharedMaterial = AsumaVfx.TrailMaterial;
                edge.useWorldSpace = true; edge.positionCount = 2;
                edge.SetPosition(0, a); edge.SetPosition(1, b);
                edge.widthMultiplier = 0.025f;
                cores.Add(edge);
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            // Alpha rises to 1 within 0.012 s and holds until 0.035 s, then falls to 0 at 0.22 s
            // along a 1.6 power curve; at 0.1275 s it is 0.5^1.6, about 0.33.
            float alpha = age < 0.035f ? Mathf.Clamp01(age / 0.012f)
                : Mathf.Pow(Mathf.Clamp01((0.22f - age) / 0.185f), 1.6f);
            foreach (var cut in pieces)
            {
                cut.startColor = cut.endColor = new Color(1f, 1f, 1f, alpha);
                cut.widthMultiplier = Mathf.Lerp(0.035f, 0.16f, alpha);
            }
            // The bright edge fades linearly over 0.095 s, well before the cut itself is gone.
            float flash = Mathf.Clamp01(1f - age / 0.095f);
            foreach (var core in cores)
            {
                core.startColor = core.endColor = new Color(.8f, .95f, 1f, flash);
                core.widthMultiplier = Mathf.Lerp(.008f, .035f, flash);
            }
            // The object is destroyed at 0.22 s, the moment the cut's alpha reaches zero.
            if (age >= 0.22f) Destroy(gameObject);
        }
    }

    public sealed class AshVisual : MonoBehaviour
    {
        /// <summary>
        /// The offset is measured from this object's position, and a puff whose clear flag is false
        /// is never shown.
        /// </summary>
        class Puff
        {
            public MeshRenderer renderer;
            public Vector3 offset;
            public float size;
            public float phase;
            public bool clear;
        }

        static readonly Vector3[] Axes = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        static float Frac(float f) => f - Mathf.Floor(f);

        // Uniform volume scatter using a cube-root radius; sample 0 sits at the centre.
        static Vector3 Sample(int i)
        {
            if (i == 0) return Vector3.zero; // exact centre
            // This picks a height in [-1, 1] and an angle that advances with the index; xy is the
            // circle radius at that height, so the point lies on the unit sphere before it is
            // scaled.
            float z = 1f - 2f * Frac(i * 0.7548777f);
            float theta = i * 2.3999631f;
            float radius = Mathf.Pow(Frac(i * 0.5698403f), 1f / 3f) * 0.82f;
            float xy = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(theta) * xy, z, Mathf.Sin(theta) * xy) * radius;
        }

        readonly List<Puff> cloud = new List<Puff>();
        readonly List<Puff> fire = new List<Puff>();
        readonly List<Puff> plume = new List<Puff>();
        MeshRenderer ignition;
        Vector3 mouth, aim;
        float radius, age;
        int worldMask;

        public void Configure(Vector3 startMouth, Vector3 direction, float size, int mask, float elapsed)
        {
            mouth = startMouth;
            // A near-zero direction falls back to world forward, so the ignition cue still has an
            // aim.
            aim = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            radius = Mathf.Clamp(size, 0.5f, 30f);
            worldMask = mask;
            // Passing elapsed starts the timeline part way through; negative values count as zero.
            age = Mathf.Max(0f, elapsed);
            Make(cloud, 144, AsumaVfx.SmokeMaterial, "placed ash", false);
            Make(fire, 128, AsumaVfx.FireMaterial, "volumetric ignition", true);
            for (int i = 0; i < 18; i++)
            {
                var renderer = AsumaVfx.Visual(transform, "mouth plume", AsumaVfx.Quad, AsumaVfx.SmokeMaterial);
                // f runs from 0 to 1 across the 18 puffs, placing them from the mouth to this
                // object's position and growing them from 0.18 to 0.32 of the radius.
                float f = i / 17f;
                var p = new Puff { renderer = renderer, offset = Vector3.Lerp(mouth, transform.position, f) - transform.position,
                    size = Mathf.Lerp(0.18f, radius * 0.32f, f), phase = f };
                p.clear = Clip(transform.position + p.offset, ref p.size);
                plume.Add(p);
            }
            ignition = AsumaVfx.Visual(transform, "small mouth ignition cue", AsumaVfx.Quad, AsumaVfx.FireMaterial);
        }

        void Make(List<Puff> list, int count, Material material, string name, bool blast)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 offset = Sample(i) * radius;
                // The base size varies by ±15% through a sine of the index.
                float size = radius * (blast ? 0.48f : 0.40f) * (1f + 0.15f * Mathf.Sin(i * 8.1f));
                // For radius 10 and an offset of 8, the size is capped at about 2.83.
                size = Mathf.Min(size, (radius - offset.magnitude) * 1.41421356f); // square inside sphere
                var renderer = AsumaVfx.Visual(transform, name, AsumaVfx.Quad, material);
                var p = new Puff { renderer = renderer, offset = offset, size = size, phase = Frac(i * 0.618034f) };
                p.clear = Clip(transform.position + p.offset, ref p.size);
                list.Add(p);
            }
        }

        /// <summary>
        /// A puff is hidden if world geometry lies between it and the centre. Otherwise six axis
        /// probes reach 0.71 of its size and shrink it to 1.4 times the nearest hit. For example,
        /// size 2 with a wall 0.5 above becomes 0.7. Sizes of 0.04 or less are hidden.
        /// </summary>
        bool Clip(Vector3 position, ref float size)
        {
            Vector3 delta = position - transform.position;
            if (delta.sqrMagnitude > 0.001f &&
                Physics.Raycast(transform.position, delta.normalized, out _, delta.magnitude, worldMask, QueryTriggerInteraction.Ignore))
                return false;
            foreach (var direction in Axes)
                if (Physics.Raycast(position, direction, out var wall, size * 0.71f, worldMask, QueryTriggerInteraction.Ignore))
                    size = Mathf.Min(size, wall.distance * 1.4f);
            return size > 0.04f;
        }

        void Draw(Puff p, Vector3 position, float size, Color color, int frame, Camera camera)
        {
            bool enabled = color.a > 0.001f && p.clear;
            p.renderer.enabled = enabled;
            if (!enabled) return;
            p.renderer.transform.position = position;
            p.renderer.transform.localScale = Vector3.one * size;
            if (camera) p.renderer.transform.rotation = camera.transform.rotation;
            // A negative frame shows the whole texture; otherwise one cell of an 8x8 sheet.
            var tint = frame < 0 ? new Vector4(1, 1, 0, 0)
                : new Vector4(.125f, .125f, (frame % 8) * .125f, 1f - (frame / 8 + 1) * .125f);
            AsumaVfx.Tint(p.renderer, color, tint);
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            var camera = Camera.main;
            // Cloud puffs move out from the centre and grow from 8% to full size between 0.24 and
            // 0.7 s.
            float settle = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.24f, 0.7f, age));
            // Smoke fades in to at most 0.82 between 0.22 and 0.48 s. It drops to 16% between 0.8
            // and 0.89 s as the fire starts, then reaches zero at 1.6 s.
            float hold = Mathf.SmoothStep(0f, 0.82f, Mathf.InverseLerp(0.22f, 0.48f, age))
                * Mathf.Clamp01((1.6f - age) / 0.80f) * Mathf.Lerp(1f, 0.16f, Mathf.InverseLerp(0.8f, 0.89f, age));
            foreach (var p in cloud)
                Draw(p, transform.position + p.offset * settle, p.size * Mathf.Lerp(.08f, 1f, settle),
                    new Color(.34f, .32f, .30f, hold), -1, camera);
            foreach (var p in plume)
            {
                // Each plume puff appears 0.12 s plus up to 0.18 s by its phase, ramps up over 0.1
                // s, and fades out between 0.44 and 0.6 s.
                float appear = Mathf.Clamp01((age - 0.12f - p.phase * 0.18f) / 0.10f)
                    * Mathf.Clamp01((0.6f - age) / 0.16f);
                Draw(p, transform.position + p.offset, p.size, new Color(.44f, .42f, .39f, appear * .78f), -1, camera);
            }
            float y = age - 0.8f;
            foreach (var p in fire)
            {
                float g = y - p.phase * 0.055f,
                    appear = g < 0f ? 0f : Mathf.Clamp01((0.9f - g) / 0.42f);
                // The phase picks a sheet row, and the column advances eight per second up to 7;
                // phase 0.3 at 0.3 s gives row 2, column 2, frame 18.
                int frame = (int)(p.phase * 8f) * 8 + Mathf.Clamp((int)(Mathf.Max(0f, g) * 8f), 0, 7);
                Draw(p, transform.position + p.offset, p.size, new Color(1f, .88f, .72f, appear), frame, camera);
            }
            // The cue shows the top-left cell briefly, just before the fire starts.
            ignition.enabled = age >= 0.735f && age < 0.815f;
            if (ignition.enabled)
            {
                ignition.transform.position = mouth + aim * 0.12f;
                ignition.transform.localScale = Vector3.one * 0.22f;
                if (camera) ignition.transform.rotation = camera.transform.rotation;
                AsumaVfx.Tint(ignition, new Color(1f, .92f, .72f, 1f), new Vector4(.125f, .125f, 0f, .875f));
            }
            // Destruction at 1.9 s comes after the smoke has ended at 1.6 s and the last fire has
            // ended near 1.76 s.
            if (age >= 1.9f) Destroy(gameObject);
        }
    }

    // Five held flames read as an ongoing burn rather than one repeat.
    public sealed class VictimBurnVisual : MonoBehaviour
    {
        MeshRenderer[] flames;
        float age, duration;

        public void Configure(float seconds)
        {
            // The duration is clamped to between 0.1 and 2 seconds.
            duration = Mathf.Clamp(seconds, 0.1f, 2f);
            flames = new MeshRenderer[5];
            for (int i = 0; i < flames.Length; i++)
            {
                flames[i] = AsumaVfx.Visual(transform, "victim flame", AsumaVfx.Quad, AsumaVfx.FireMaterial);
                // The flames are spread around a 0.3 circle at heights 0, 0.3 and 0.6, set by i %
                // 3.
                flames[i].transform.localPosition = new Vector3(Mathf.Sin(i * 2.4f), i % 3, Mathf.Cos(i * 2.4f)) * .3f;
                flames[i].transform.localScale = Vector3.one * 0.75f;
            }
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            var camera = Camera.main;
            for (int i = 0; i < flames.Length; i++)
            {
                if (camera) flames[i].transform.rotation = camera.transform.rotation;
                // The column advances eight per second and holds at 7. Each flame uses its own row
                // i, so the five flames do not look identical.
                int f = Mathf.Min(7, (int)(age * 8f));
                // Alpha fades over the final 0.3 s; with a 0.1 s duration it starts at only about
                // 0.33.
                AsumaVfx.Tint(flames[i], new Color(1, .82f, .6f, Mathf.Clamp01((duration - age) / 0.3f)),
                    new Vector4(.125f, .125f, f * .125f, 1f - (i + 1) * .125f));
            }
            if (age >= duration) Destroy(gameObject);
        }
    }
}
