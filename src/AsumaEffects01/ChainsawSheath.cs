/*
 * Builds and animates a glowing sheath mesh of two crossed strips, each with 120 cross-sections
 * along the blade's local z axis. Build must be called first: it fills the static knife-profile
 * table and creates the mesh topology, renderer and materials. Shape then lays out each station's
 * z, centre and half-width from an awakening value. LateUpdate rewrites every vertex, colour and
 * UV each frame, turning the strips toward the camera and scrolling noise, bands and flows, and
 * does nothing until both Build and Shape have run.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace AsumaEffects01
{
    // An animated glowing sheath around the blade, built as two crossed
    // ribbon strips along the blade's length.
    public sealed class ChainsawSheath : MonoBehaviour
    {
        /// <summary>
        /// Stations per strip.
        /// </summary>
        public const int N = 120;

        // Nine vertices per cross-section: five for the body strip, four for
        // the two glow crests.
        private const int PerStation = 9;
        /// <summary>
        /// Blade-local z of the first station; the sheath starts slightly behind z = 0.
        /// </summary>
        private const float Z0 = -0.075f;

        // Knife profile along blade z, sampled from the knife mesh vertices.
        private static float[] kz, kc, kh;
        /// <summary>
        /// The shared table is built once per process, and later calls return at once. Each of 24
        /// samples between Z0 and 0.155 takes the x range of knife vertices within 0.012 in z and
        /// stores its centre and half-width; a sample with no nearby vertex, or no knife mesh, gets
        /// centre 0 and half-width 0.020.
        /// </summary>
        private static void KnifeTable()
        {
            if (kz != null) return;
            var rim = AsumaVfx.KnifeMesh ? AsumaVfx.KnifeMesh.vertices : new Vector3[0];
            kz = new float[24]; kc = new float[24]; kh = new float[24];
            for (int i = 0; i < 24; i++)
            {
                float z = Mathf.Lerp(Z0, 0.155f, i / 23f);
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var v in rim)
                    if (Mathf.Abs(v.z - z) < 0.012f) { lo = Mathf.Min(lo, v.x); hi = Mathf.Max(hi, v.x); }
                if (lo > hi) { lo = -0.020f; hi = 0.020f; }
                kz[i] = z; kc[i] = (lo + hi) * 0.5f; kh[i] = (hi - lo) * 0.5f;
            }
        }
        /// <summary>
        /// Linear lookup in the table: below the first sample the first entry is used, and past the
        /// last (z above 0.155) the centre holds and the half-width is zero. Halfway between two
        /// samples gives their averages.
        /// </summary>
        private static void Knife(float zz, out float centre, out float half)
        {
            if (zz <= kz[0]) { centre = kc[0]; half = kh[0]; return; }
            for (int i = 1; i < kz.Length; i++)
                if (zz <= kz[i])
                {
                    float f = (zz - kz[i - 1]) / (kz[i] - kz[i - 1]);
                    centre = Mathf.Lerp(kc[i - 1], kc[i], f);
                    half = Mathf.Lerp(kh[i - 1], kh[i], f);
                    return;
                }
            centre = kc[kc.Length - 1]; half = 0f;
        }

        private readonly float[] z = new float[N];     // blade-local z of station
        private readonly float[] cx = new float[N];    // blade-local x of line centre
        private readonly float[] hw = new float[N];    // line half-width
        private readonly float[] amp = new float[N];   // shimmer amplitude gate
        private Mesh mesh;
        private MeshRenderer rend;
        private Vector3[] v;
        private Color[] c;
        private Vector2[] uv;

        /// <summary>
        /// Negative until Shape runs; LateUpdate uses it as its ready check.
        /// </summary>
        private float length = -1f;
        private float width, lobe, streakLen, bandLen;
        private float awake;

        // Flow counters accumulate dt·speed and are never re-read from the
        // clock, so no rate change can produce a phase jump.
        private float flowBody, flowGlow, bandPhase, shimmer;
        public float Speed = 1.6f;
        public float Energy = 1f, Alpha = 1f;

        /// <summary>
        /// While set, band travel speeds up 1.5 times, shimmer 1.4 times, and crest opacity uses 1
        /// instead of 0.78.
        /// </summary>
        public bool Strike;

        public Vector3 TipLocal
        {
            get { return new Vector3(cx[N - 1], 0f, z[N - 1]); }
        }

        public float Spacing
        {
            get { return lobe; }
        }

        public float Tooth
        {
            get { return 0f; }
        }

        /// <summary>
        /// Triangles (a0, b0, a1) and (a1, b0, b1) join segment a0–a1 on one station to b0–b1 on
        /// the next, with one fixed winding.
        /// </summary>
        private static void Quad(System.Collections.Generic.List<int> t, int a0, int a1, int b0, int b1)
        { t.Add(a0); t.Add(b0); t.Add(a1); t.Add(a1); t.Add(b0); t.Add(b1); }

        public void Build(Material body, Material glow)
        {
            KnifeTable();
            mesh = new Mesh { name = "Asuma chakra sheath" };
            mesh.MarkDynamic();
            // 2 strips × 120 stations × 9 vertices gives 2160 vertices; the arrays start zeroed
            // and are filled by LateUpdate.
            int rings = 2 * N, verts = rings * PerStation;
            v = new Vector3[verts]; c = new Color[verts]; uv = new Vector2[verts];
            var bt = new System.Collections.Generic.List<int>();
            var gt = new System.Collections.Generic.List<int>();
            for (int k = 0; k < 2; k++)
                for (int s = 0; s + 1 < N; s++)
                {
                    // Vertex base of station s on strip k; bq is the same lane on the next
                    // station, and only N-1 segments per strip are joined, so the two strips stay
                    // separate.
                    int a = (k * N + s) * PerStation;
                    int bq = a + PerStation;
                    // submesh 0: body strips over vertices 0-4; submesh 1: glow crests 5-6 and 7-8
                    for (int i = 0; i < 4; i++) Quad(bt, a + i, a + i + 1, bq + i, bq + i + 1);
                    Quad(gt, a + 5, a + 6, bq + 5, bq + 6);
                    Quad(gt, a + 7, a + 8, bq + 7, bq + 8);
                }
            mesh.vertices = v; mesh.colors = c; mesh.uv = uv;
            mesh.subMeshCount = 2;
            mesh.SetTriangles(bt, 0);
            mesh.SetTriangles(gt, 1);
            // Fixed bounds spanning z -0.3 to 3.1 and ±1.5 in x and y cover the longest sheath,
            // 2.65, so they need no recalculation while vertices change every frame.
            mesh.bounds = new Bounds(new Vector3(0f, 0f, 1.4f), new Vector3(3f, 3f, 3.4f));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            rend = gameObject.AddComponent<MeshRenderer>();
            // Material order matches submesh order: body first, glow second.
            rend.sharedMaterials = new[] { body, glow };
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        // Lays out the stations for the given awakening; skipped when the
        // length would not change.
        public void Shape(float awakening)
        {
            // Lerp clamps awakening to 0..1, giving lengths from 0.55 to 2.65.
            float newLength = Mathf.Lerp(0.55f, 2.65f, awakening);
            if (Mathf.Abs(newLength - length) < 0.0005f) return;
            length = newLength; awake = awakening;
            width = Mathf.Lerp(0.034f, 0.04f, awakening);
            lobe = Mathf.Lerp(0.06f, 0.20f, awakening);
            streakLen = Mathf.Lerp(0.42f, 1.50f, awakening);
            bandLen = Mathf.Lerp(0.24f, 0.95f, awakening);

            // The centreline bends by integrating a slope that eases from -2°
            // at the base to the tip angle.
            float tipAngle = Mathf.Lerp(-12f, -7f, awakening) * Mathf.Deg2Rad;
            float baseAngle = -2f * Mathf.Deg2Rad;
            // offset is the accumulated x shift: each step adds tan(angle) times the z step. Up to
            // z = 0.02 the angle holds at -2°; the tip angle is -12° at awakening 0 and -7° at
            // awakening 1.
            float offset = 0f;
            for (int i = 0; i < N; i++)
            {
                float u = i / (float)(N - 1);
                float zz = Mathf.Lerp(Z0, newLength, u);
                z[i] = zz;
                if (i > 0)
                    offset += Mathf.Tan(Mathf.Lerp(baseAngle, tipAngle,
                        Mathf.Clamp01((zz - 0.020f) / (newLength - 0.020f)))) * (zz - z[i - 1]);

                Knife(zz, out float kc, out float kh);
                // Near the base the centre follows the knife profile; between z -0.01 and 0.06 it
                // blends smoothly into the bent line, which sits 0.002 off the axis.
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.01f, 0.06f, zz));
                float bent = 0.002f + offset;
                cx[i] = Mathf.Lerp(kc, bent, fade);
                // Half-width grows from 1 to 1.12 times width over the first 30% of the length,
                // then narrows to zero at the tip; at 65% it is 1.12 × 0.5^0.75, about 0.67.
                float mix = Mathf.Clamp01(zz / Mathf.Max(0.01f, newLength));
                float half = mix < 0.30f
                    ? Mathf.Lerp(1f, 1.12f, mix / 0.30f)
                    : 1.12f * Mathf.Pow(Mathf.Clamp01(1f - (mix - 0.30f) / 0.70f), 0.75f);
                float hw0 = width * half;
                // Along the knife the sheath is at least 1.3 times the knife's half-width; behind
                // z = 0 width is ignored and the larger of that and 0.012 is used.
                if (zz < 0.155f) hw0 = Mathf.Max(hw0, kh * 1.30f);
                if (zz < 0f)     hw0 = Mathf.Max(kh * 1.30f, 0.012f);
                hw[i] = hw0;
                // Amplitude is full until the last 6% of stations, reaches zero at the tip, and is
                // halved behind z = 0.
                amp[i] = Mathf.Clamp01((1f - u) / 0.06f) * (zz < 0f ? 0.5f : 1f);
            }
        }

        // Three layers of Perlin noise drifting along the length, in -1..1.
        private static float Shimmer(float s, float t, float seed, float fast)
        {
            // The weights 0.45, 0.30 and 0.25 sum to one; seed separates the layers and fast sets
            // the third layer's drift rate.
            float a = Mathf.PerlinNoise(s - t * 2.6f, seed + t * 1.7f);
            float b = Mathf.PerlinNoise(s * 2.3f - t * 4.1f, seed * 1.9f + 5.3f + t * 2.9f);
            float d = Mathf.PerlinNoise(s * 4.7f + t * 1.3f, seed + 11.1f + t * fast);
            return (a * 0.45f + b * 0.30f + d * 0.25f) * 2f - 1f;
        }

        private void LateUpdate()
        {
            if (mesh == null || length < 0f) return;
            // A missing setting counts as level 1; levels 0 and 2 scale glow, band speed and tip
            // boost down or up.
            int level = DordaLio.Tuning.BladeEdgeIntensity != null
                ? Mathf.Clamp(DordaLio.Tuning.BladeEdgeIntensity.Value, 0, 2) : 1;
            float glowMul = level == 2 ? 1.5f : (level == 0 ? 0.5f : 1f);
            float bandMul = level == 2 ? 1.3f : (level == 0 ? 0.7f : 1f);
            float tipBoost = level == 2 ? 1.35f : (level == 0 ? 0.5f : 1f);
            float dt = Time.deltaTime;
            // Dividing by streakLen, which fx divides by too, keeps the texture moving at Speed ×
            // 0.55 units of blade length per second at any awakening.
            flowBody += dt * Speed * 0.55f * bandMul / streakLen;
            flowGlow += dt * Speed * 0.95f * bandMul / streakLen;
            bandPhase += dt * Mathf.Lerp(2.4f, 1.7f, awake) * bandMul * (Strike ? 1.5f : 1f);
            shimmer += dt * bandMul * 2.4f * (Strike ? 1.4f : 1f);
            float e = Energy, al = Alpha;

            // Chord across the camera in local x.
            Vector3 dim = Vector3.right;
            var camera = Camera.main;
            if (camera) {
                // The camera position, taken into blade-local space relative to the sheath's
                // midpoint and crossed with the blade axis, gives a width direction perpendicular
                // to both, so the strip faces the camera; with the camera on the axis the cross is
                // near zero and local x is kept.
                Vector3 rel = transform.InverseTransformPoint(camera.transform.position) -
                              new Vector3(0f, 0f, length * 0.5f);
                Vector3 cross = Vector3.Cross(Vector3.forward, rel);
                if (cross.sqrMagnitude > 1e-6f) dim = cross.normalized;
            }
            // The second strip is turned 35° about the blade axis, 0.8 as wide, at half opacity
            // and with shifted noise seeds.
            Vector3 tiltedAxis = Quaternion.AngleAxis(35f, Vector3.forward) * dim;
            float ghostBase = Mathf.Lerp(1.55f, 1.40f, awake);

            for (int k = 0; k < 2; k++)
            {
                Vector3 ax = k == 0 ? dim : tiltedAxis;
                float headMul = k == 0 ? 1f : 0.8f;
                float breadth = k == 0 ? 1f : 0.5f;
                float off = k * 7.3f;
                for (int s = 0; s < N; s++)
                {
                    int b = (k * N + s) * PerStation;
                    float zz = z[s];
                    Vector3 cc = new Vector3(cx[s], 0f, zz);
                    float hwBody = hw[s] * headMul, th = zz / lobe, pulse = 0.85f * glowMul * amp[s];
                    // Outer edges sit near ghostBase half-widths (1.55 falling to 1.40 with
                    // awakening), pushed by shimmer but never inside 0.9, while inner vertices sit
                    // near 0.68, so each side holds an inner and an outer band.
                    float ghA = ghostBase + pulse * 1.6f * Shimmer(th, shimmer, 1.3f + off, 14f); ghA = Mathf.Max(0.9f, ghA);
                    float ghB = ghostBase + pulse * 1.6f * Shimmer(th + 3.7f, shimmer, 4.9f + off, 14f); ghB = Mathf.Max(0.9f, ghB);
                    float dA = hwBody * (0.68f + pulse * 0.35f * Shimmer(th, shimmer, 1.3f + off, 14f));
                    float dB = hwBody * (0.68f + pulse * 0.35f * Shimmer(th + 3.7f, shimmer, 4.9f + off, 14f));
                    // hp is a band travelling along z with period bandLen; cubing the 0..1 sine
                    // makes it peak narrowly at 1 and stay near zero for most of the cycle.
                    float hp = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * (zz / bandLen - bandPhase)), 3f);
                    // At level 1, tipMul is 1.65 when hp is 1 and 0.55 when hp is 0, never below
                    // 0.25.
                    float tipMul = Mathf.Max(0.25f, 1f + tipBoost * (1.1f * hp - 0.45f));

                    v[b + 0] = cc - ax * (hwBody * ghA);
                    v[b + 1] = cc - ax * dA;
                    v[b + 2] = cc;
                    v[b + 3] = cc + ax * dB;
                    v[b + 4] = cc + ax * (hwBody * ghB);
                    float ep = breadth * al;
                    // Outer vertices have zero alpha so the body fades at its edges; Energy scales
                    // the inner colours' red and green, and Alpha times breadth their opacity.
                    c[b + 0] = new Color(0.30f, 0.62f, 1f, 0f);
                    c[b + 1] = new Color(0.05f * e, 0.33f * e, 1f, ep * (0.66f + 0.10f * hp));
                    c[b + 2] = new Color(0.20f * e, 0.56f * e, 1f, ep * (0.86f + 0.10f * hp));
                    c[b + 3] = c[b + 1];
                    c[b + 4] = c[b + 0];
                    float fx = zz / streakLen - flowBody;
                    // U scrolls along the blade and V runs 0 to 1 across vertices 0–4; the loop
                    // also writes 5–8, which the crest code overwrites.
                    for (int i = 0; i < PerStation; i++) uv[b + i] = new Vector2(fx, i * 0.25f);

                    // Narrow glow crests along the centre.
                    float gfac = 0.55f + 0.25f * hp;
                    // Each crest runs from just past the edge to 0.08 half-widths from the centre;
                    // its outer vertex has zero alpha and its inner one carries the colour.
                    v[b + 5] = cc - ax * (hwBody * (1.05f + (ghA - 1f) * 0.35f));
                    v[b + 6] = cc - ax * (hwBody * 0.08f);
                    v[b + 7] = cc + ax * (hwBody * 0.08f);
                    v[b + 8] = cc + ax * (hwBody * (1.05f + (ghB - 1f) * 0.35f));
                    float gp = (Strike ? 1f : 0.78f) * al * breadth * tipMul * gfac;
                    Color mid = new Color(Mathf.Lerp(0.35f, 0.7f, hp) * e, Mathf.Lerp(0.72f, 0.92f, hp), 1f,
                        Mathf.Clamp01(gp));
                    c[b + 5] = new Color(mid.r, mid.g, mid.b, 0f);
                    c[b + 6] = mid;  c[b + 7] = mid;
                    c[b + 8] = c[b + 5];
                    // Offset fx so the two crests sway out of phase.
                    float fx2 = zz / (streakLen * 0.8f) - flowGlow;
                    uv[b + 5] = new Vector2(fx2, 0.1f);
                    uv[b + 6] = new Vector2(fx2, 0.45f);
                    uv[b + 7] = new Vector2(fx2 + 0.37f, 0.55f);
                    uv[b + 8] = new Vector2(fx2 + 0.37f, 0.9f);
                }
            }
            // The arrays are reused and reassigned whole each frame; the vertex count never
            // changes, so the triangles stay valid.
            mesh.vertices = v;
            mesh.colors = c;
            mesh.uv = uv;
        }

        // Blade-local point on the outline at the station nearest arc
        // fraction u, on side ±1.
        public Vector3 Outline(float u, float side)
        {
            // Rounds to the nearest station, so u = 0.5 picks station 60 of 0–119; before Shape
            // runs the arrays read zero.
            int station = Mathf.Clamp(Mathf.RoundToInt(u * (N - 1)), 0, N - 1);
            return new Vector3(cx[station] + side * hw[station] * 1.30f, 0f, z[station]);
        }

        // Blade-local point offset from the centreline by bias half-widths.
        public Vector3 Centre(float u, float bias)
        {
            // Bias 0 is the centreline and ±1 the stored half-width, inside the 1.3 factor Outline
            // uses.
            int station = Mathf.Clamp(Mathf.RoundToInt(u * (N - 1)), 0, N - 1);
            return new Vector3(cx[station] + bias * hw[station], 0f, z[station]);
        }
    }
}
