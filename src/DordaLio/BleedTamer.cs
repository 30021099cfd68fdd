/*
 * Shrinks the bleed particle effects on a character body while it has WindWound.Buff. Awake
 * records the body and a start time. LateUpdate then rescans every frame for the first 0.6 seconds
 * and about ten times a second after that. Each scan gathers particle systems from the body's DoT
 * controller and from its bleed TemporaryVisualEffect fields, and Tame scales each one down
 * exactly once. Systems found within the first Delay seconds are hidden and held until LateUpdate
 * replays them. The component destroys itself once the buff is absent and it is more than three
 * seconds old.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace DordaLio
{
    // world-space bleed FX on a Wind Wounded body: scale the particles and their draw size right down (on the DotController
    // and the bleed TemporaryVisualEffects), so the bleed reads as a small trickle instead of a roving red storm.
    // re-scanned until the buff is gone.
    public sealed class BleedTamer : MonoBehaviour
    {
        /// <summary>
        /// Static, so the reflection lookup is shared by all instances and runs once: every
        /// CharacterBody instance field of type TemporaryVisualEffect whose name contains "bleed"
        /// in any case.
        /// </summary>
        static System.Reflection.FieldInfo[] bleedFields;

        /// <summary>
        /// These sets keep the halving to one pass per object; without them each rescan would halve
        /// again, taking a size of 1 to 0.5, then 0.25, and so on.
        /// </summary>
        readonly HashSet<ParticleSystem> tamed = new HashSet<ParticleSystem>();
        readonly HashSet<TemporaryVisualEffect> tamedVisual = new HashSet<TemporaryVisualEffect>();
        readonly List<ParticleSystem> held = new List<ParticleSystem>();
        const float Delay = 0.15f;
        float next, born;
        CharacterBody body;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Age is measured from when the component was added, not from when the buff was
            // applied.
            born = Time.time;
        }

        void LateUpdate()
        {
            float age = Time.time - born;
            // The held list only fills while age is under Delay, so this release effectively runs
            // once; the null check skips systems destroyed in the meantime.
            if (age >= Delay && held.Count > 0)
            {
                foreach (ParticleSystem ps in held)
                    if (ps)
                    {
                        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                        if (r) r.enabled = true;
                        ps.Play(false);
                    }
                held.Clear();
            }
            // scan every frame briefly after the buff lands (catches a wound sprayed the moment it's applied), then settle to ~10 Hz
            if (age > 0.6f && Time.time < next) return;
            next = Time.time + 0.1f;
            if (!body || !body.HasBuff(WindWound.Buff))
            {
                // A missing buff only removes the component after three seconds.
                if (age > 3f) Destroy(this);
                return;
            }

            // the body's bleed TemporaryVisualEffects — shrink them and their particles.
            if (bleedFields == null)
            {
                System.Reflection.FieldInfo[] typeFields = typeof(CharacterBody).GetFields(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                List<System.Reflection.FieldInfo> list = new List<System.Reflection.FieldInfo>();
                foreach (System.Reflection.FieldInfo field in typeFields)
                    if (field.FieldType == typeof(TemporaryVisualEffect) && field.Name.IndexOf("bleed", System.StringComparison.OrdinalIgnoreCase) >= 0) list.Add(field);
                bleedFields = list.ToArray();
            }

            DotController dc = DotController.FindDotController(body.gameObject);
            if (dc)
                foreach (ParticleSystem ps in dc.GetComponentsInChildren<ParticleSystem>(true))
                    Tame(ps, age);

            foreach (System.Reflection.FieldInfo f in bleedFields)
            {
                TemporaryVisualEffect t = f.GetValue(body) as TemporaryVisualEffect;
                if (!t) continue;
                // Add returns false for an effect already seen, so each instance's transform is
                // halved only once.
                if (t.visualTransform && tamedVisual.Add(t))
                    t.visualTransform.localScale *= 0.5f;
                foreach (ParticleSystem ps in t.GetComponentsInChildren<ParticleSystem>(true))
                    Tame(ps, age);
            }
        }

        void Tame(ParticleSystem ps, float age)
        {
            if (!ps || !tamed.Add(ps)) return;
            ParticleSystem.MainModule m = ps.main;
            m.startSizeMultiplier *= 0.5f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTimeMultiplier *= 0.5f;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (r)
            {
                // Caps the rendered size at 0.04 of the viewport and never raises a cap that is
                // already smaller.
                r.maxParticleSize = Mathf.Min(r.maxParticleSize, 0.04f);
                if (r.renderMode == ParticleSystemRenderMode.Stretch)
                { // stretch-mode (spark-like) systems — knock their stretch scaling down too
                    r.lengthScale *= 0.33f;
                    r.velocityScale *= 0.33f;
                    r.cameraVelocityScale *= 0.33f;
                }
            }
            if (age < Delay)
            { // hold the burst back to kill its pop-in frame, then let it be a trickle
                // Clearing drops particles that are already alive. Passing false leaves child
                // systems alone, since GetComponentsInChildren gives each child its own Tame call.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (r) r.enabled = false;
                held.Add(ps);
            }
        }
    }
}
