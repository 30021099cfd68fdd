/*
 * Three short effects for a sweep. The first is a horizontal core line and glow that stay
 * invisible for 0.08 s, then widen and fade. The second freezes a struck body's animators for a
 * set time. The third is a pair of tinted billboard cards beside a sidestepping body. DelayedShing
 * needs Configure before ticking, while Afterimage is built entirely in Spawn.
 */
using UnityEngine;

namespace AsumaEffects01
{
    /// <summary>
    /// Sweep afterglow: the vacuum opens behind the blade an instant AFTER it passes.
    /// </summary>
    public sealed class DelayedShing : TimedFx
    {
        private LineRenderer line, glow;
        private float size;
        private Vector3 right;
        private const float Delay = 0.08f;

        public void Configure(float radius, Vector3 cutRight)
        {
            life = 0.24f;
            // The total span is 2.4 times the radius, clamped to 1 to 6 m. Radius 1 gives 2.4 m,
            // and any radius of 2.5 or more gives 6 m.
            size = Mathf.Clamp(radius * 2.4f, 1f, 6f);
            right = cutRight;
            glow = FxKit.Line(transform, "shing glow", FxKit.SoftAdd, 2, true);
            line = FxKit.Line(transform, "shing core", FxKit.CutCore, 2, true);
            foreach (var l in new[] { glow, line })
            {
                l.SetPosition(0, transform.position - right * size * 0.5f);
                l.SetPosition(1, transform.position + right * size * 0.5f);
                l.startColor = l.endColor = Color.clear;
            }
        }

        protected override void Tick(float t)
        {
            // raw is a 0..1 clock over the time after the delay. With life 0.24, age 0.16 gives
            // (0.16 - 0.08) / 0.16 = 0.5.
            var raw = Mathf.Clamp01((age - Delay) / (life - Delay));
            // Alpha jumps to 0.3 when the delay ends, reaches full over the first tenth of raw,
            // then falls with 1 - raw. At raw 0.5 that is 0.5.
            float fade = age < Delay ? 0f :
                         Mathf.Clamp01(1f - raw) * Mathf.Clamp01(raw / 0.1f + 0.3f);
            // The span grows from 60% to 115% of size, fastest early because of the square root.
            float w = Mathf.Lerp(0.6f, 1.15f, Mathf.Sqrt(raw));
            var c = transform.position;
            foreach (var l in new[] { glow, line })
            {
                l.SetPosition(0, c - right * size * 0.5f * w);
                l.SetPosition(1, c + right * size * 0.5f * w);
            }
            line.startColor = line.endColor = new Color(1f, 1f, 1f, fade);
            line.widthMultiplier = Mathf.Lerp(0.07f, 0.02f, raw);
            glow.startColor = glow.endColor = new Color(0.5f, 0.85f, 1f, fade * 0.9f);
            glow.widthMultiplier = Mathf.Lerp(0.45f, 0.2f, raw);
        }
    }

    /// <summary>
    /// A brief hit-stop freeze on whoever is struck (skill impact sells harder
    /// when the target isn't already halfway across the arena).
    /// </summary>
    public sealed class HitStopVictim : MonoBehaviour
    {
        private Animator[] anims;
        private float until;
        private bool ending;

        /// <summary>
        /// A second call reuses the component already on the body, refreshes its animator list and
        /// replaces the end time. The freeze therefore ends relative to the latest hit. A component
        /// that has already removed itself this frame is not reused; a new one is added. Bodies
        /// without a model transform are ignored.
        /// </summary>
        public static void Apply(RoR2.CharacterBody body, float seconds)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
            var v = body.GetComponent<HitStopVictim>();
            if (!v || v.ending) v = body.gameObject.AddComponent<HitStopVictim>();
            v.anims = body.modelLocator.modelTransform.GetComponentsInChildren<Animator>();
            foreach (var a in v.anims) if (a) a.speed = 0f;
            v.until = Time.time + seconds;
        }

        private void Update()
        {
            // After the end time, every animator still present is set to speed 1 and the component
            // removes itself.
            if (Time.time < until) return;
            if (anims != null) foreach (var a in anims) if (a) a.speed = 1f;
            ending = true;
            Destroy(this);
        }
    }

    /// <summary>
    /// Sidestep afterimage: two fading billboard cards left beside the body,
    /// offset to the side and slightly behind.
    /// </summary>
    public sealed class Afterimage : TimedFx
    {
        private MeshRenderer[] cards;
        private float[] delay;

        public static void Spawn(RoR2.CharacterBody body, Vector3 forward, Vector3 right)
        {
            var go = new GameObject("Asuma Straight Line afterimage");
            go.transform.position = body.footPosition;
            var g = go.AddComponent<Afterimage>();
            g.life = 0.3f;
            g.cards = new MeshRenderer[2];
            g.delay = new float[2];
            for (int i = 0; i < 2; i++)
            {
                var card = FxKit.MeshPart(go.transform, "afterimage card", FxKit.Quad, FxKit.AfterMat);
                // Card i sits 1 m up, 0.75 + i m to the side and 0.15 + 0.25i m back. Card 0 is at
                // 0.75 and 0.15, card 1 at 1.75 and 0.4.
                card.transform.position = body.footPosition + Vector3.up * 1f
                    + right * (0.75f + i * 1f) - forward * (0.15f + i * 0.25f);
                card.transform.localScale = new Vector3(1.25f, 2.1f, 1f);
                g.cards[i] = card;
                g.delay[i] = i * 0.045f;
            }
        }

        protected override void Tick(float t)
        {
            var cam = Camera.main;
            for (int i = 0; i < cards.Length; i++)
            {
                if (cam) cards[i].transform.rotation = Quaternion.LookRotation(
                    cards[i].transform.position - cam.transform.position, Vector3.up);
                float local = Mathf.Clamp01((age - delay[i]) / (life - delay[i]));
                // Each card's own clock starts after its delay. Alpha rises over the first 15% of
                // that clock and falls linearly, scaled by 0.75 for card 0 and 0.45 for card 1, so
                // the farther card is fainter.
                float pop = age < delay[i] ? 0f : Mathf.Clamp01(local / 0.15f) * (1f - local) * (0.75f - i * 0.3f);
                FxKit.Paint(cards[i], new Color(0.35f, 0.7f, 1f, pop), new Vector4(0.5f, 1f, 0f, 0f));
            }
        }
    }
}
