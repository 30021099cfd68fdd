/*
 * Four one-shot effects, each built entirely in its static Spawn. The first is a landing burst of
 * two ground rings, a flash and a radial dust ring, with a camera shake. The others are ice wisps
 * flying off a blade, a flash and streaks thrown along an aim, and a terrain cut with furrow,
 * scar, cut line, impact ring and spray. Each Spawn returns early when FxKit.Ready is false, and
 * each Tick animates only the renderers made there.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace AsumaEffects01
{
    /// <summary>
    /// Flying Swallow landing burst: two shock rings, a flash and a dust ring on the ground.
    /// </summary>
    public sealed class AwakenBurst : TimedFx
    {
        private MeshRenderer ring, ring2, flash;
        private Vector3 ground;
        private readonly List<MeshRenderer> dust = new List<MeshRenderer>();
        private readonly List<Vector3> dustDir = new List<Vector3>();

        public static void Spawn(CharacterBody body)
        {
            if (!FxKit.Ready || !body) return;
            var go = new GameObject("Asuma Flying Swallow burst");
            var aw = go.AddComponent<AwakenBurst>();
            aw.life = 0.7f;
            // The ground is the first world-layer hit within 4 m below the core. When nothing is
            // hit, for example high in the air, footPosition is used instead.
            aw.ground = Physics.Raycast(body.corePosition, Vector3.down, out var h, 4f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? h.point : body.footPosition;
            go.transform.position = aw.ground + Vector3.up * 0.15f;
            aw.ring = FxKit.MeshPart(go.transform, "shock ring", FxKit.RingMesh, FxKit.RingMat);
            aw.ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            aw.ring2 = FxKit.MeshPart(go.transform, "shock ring 2", FxKit.RingMesh, FxKit.RingMat);
            aw.ring2.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            aw.flash = FxKit.MeshPart(go.transform, "flash", FxKit.Quad, FxKit.SoftAdd);
            aw.flash.transform.position = body.corePosition;
            // Twelve puffs at 30-degree steps cover the full circle. Only their directions are
            // stored here, and Tick sets every position.
            for (int i = 0; i < 12; i++)
            {
                var p = FxKit.MeshPart(go.transform, "dust", FxKit.Quad, FxKit.DustMat);
                float a = i * 30f * Mathf.Deg2Rad;
                aw.dust.Add(p);
                aw.dustDir.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
            }
            // The shake is created only where the body has effective authority.
            if (body.hasEffectiveAuthority)
                ShakeEmitter.CreateSimpleShakeEmitter(body.corePosition,
                    new Wave { amplitude = 0.6f, frequency = 18f }, 0.3f, 30f, true);
        }

        protected override void Tick(float t)
        {
            var cam = Camera.main;
            // e is an ease-out cubic. At t = 0.5, e = 1 - 0.125 = 0.875, so most of the expansion
            // happens early.
            float e = 1f - Mathf.Pow(1f - t, 3f);
            ring.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 5.5f, e);
            FxKit.Paint(ring, new Color(0.7f, 0.92f, 1f, Mathf.Clamp01(1f - t * 1.3f)));
            // The second ring starts at t = 0.08 and uses the remaining 0.92 as its own 0..1
            // clock, so it trails and stays smaller than the first.
            float t2 = Mathf.Clamp01((t - 0.08f) / 0.92f);
            ring2.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 3.6f, 1f - Mathf.Pow(1f - t2, 3f));
            FxKit.Paint(ring2, new Color(0.45f, 0.8f, 1f, Mathf.Clamp01(1f - t2 * 1.2f) * 0.8f));
            if (cam) flash.transform.rotation = cam.transform.rotation;
            flash.transform.localScale = Vector3.one * Mathf.Lerp(1.5f, 4f, e);
            // The flash alpha reaches zero at t = 1/3, and the first ring's at about t = 0.77.
            FxKit.Paint(flash, new Color(0.6f, 0.9f, 1f, Mathf.Clamp01(1f - t * 3f) * 0.9f));
            for (int i = 0; i < dust.Count; i++)
            {
                // Dust moves outward from 0.8 to 4.2 m and rises from 0.2 to 0.9 m on the same
                // eased curve.
                dust[i].transform.position = ground + dustDir[i] * Mathf.Lerp(0.8f, 4.2f, e)
                    + Vector3.up * Mathf.Lerp(0.2f, 0.9f, e);
                if (cam) dust[i].transform.rotation = cam.transform.rotation;
                dust[i].transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 2.2f, e);
                FxKit.Paint(dust[i], new Color(0.66f, 0.6f, 0.52f, Env(t, 0.1f, 0.7f) * 0.55f));
            }
        }
    }

    /// <summary>A handful of flying ice wisps off the sword when Awaken shatters it.</summary>
    public sealed class SwordShatter : TimedFx
    {
        private readonly List<LineRenderer> bits = new List<LineRenderer>();
        private readonly List<Vector3> vel = new List<Vector3>();

        public static void Spawn(Transform blade, float length)
        {
            if (!FxKit.Ready || !blade) return;
            var go = new GameObject("Asuma sword shatter");
            var s = go.AddComponent<SwordShatter>();
            s.life = 0.45f;
            // Each wisp starts at a random point 15% to 100% along the blade's forward axis. Its
            // velocity of 1.5 to 4 has a random direction biased slightly toward blade.forward.
            for (int i = 0; i < 14; i++)
            {
                var l = FxKit.Line(go.transform, "shard wisp", FxKit.WispMat, 2, true);
                Vector3 a = blade.position + blade.forward * length * Random.Range(0.15f, 1f);
                Vector3 v = (Random.onUnitSphere + blade.forward * 0.3f) * Random.Range(1.5f, 4f);
                l.SetPosition(0, a);
                l.SetPosition(1, a + v * 0.05f);
                l.widthMultiplier = 0.04f;
                s.bits.Add(l);
                s.vel.Add(v);
            }
        }

        protected override void Tick(float t)
        {
            for (int i = 0; i < bits.Count; i++)
            {
                // Each frame advances from the tip stored in the line itself. The tail is redrawn
                // 0.3 m behind along the current velocity.
                Vector3 tip = bits[i].GetPosition(1) + vel[i] * Time.deltaTime;
                bits[i].SetPosition(0, tip - vel[i].normalized * 0.3f);
                bits[i].SetPosition(1, tip);
                // Speed decays by a factor of e^-3 per second, so about 26% remains after the 0.45
                // s life.
                vel[i] *= Mathf.Exp(-Time.deltaTime * 3f); // drag, flight slows
                bits[i].startColor = new Color(0.5f, 0.85f, 1f, 0f);
                bits[i].endColor = new Color(0.85f, 0.97f, 1f, (1f - t) * 0.9f);
            }
        }
    }

    /// <summary>
    /// Straight Line release burst at the hand: a flash + streaks thrown out
    /// along the aim direction.
    /// </summary>
    public sealed class WaveLaunchBurst : TimedFx
    {
        private MeshRenderer flash;
        private LineRenderer[] streaks;
        private Vector3[] dirs;

        public static void Spawn(Vector3 at, Vector3 aim)
        {
            if (!FxKit.Ready) return;
            var go = new GameObject("Asuma wave launch");
            go.transform.position = at;
            var b = go.AddComponent<WaveLaunchBurst>();
            b.life = 0.2f;
            b.flash = FxKit.MeshPart(go.transform, "flash", FxKit.Quad, FxKit.SoftAdd);
            b.streaks = new LineRenderer[8];
            b.dirs = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                b.streaks[i] = FxKit.Line(go.transform, "launch streak", FxKit.WispMat, 2, true);
                // Each direction is aim plus a random offset within radius 0.8, then normalised.
                b.dirs[i] = (aim + Random.insideUnitSphere * 0.8f).normalized;
                b.streaks[i].widthMultiplier = 0.045f;
            }
        }

        protected override void Tick(float t)
        {
            var cam = Camera.main;
            if (cam) flash.transform.rotation = cam.transform.rotation;
            flash.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 2.2f, t);
            FxKit.Paint(flash, new Color(0.6f, 0.9f, 1f, (1f - t) * 0.9f));
            var c = transform.position;
            for (int i = 0; i < 8; i++)
            {
                // All eight streaks share seg, which grows from 0.2 to 2.2 m. Each line covers
                // only the outer half, from seg / 2 to seg.
                float seg = Mathf.Lerp(0.2f, 2.2f, t);
                streaks[i].SetPosition(0, c + dirs[i] * seg * 0.5f);
                streaks[i].SetPosition(1, c + dirs[i] * seg);
                streaks[i].startColor = new Color(0.6f, 0.9f, 1f, 0f);
                streaks[i].endColor = new Color(0.9f, 0.98f, 1f, 1f - t);
            }
        }
    }

    /// <summary>
    /// Ground cut a wave leaves where it dissolved against a surface: a furrow, a
    /// scar under the line, and a gritty burst so terrain contact is VISIBLE.
    /// </summary>
    public sealed class TerrainCut : TimedFx
    {
        private MeshRenderer gouge, scar, ring;
        private LineRenderer cutLine, cutGlow;
        private Vector3 normal, along;
        private readonly List<MeshRenderer> dust = new List<MeshRenderer>();
        private readonly List<Vector3> sprayVelocity = new List<Vector3>();

        public static void Spawn(Vector3 point, Vector3 normal, Vector3 aim)
        {
            if (!FxKit.Ready) return;
            var go = new GameObject("Asuma wave terrain cut");
            // The root sits 3 cm off the surface along the normal, and every part is placed
            // relative to it.
            go.transform.position = point + normal * 0.03f;
            var t = go.AddComponent<TerrainCut>();
            t.life = 1.8f;
            t.normal = normal;
            // along is the aim flattened onto the surface. When the flattened aim's squared length
            // is under 0.01, world forward flattened onto the surface is used instead.
            var along = Vector3.ProjectOnPlane(aim, normal);
            if (along.sqrMagnitude < 0.01f) along = Vector3.ProjectOnPlane(Vector3.forward, normal);
            along.Normalize();
            t.along = along;
            // Furrow: a dark streak under the cut line.
            t.gouge = FxKit.MeshPart(go.transform, "gouge", FxKit.Quad, FxKit.SoftBlend);
            // The quad's forward points into the surface and its up runs along the cut, so the 5 m
            // y scale lies along the cut.
            t.gouge.transform.rotation = Quaternion.LookRotation(-normal, along);
            t.gouge.transform.localScale = new Vector3(1.4f, 5f, 1f);
            // The decals are centred 1.2 m ahead, close to the middle of the cut line, which runs
            // from 0.6 m behind to 3.2 m ahead. The scar is raised 1 cm more so it draws over the
            // gouge.
            t.gouge.transform.position = go.transform.position + along * 1.2f;
            t.scar = FxKit.MeshPart(go.transform, "scar", FxKit.Quad, FxKit.SoftBlend);
            t.scar.transform.rotation = Quaternion.LookRotation(-normal, along);
            t.scar.transform.localScale = new Vector3(0.45f, 4.2f, 1f);
            t.scar.transform.position = go.transform.position + along * 1.2f + normal * 0.01f;
            t.cutLine = FxKit.Line(go.transform, "cut line", FxKit.CutCore, 2, true);
            t.cutGlow = FxKit.Line(go.transform, "cut glow", FxKit.SoftAdd, 2, true);
            foreach (var l in new[] { t.cutLine, t.cutGlow })
            {
                l.SetPosition(0, go.transform.position - along * 0.6f + normal * 0.05f);
                l.SetPosition(1, go.transform.position + along * 3.2f + normal * 0.05f);
                l.alignment = LineAlignment.View;
            }
            t.ring = FxKit.MeshPart(go.transform, "impact ring", FxKit.RingMesh, FxKit.RingMat);
            t.ring.transform.rotation = Quaternion.LookRotation(along, normal) * Quaternion.Euler(90f, 0f, 0f);
            for (int i = 0; i < 14; i++)
            {
                var p = FxKit.MeshPart(go.transform, "spray", FxKit.Quad, FxKit.DustMat);
                t.dust.Add(p);
                // Spray velocity combines 0.8 to 2 along the normal, a random offset up to 2.4,
                // and 0.5 to 3.4 along the cut.
                t.sprayVelocity.Add(normal * Random.Range(0.8f, 2f)
                    + Random.insideUnitSphere * 2.4f + along * Random.Range(0.5f, 3.4f));
            }
        }

        protected override void Tick(float t)
        {
            var cam = Camera.main;
            FxKit.Paint(gouge, new Color(0.14f, 0.11f, 0.08f, Env(t, 0.02f, 0.4f) * 0.85f));
            FxKit.Paint(scar, new Color(0.05f, 0.04f, 0.03f, Env(t, 0.02f, 0.4f) * 0.95f));
            // The cut line uses age, not t, so it fades over a fixed 0.35 s whatever life is. It
            // narrows as it fades: the core from 0.09 to 0.03, the glow from 0.6 to 0.2.
            float cut = Mathf.Clamp01(1f - age / 0.35f);
            cutLine.startColor = cutLine.endColor = new Color(0.9f, 0.98f, 1f, cut);
            cutLine.widthMultiplier = Mathf.Lerp(0.03f, 0.09f, cut);
            cutGlow.startColor = cutGlow.endColor = new Color(0.45f, 0.82f, 1f, cut * 0.8f);
            cutGlow.widthMultiplier = Mathf.Lerp(0.2f, 0.6f, cut);
            // The impact ring finishes expanding and fading within the first quarter of t.
            float ringT = Mathf.Clamp01(t / 0.25f);
            ring.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 3.2f, 1f - Mathf.Pow(1f - ringT, 3f));
            FxKit.Paint(ring, new Color(0.7f, 0.92f, 1f, Mathf.Clamp01(1f - ringT)));
            for (int i = 0; i < dust.Count; i++)
            {
                float f = Mathf.Clamp01(t * 1.3f);
                // Spray eases out along sprayVelocity by 1 - e^(-3f), scaled by 0.9. f reaches 1 at
                // t ≈ 0.77, after which each puff rests at about 0.86 of sprayVelocity.
                dust[i].transform.position = transform.position + sprayVelocity[i] * (1f - Mathf.Exp(-f * 3f)) * 0.9f;
                if (cam) dust[i].transform.rotation = cam.transform.rotation;
                dust[i].transform.localScale = Vector3.one * Mathf.Lerp(0.7f, 2.6f, f);
                FxKit.Paint(dust[i], new Color(0.62f, 0.56f, 0.48f, Env(t, 0.04f, 0.8f) * 0.7f));
            }
        }
    }
}
