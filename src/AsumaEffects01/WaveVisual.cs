/*
 * Three self-running visual effects. ClinkSpark is a short spark burst: its static Spawn builds
 * the renderers and randomizes spark velocities, and the TimedFx base then drives Tick each frame.
 * WaveVisual builds a crescent mesh and animates a rolled crescent with trailing streaks; it must
 * have Configure called before its first Update. While it lives, each frame it sparks every enemy
 * it overlaps, at most once per HealthComponent, and at a fixed interval spawns a WakePuff on
 * ground found by a downward raycast. WakePuff is a billboard that drifts, grows and fades.
 */
namespace AsumaEffects01 {
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;
    using DordaLio;
    using RoR2;

    /// <summary>
    /// Its renderers and the spark arrays are filled only by Spawn, so the component works only
    /// when created through Spawn.
    /// </summary>
    public sealed class ClinkSpark : TimedFx {
    MeshRenderer flash; MeshRenderer halo; MeshRenderer ring;
    LineRenderer[] star; LineRenderer[] sparks; Vector3[] sparkVelocity; Vector3[] sparkPosition;

    public static void Spawn(Vector3 at) {
        // When FxKit is not Ready nothing is created and no error is raised.
        if (!FxKit.Ready) return;
        var root = new GameObject("Asuma blade clink"); root.transform.position = at;
        var clink = root.AddComponent<ClinkSpark>(); clink.life = 0.42f;
        clink.halo  = FxKit.MeshPart(root.transform, "halo",  FxKit.Quad, FxKit.SoftAdd);
        clink.flash = FxKit.MeshPart(root.transform, "flash", FxKit.Quad, FxKit.SoftAdd);
        clink.ring  = FxKit.MeshPart(root.transform, "ring",  FxKit.RingMesh, FxKit.RingMat);
        clink.star = new LineRenderer[4];
        for (int i = 0; i < 4; i++) {
            clink.star[i] = FxKit.Line(root.transform, "glint", FxKit.CrackleMat, 2, true);
            clink.star[i].widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));
            }
        // sparkVelocity and sparkPosition hold each spark's velocity and position, in step with sparks.
        clink.sparks = new LineRenderer[16]; clink.sparkVelocity = new Vector3[16]; clink.sparkPosition = new Vector3[16];
        for (int i = 0; i < 16; i++) {
            clink.sparks[i] = FxKit.Line(root.transform, "spark", FxKit.CrackleMat, 2, true);
            // A random direction is pushed upward by 0.6 and renormalized, so most sparks fly up;
            // speed is 3.5 to 7.5 units per second.
            clink.sparkVelocity[i] = (UnityEngine.Random.onUnitSphere + Vector3.up * 0.6f).normalized * UnityEngine.Random.Range(3.5f, 7.5f);
            clink.sparkPosition[i] = at;
            clink.sparks[i].widthMultiplier = 0.03f;
            }
        }

    protected override void Tick(float t) {
        Camera cam = Camera.main;
        Vector3 c = transform.position;
        float dt = Time.deltaTime;
        // Without a main camera, identity rotation and world axes stand in for the camera basis
        // below.
        Quaternion q = cam ? cam.transform.rotation : Quaternion.identity;
        flash.transform.rotation = halo.transform.rotation = q;
        // Reaches zero once age hits 0.12, so the flash and the star glints are gone well before
        // the 0.42 lifetime ends.
        float flashAlpha = Mathf.Clamp01(1f - age / 0.12f);
        flash.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.4f, Mathf.Clamp01(age / 0.05f));
        FxKit.Paint(flash, new Color(1f, 0.97f, 0.88f, flashAlpha));
        halo.transform.localScale = Vector3.one * Mathf.Lerp(1.2f, 3.2f, t);
        FxKit.Paint(halo, new Color(1f, 0.78f, 0.45f, (1 - t) * 0.55f));
        ring.transform.rotation = q * Quaternion.Euler(90, 0, 0);
        // Ease-out cubic over the first half of t: at t 0.25 the input is 0.5, giving 1 - 0.125 =
        // 0.875 and a scale of about 1.41. The ring is full size at t 0.5, and its alpha reaches
        // zero at the same point.
        ring.transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 1.6f, 1 - Mathf.Pow(1 - Mathf.Clamp01(t * 2f), 3));
        FxKit.Paint(ring, new Color(1f, 0.95f, 0.85f, Mathf.Clamp01(1 - t * 2f)));
        Vector3 right = cam ? cam.transform.right : Vector3.right, up = cam ? cam.transform.up : Vector3.up;
        for (int i = 0; i < 4; i++) {
            // Angles in the camera plane are 0, 67.5, 90 and 157.5 degrees for i = 0 to 3, so the
            // rays form an uneven star.
            Vector3 dir = Quaternion.AngleAxis(i * 45f + 22.5f * (i % 2), cam ? cam.transform.forward : Vector3.forward) * right;
            // Even rays have half-length 1.3 and odd rays 0.7, each starting at 40 percent and
            // growing to full length within 0.05 seconds of age.
            float len = (i % 2 == 0 ? 1.3f : 0.7f) * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(age / 0.05f));
            star[i].SetPosition(0, c - dir * len); star[i].SetPosition(1, c + dir * len);
            star[i].widthMultiplier = 0.07f;
            star[i].startColor = star[i].endColor = new Color(1f, 0.98f, 0.92f, flashAlpha);
            }
        for (int i = 0; i < sparks.Length; i++) {
            // The velocity update comes before the position update, with gravity scaled to 0.8, so
            // sparks arc downward.
            sparkVelocity[i] += Physics.gravity * dt * 0.8f; sparkPosition[i] += sparkVelocity[i] * dt;
            // The tail sits 0.03 seconds behind along the velocity, so a spark at 5 units per
            // second draws a 0.15-unit streak that stretches and turns as it falls.
            sparks[i].SetPosition(0, sparkPosition[i] - sparkVelocity[i] * 0.03f); sparks[i].SetPosition(1, sparkPosition[i]);
            // The tail is fully transparent, so each spark fades toward its trailing end.
            sparks[i].startColor = new Color(1f, 0.75f, 0.4f, 0);
            sparks[i].endColor = new Color(1, 0.95f, 0.8f, Mathf.Clamp01(1 - t * 1.2f));
            }
        }
    }

    /// <summary>
    /// Must be configured with Configure before its first Update. Roll is read every frame, so it
    /// can be changed while the slash is alive.
    /// </summary>
    public sealed class WaveVisual : MonoBehaviour {
    // positive degrees sweep toward +X.
    public const float Span = 65f, Radius = 3.6f, Lead = 1.2f;
    /// <summary>
    /// Returns a point on a horizontal circle centered at (0, y, -2.4), with radius Radius minus
    /// inset. At deg 0 and inset 0 the point is (0, y, 1.2); at deg 65 it is about (3.26, y,
    /// -0.88).
    /// </summary>
    static Vector3 Arc(float deg, float inset, float y) {
        float rad = deg * Mathf.Deg2Rad;
        Vector3 radial = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        return new Vector3(0f, y, -2.4f) + radial * (Radius - inset);
        }
    /// <summary>
    /// Both tapers are 1 at deg 0 and fall to 0 at ±Span. The exponent sets how fast: 0.5 keeps the
    /// width fuller toward the tips than 0.9.
    /// </summary>
    static float Taper(float deg) { return Mathf.Pow(Mathf.Clamp01(Mathf.Cos(deg / Span * Mathf.PI * 0.5f)), 0.5f); }
    static float MoonTaper(float deg) { return Mathf.Pow(Mathf.Clamp01(Mathf.Cos(deg / Span * Mathf.PI * 0.5f)), 0.9f); }

    /// <summary>
    /// Generates 57 columns from -Span to +Span, each with 16 vertices: 9 body rows, 5 rib rows and
    /// 2 strip rows, in that order. Submesh 0 holds the body and strip, submesh 1 the rib.
    /// </summary>
    public static Mesh BuildCrescent() {
        var v = new System.Collections.Generic.List<Vector3>();
        var c = new System.Collections.Generic.List<Color>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var tri = new System.Collections.Generic.List<int>();
        var glow = new System.Collections.Generic.List<int>();
        // edge gives each body row's vertical position from top to bottom, and keep its alpha, so
        // the body is opaque only at its middle row.
        float[] edge = { 1, 0.75f, 0.5f, 0.25f, 0, -0.25f, -0.5f, -0.75f, -1 };
        float[] keep = { 0, 0.45f, 0.8f, 0.95f, 1, 0.95f, 0.8f, 0.45f, 0 };
        Color[] halo = {
            new Color(0.08f, 0.40f, 1.00f), new Color(0.12f, 0.50f, 1.00f),
            new Color(0.22f, 0.66f, 1.00f), new Color(0.40f, 0.80f, 1.00f), new Color(0.70f, 0.93f, 1.00f),
            new Color(0.40f, 0.80f, 1.00f), new Color(0.22f, 0.66f, 1.00f),
            new Color(0.12f, 0.50f, 1.00f), new Color(0.08f, 0.40f, 1.00f) };
        // The rib is a narrower band through the middle, brightest at k = 2, where rib is 0.
        float[] rib = { 0.3f, 0.08f, 0f, -0.08f, -0.3f };
        float[] ribAlpha = { 0f, 0.45f, 1f, 0.45f, 0f };
        float[] strip = { 0f, 0.4f };
        float[] stripAlpha = { 0.55f, 0f };
        // Changing D changes the vertex count, 16 × (D + 1), but the index math below still holds
        // because it also uses the stride of 16.
        const int D = 56;
        for (int d = 0; d <= D; d++) {
            float deg = Mathf.Lerp(-Span, Span, d / (float)D);
            float taper = MoonTaper(deg);
            // s is 0 at the crescent's middle and 1 at either tip, and is used as the u
            // coordinate.
            float s = Mathf.Abs(deg) / Span;
            for (int row = 0; row <= 8; row++) {
                // At deg 0, row 0 lies at y = 1.1 with inset 0.45 (radius 3.15), and row 4 at y =
                // 0 with inset 0.05. The outer rows are pulled inward, which curves the
                // cross-section.
                float y = edge[row] * 1.10f * taper;
                v.Add(Arc(deg, (0.05f + 0.40f * edge[row] * edge[row]) * taper, y));
                Color h = halo[row];
                c.Add(new Color(h.r, h.g, h.b, keep[row]));
                uv.Add(new Vector2(s, row / 8f));
                }
            for (int k = 0; k < 5; k++) {
                v.Add(Arc(deg, (0.02f + 0.30f * rib[k] * rib[k]) * taper, rib[k] * taper));
                c.Add(new Color(0.9f, 0.98f, 1f, ribAlpha[k]));
                uv.Add(new Vector2(s, k / 4f));
                }
            for (int k = 0; k < 2; k++) {
                v.Add(Arc(deg, strip[k] * taper, 0f));
                c.Add(new Color(0.45f, 0.84f, 1f, stripAlpha[k]));
                uv.Add(new Vector2(s, k));
                }
            }
        // b0 and c0 are the first vertices of neighboring columns, so each pair of triangles spans
        // one column step.
        for (int d = 0; d < D; d++) {
            int b0 = d * 16, c0 = (d + 1) * 16;
            for (int row = 0; row < 8; row++) {
                tri.Add(b0 + row); tri.Add(c0 + row); tri.Add(b0 + row + 1);
                tri.Add(b0 + row + 1); tri.Add(c0 + row); tri.Add(c0 + row + 1);
                }
            // Vertices 14 and 15 are the two strip vertices, joined into one quad per column step.
            tri.Add(b0 + 14); tri.Add(c0 + 14); tri.Add(b0 + 15);
            tri.Add(b0 + 15); tri.Add(c0 + 14); tri.Add(c0 + 15);
            // Rib vertices are 9 to 13; four row pairs give four quads per step.
            for (int row = 9; row < 13; row++) {
                glow.Add(b0 + row); glow.Add(c0 + row); glow.Add(b0 + row + 1);
                glow.Add(b0 + row + 1); glow.Add(c0 + row); glow.Add(c0 + row + 1);
                }
            }
        var m = new Mesh { name = "Asuma crescent-moon wind slash" };
        m.vertices = v.ToArray(); m.colors = c.ToArray(); m.uv = uv.ToArray();
        m.subMeshCount = 2;
        m.SetTriangles(tri, 0); m.SetTriangles(glow, 1);
        m.RecalculateNormals(); m.RecalculateBounds();
        UnityEngine.Object.DontDestroyOnLoad(m);
        return m;
        }

    const float Grow = 0.05f;
    Transform pivot; Transform streakPivot;
    MeshRenderer body; MeshRenderer chakra; MeshRenderer edge;
    float age; float life; float nextDust;
    LineRenderer[] streaks; float[] sA; float[] sLen;
    float[] sSpeed; float[] sInset; float[] sY; float[] sW; float[] sDelay; bool[] smoke;
    public float Roll;

    public void Configure(float duration) {
        FxKit.Prepare(AsumaVfx.RuntimeDirectory);
        // The duration is clamped to 0.1 to 10 seconds, so zero or a huge value still ends the
        // effect.
        life = Mathf.Clamp(duration, 0.1f, 10f);
        pivot = new GameObject("rolled crescent").transform;
        pivot.SetParent(transform, false);
        pivot.localScale = Vector3.one * 2.8f;
        body = FxKit.MeshPart(pivot, "slash00 crescent body", FxKit.Slash00, FxKit.WaveBody);
        body.transform.localScale = new Vector3(1f, 6f, 1f);
        chakra = FxKit.MeshPart(pivot, "slash02_01 chakra noise", FxKit.SlashChakra, FxKit.WaveChakra);
        chakra.transform.localScale = new Vector3(1f, 4f, 1f);
        edge = FxKit.MeshPart(pivot, "slash01 bright leading edge", FxKit.Slash01, FxKit.WaveEdge);
        edge.transform.localPosition = new Vector3(0, 0, 0.03f);
        streakPivot = new GameObject("trailing streaks").transform;
        streakPivot.SetParent(transform, false);
        streaks = new LineRenderer[14];
        sA = new float[14]; sLen = new float[14]; sSpeed = new float[14];
        sInset = new float[14]; sY = new float[14]; sW = new float[14]; sDelay = new float[14];
        smoke = new bool[14];
        for (int i = 0; i < 14; i++) {
            // The first nine streaks are thin wind lines and the last five are wider, fainter
            // smoke.
            smoke[i] = i >= 9;
            var l = FxKit.Line(streakPivot, smoke[i] ? "smoke streak" : "wind streak",
                              smoke[i] ? FxKit.SmokeStreakMat : FxKit.StreakMat, 10, false);
            l.widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.35f, 1), new Keyframe(1, 0));
            l.numCapVertices = 0;
            streaks[i] = l;
            // Even streaks sweep toward positive degrees and odd ones toward negative. sA, sLen
            // and sSpeed share the side's sign, so each tail trails back toward the center.
            float side = i % 2 == 0 ? 1 : -1;
            sA[i] = side * UnityEngine.Random.Range(2f, 30f);
            sLen[i] = UnityEngine.Random.Range(14f, 30f) * side;
            sSpeed[i] = side * UnityEngine.Random.Range(45f, 85f);
            sInset[i] = smoke[i] ? UnityEngine.Random.Range(0.6f, 1.3f) : UnityEngine.Random.Range(0.35f, 1f);
            sY[i] = UnityEngine.Random.Range(-0.7f, 0.7f) * (smoke[i] ? 0.5f : 1f);
            sW[i] = smoke[i] ? UnityEngine.Random.Range(0.22f, 0.34f) : UnityEngine.Random.Range(0.04f, 0.085f);
            sDelay[i] = UnityEngine.Random.Range(0f, 0.08f);
            }
        }

    /// <summary>
    /// Records every HealthComponent already sparked, so an enemy with several hurtboxes, or one
    /// hit again on later frames, sparks only once per wave.
    /// </summary>
    readonly HashSet<HealthComponent> flashed = new HashSet<HealthComponent>();
    void Update() {
        age += Time.deltaTime;
        pivot.localRotation = streakPivot.localRotation = Quaternion.Euler(0, 0, Roll);
        // Fades in over 0.05 seconds and out over the last 0.18 seconds. With life 0.6, at age 0.5
        // outK is 0.1 / 0.18 ≈ 0.56.
        float inK = Mathf.Clamp01(age / Grow), outK = Mathf.Clamp01((life - age) / 0.18f);
        float alpha = inK * outK;
        // Starts at 75 percent size and reaches full size at age 0.1.
        float appear = Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(age / 0.1f));
        pivot.localScale = Vector3.one * 2.8f * appear;
        streakPivot.localScale = Vector3.one * appear;
        FxKit.Paint(body, new Color(0.20f, 0.55f, 1f, 0.90f * alpha), new Vector4(1, 1, -age * 1.4f, 0));
        FxKit.Paint(edge, new Color(0.80f, 0.95f, 1f, alpha * (0.85f + 0.15f * Mathf.Sin(age * 40f))),
                   new Vector4(1, 1, -age * 2.1f, 0));
        FxKit.Paint(chakra, new Color(0.35f, 0.75f, 1f, 0.65f * alpha), new Vector4(1, 1, 0, -age * 2f));
        for (int i = 0; i < streaks.Length; i++) {
            // The head angle moves at sSpeed degrees per second once sDelay has passed. For
            // example, sA 10, speed 60 and delay 0.05 give 40 degrees at age 0.55.
            float deg = sA[i] + sSpeed[i] * Mathf.Max(0, age - sDelay[i]);
            var l = streaks[i]; float extent = Mathf.Abs(deg) / Span;
            // Full strength while the head is within 75 percent of Span, fading to zero at 105
            // percent. At the tip (extent 1) edgeK is about 0.17.
            float edgeK = Mathf.Clamp01((1.05f - extent) / 0.3f);
            float streakAge = Mathf.Max(0, age - sDelay[i]);
            float streakIn = Mathf.Clamp01(streakAge / 0.06f);
            float streakAlpha = streakIn * edgeK * alpha;
            for (int v = 0; v < 10; v++) {
                float along = deg - sLen[i] * v / 9f;
                // Points that would fall past a tip are clamped onto it, so the tail bunches at
                // the tip instead of leaving the crescent.
                along = Mathf.Clamp(along, -Span, Span);
                l.SetPosition(v, Arc(along, sInset[i] * MoonTaper(along) + 0.10f, sY[i] * MoonTaper(along)));
                }
            l.widthMultiplier = sW[i];
            if (smoke[i]) {
                l.startColor = new Color(0.62f, 0.78f, 0.88f, streakAlpha * 0.38f);
                l.endColor = new Color(0.55f, 0.72f, 0.85f, 0);
            } else {
                l.startColor = new Color(0.92f, 0.99f, 1f, streakAlpha * 0.95f);
                l.endColor = new Color(0.45f, 0.82f, 1f, 0f);
                }
            }
        // The box is centered on the slash, oriented with it, 2 units tall and sized horizontally
        // by WaveHalfExtents. Trigger colliders are included.
        Collider[] hits = Physics.OverlapBox(transform.position,
            new Vector3(AsumaVfx.WaveHalfExtents.x, 1f, AsumaVfx.WaveHalfExtents.z),
            transform.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
        foreach (var col in hits) {
            HurtBox hb = col.GetComponent<HurtBox>();
            // Skips colliders without a HurtBox or health, anything on the player team, and
            // anything already in flashed. Add returns false on a repeat, so one call both tests
            // and records.
            if (!hb || !hb.healthComponent || hb.teamIndex == TeamIndex.Player || !flashed.Add(hb.healthComponent)) continue;
                WindCutSpark.Spawn(col.ClosestPoint(transform.position), transform.forward, 1.1f);
            }
        // nextDust starts at 0, so dust is raised on the first frame, then at most once every
        // 0.045 seconds and never more than once per frame.
        if (Time.time >= nextDust) {
            nextDust = Time.time + 0.045f;
            RaycastHit gh;
            // Dust appears only where world geometry lies within 1.5 units below the slash.
            if (Physics.Raycast(transform.position, Vector3.down, out gh, 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) WakePuff.Spawn(gh.point, transform.forward);
            }
        // Destruction is checked after this frame's drawing, hits and dust, so the last frame is
        // still processed.
        if (age >= life) Destroy(gameObject);
        }
    }

    // small soft puff that grows and fades; spawned along a wave's path
    public sealed class WakePuff : TimedFx {
    MeshRenderer puff; Vector3 drift;
    /// <summary>
    /// Spawns 0.2 units above the given point with a 0.8-second life. fwd sets only the axis of the
    /// sideways drift.
    /// </summary>
    public static void Spawn(Vector3 at, Vector3 fwd) {
        var root = new GameObject("Asuma wave dust wake"); root.transform.position = at + Vector3.up * 0.2f;
        var wake = root.AddComponent<WakePuff>(); wake.life = 0.8f;
        wake.puff = FxKit.MeshPart(root.transform, "puff", FxKit.Quad, FxKit.DustMat);
        // Cross(up, fwd) is horizontal and perpendicular to fwd, so puffs drift up and to a random
        // side of the slash's path.
        wake.drift = Vector3.up * 0.9f + Vector3.Cross(Vector3.up, fwd) * UnityEngine.Random.Range(-1.2f, 1.2f);
        }
    protected override void Tick(float t) {
        Camera cam = Camera.main; if (cam) puff.transform.rotation = cam.transform.rotation;
        // The drift is scaled by 1 - t, so the puff slows as t rises.
        transform.position += drift * Time.deltaTime * (1 - t);
        puff.transform.localScale = Vector3.one * Mathf.Lerp(0.7f, 2f, t);
        FxKit.Paint(puff, new Color(0.64f, 0.58f, 0.5f, Env(t, 0.1f, 0.8f) * 0.5f));
        }
    }
}
