/*
 * A charging glow: a camera-facing quad that grows from 0.15 to 0.55 and fades, plus seven
 * two-point wisp lines that slide repeatedly in toward the object's position along fixed random
 * directions. Configure must run before the first Tick, because it creates the renderers and sets
 * life. Prewarm builds a throwaway instance under the given transform with a 0.1 s life.
 */
using UnityEngine;

namespace AsumaEffects01
{
    /// <summary>
    /// Straight Line charging window narrative: cold light gathers in (glow + long
    /// additive wisps pulled INTO the swordsman's body).
    /// </summary>
    public sealed class WindGather : TimedFx
    {
        private LineRenderer[] streaks;
        private MeshRenderer glow;
        private Vector3[] dirs;

        public static void Prewarm(Transform t)
        {
            var go = new GameObject("prewarm gather");
            go.transform.SetParent(t, false);
            go.AddComponent<WindGather>().Configure(0.1f);
        }

        public void Configure(float duration)
        {
            life = duration;
            streaks = new LineRenderer[7];
            dirs = new Vector3[7];
            glow = FxKit.MeshPart(transform, "gather glow", FxKit.Quad, FxKit.SoftAdd);
            for (int i = 0; i < streaks.Length; i++)
            {
                streaks[i] = FxKit.Line(transform, "inward streak", FxKit.WispMat, 2, true);
                // Each direction is picked once here, so a wisp keeps one radial path for the
                // whole effect.
                dirs[i] = Random.onUnitSphere;
                streaks[i].widthMultiplier = 0.02f;
            }
        }

        protected override void Tick(float t)
        {
            var center = transform.position;
            var cam = Camera.main;
            if (cam) glow.transform.rotation = cam.transform.rotation;
            glow.transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 0.55f, t);
            FxKit.Paint(glow, new Color(0.6f, 0.9f, 1f, Env(t, 0.3f, 0.25f) * 0.9f));
            for (int i = 0; i < streaks.Length; i++)
            {
                // Each streak travels from 0.9 m away in to the center.
                float seg = Mathf.Lerp(0.9f, 0.05f, (t * 1.6f + i * 0.13f) % 1f);
                // The 0.13 per-streak phase offset staggers the wisps. At t = 0.5, streak 0 has
                // phase 0.8, so seg = 0.9 - 0.85 * 0.8 = 0.22 m. Its inner end then sits at 45% of
                // that, 0.099 m.
                var d = dirs[i];
                streaks[i].SetPosition(0, center + d * seg);
                streaks[i].SetPosition(1, center + d * (seg * 0.45f));
                // Alpha is zero at the outer point, so each wisp brightens toward its inner end.
                streaks[i].startColor = new Color(0.5f, 0.85f, 1f, 0f);
                streaks[i].endColor = new Color(0.85f, 0.97f, 1f, Env(t, 0.2f, 0.3f));
            }
        }
    }
}
