/*
 * Skill states for the fighter. The abstract base chooses a ground or air motion, derives a
 * speed-scaled duration, and switches motion variants while the state runs as the grounded status
 * changes. Each subclass calls StartMotion from OnEnter, then fires its hit or spawn once fixedAge
 * reaches a contact time divided by speed. Damage and spawned objects are created only on the
 * server, and only the authority picks the next state when duration elapses. Fields that must
 * match across peers, such as the combo stage, wave variant and breath aim, travel through
 * OnSerialize and OnDeserialize.
 */
using System.Collections.Generic;
using System.Diagnostics;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    public abstract class AsumaAttack : BaseSkillState
    {
        protected Visual visual;
        protected bool awakened;
        protected float speed;
        protected float duration;
        protected string role;

        /// <summary>
        /// Attack speed has a floor of 0.25, so a motion runs at most four times its base length.
        /// </summary>
        protected virtual float Speed => Mathf.Max(0.25f, attackSpeedStat);
        string groundMotion, airMotion;

        /// <summary>
        /// Must run in OnEnter before FixedUpdate reads duration, role or speed. For example, with
        /// a base length of .38 s at speed 2, duration is .19 s.
        /// </summary>
        protected void StartMotion(string groundRole, string airRole, float fallbackDuration)
        {
            visual = Visual.Find(characterBody);
            speed = Speed;
            groundMotion = groundRole;
            airMotion = airRole;
            role = characterMotor && !characterMotor.isGrounded ? airRole : groundRole;
            // Every timing in the subclasses is divided by speed in the same way, so contact
            // points scale with the motion.
            duration = Media.Duration(role, fallbackDuration) / speed;
            // The visual is played .15 s beyond the state's duration, and the aim timer holds .5 s
            // past it.
            visual?.Play(role, speed, duration + .15f, true, .06f);
            characterBody.SetAimTimer(duration + .5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            string next = characterMotor && !characterMotor.isGrounded ? airMotion : groundMotion;
            // A switch happens only when the chosen role changes and is non-empty. It passes the
            // progress fraction, clamped to 0–1, so the new variant continues from the same point.
            if (next != role && visual && !string.IsNullOrEmpty(next)) { role = next; visual.SwitchVariant(role, Mathf.Clamp01(fixedAge / duration), speed, Mathf.Max(0, duration - fixedAge)); }
        }

        protected virtual float BlendOut => .12f;
        /// <summary>
        /// Releases the skill motion with a blend time that subclasses can override.
        /// </summary>
        public override void OnExit() { if (visual) visual.ReleaseSkill(BlendOut); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public sealed class BladeCombo : AsumaAttack
    {
        /// <summary>
        /// Holds the victims of the current contact only, because it is cleared before each
        /// contact.
        /// </summary>
        readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        /// <summary>
        /// Set by the previous stage when chaining and synced to other peers, then clamped in
        /// OnEnter.
        /// </summary>
        public int Stage;
        int nextContact;
        float[] contacts;
        float coefficient; float proc; int lastStage;
        public override void OnEnter()
        {
            base.OnEnter();
            awakened = Awakening.Active(characterBody);
            // The awakened combo has three stages (0–2) and the normal combo has four (0–3).
            lastStage = awakened ? 2 : 3;
            Stage = Mathf.Clamp(Stage, 0, lastStage);
            string prefix = awakened ? "AwakePrimary_" : "Primary_", suffix = (Stage + 1).ToString("00");
            // The fallback lengths are indexed by Stage. Because of the clamp above, the awakened
            // form never reaches index 3.
            StartMotion(prefix + suffix, prefix + suffix + "_Air", new[] { .38f, .38f, .48f, .5f }[Stage]);
            // Stage 2 strikes three times and every other stage strikes once. The awakened last
            // stage is also stage 2, so it gets three contacts too.
            contacts = Media.Contacts(role, Stage == 2 ? new[] { .2f, .31f, .43f } : new[] { Stage == 3 ? .29f : .21f });
            // For example, normal stage 3 uses 3 × PrimaryDamage, and awakened stage 2 uses 4.5 ×
            // PrimaryDamage × AwakePrimaryDamage.
            coefficient = (awakened ? new[] { 3.1f, 3.4f, 4.5f } : new[] { 1.6f, 1.6f, 2.4f, 3f })[Stage] * Tuning.PrimaryDamage.Value * (awakened ? Tuning.AwakePrimaryDamage.Value : 1f);
            proc = !awakened && Stage == 2 ? .8f : 1f;
            // The last stage uses the finisher voice. Earlier stages alternate between A and B by
            // even or odd stage.
            Media.Event(characterBody, Stage == lastStage ? "FinisherVoice" : Stage % 2 == 0 ? "PrimaryVoiceA" : "PrimaryVoiceB");
            if (!awakened && Stage == 2) Media.Event(characterBody, "FlurrySwing");
            visual?.SwingBlades(duration, Stage == lastStage);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A while loop lets several contacts due in the same tick all fire. For example, a
            // contact at .43 at speed 2 lands at .215 s.
            while (nextContact < contacts.Length && fixedAge >= contacts[nextContact] / speed)
            {
                // Clearing the set lets each flurry contact hit the same enemy again. Coefficient,
                // proc and woundScale are split evenly so the contacts add up to the stage total,
                // for example 2.4 / 3 = 0.8 each.
                hit.Clear();
                // Set right before Cone so that neutral-hit logs name this stage.
                Combat.Source = (awakened ? "SwordCombo" : "Primary") + (Stage + 1);
                int victims = Combat.Cone(characterBody, characterBody.corePosition, GetAimRay().direction,
                    awakened ? Tuning.AwakePrimaryReach.Value : Tuning.PrimaryReach.Value, 125f, coefficient / contacts.Length, proc / contacts.Length,
                    Stage == lastStage ? 220f : 35f, hit, wound: awakened, woundScale: 1f / contacts.Length, source: DamageSource.Primary);
                // The normal flurry gets no per-contact swing sound, because its sound was started
                // once in OnEnter.
                bool flurry = !awakened && Stage == 2;
                if (!flurry) Media.Event(characterBody, awakened || Stage == lastStage ? "BladeSwing" : "PrimarySwing");
                // The normal flurry numbers its contact sounds 1–3 from nextContact.
                if (victims > 0) Media.Impact(characterBody.corePosition + GetAimRay().direction, flurry ? "FlurryContact" + (nextContact + 1) : Stage == lastStage ? "FinisherContact" : awakened ? "BladeContact" : "PrimaryContact");
                Combat.Trace?.Invoke("CONTACT role=" + role + " stage=" + Stage + " ordinal=" + nextContact + " age=" + fixedAge + " speed=" + speed + " hits=" + victims + " coefficient=" + (coefficient/contacts.Length) + " proc=" + (proc/contacts.Length));
                visual?.PulseBlades(.14f, awakened);
                Vector3 aim = GetAimRay().direction;
                AsumaEffects01.WindCutSpark.AtVictims(characterBody, aim, (awakened ? Tuning.AwakePrimaryReach.Value : Tuning.PrimaryReach.Value) + 1f, 125f, awakened ? .75f : .5f, 4);
                if (Stage == lastStage)
                {
                    AsumaEffects01.CrossSlashX.Spawn(characterBody.corePosition + aim * (awakened ? 2.4f : 1.3f) + Vector3.up*.1f, aim, awakened ? 2.6f : 1.45f, awakened, victims > 0);
                    if (victims > 0)
                    {
                        visual?.HitStop(.07f);
                        // hit holds only this contact's victims, so only they are paused.
                        foreach (HealthComponent health in hit) if (health && health.body) AsumaEffects01.HitStopVictim.Apply(health.body, .07f);
                        // The shake is created only where this body has effective authority.
                        if (characterBody.hasEffectiveAuthority) ShakeEmitter.CreateSimpleShakeEmitter(characterBody.corePosition, new Wave { amplitude = .32f, frequency = 24f }, .14f, 15f, true);
                    }
                }
                nextContact++;
            }
            WallRun wallRun = GetComponent<WallRun>();
            // While airborne and falling faster than 3 m/s, and not wall running, the fall speed
            // eases toward -3 at 60 m/s². With a 0.02 s step that is 1.2 m/s per tick.
            if (isAuthority && characterMotor && !characterMotor.isGrounded && characterMotor.velocity.y < -3f && !(wallRun && wallRun.Running)) characterMotor.velocity = new Vector3(characterMotor.velocity.x, Mathf.MoveTowards(characterMotor.velocity.y, -3f, 60f * Time.fixedDeltaTime), characterMotor.velocity.z);
            if (isAuthority && fixedAge >= duration)
            {
                // Chains to the next stage only if skill1 is still held at the end and a stage
                // remains. Otherwise the state returns to main.
                if (Stage < lastStage && inputBank.skill1.down) outer.SetNextState(new BladeCombo { Stage = Stage + 1 });
                else outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Syncing Stage lets other peers pick the same motion, contact times and coefficients.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Stage); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Stage = reader.ReadInt32(); }
    }

    public sealed class StraightLine : AsumaAttack
    {
        readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        bool fired;
        /// <summary>
        /// Runs 1.27 times faster than the attack speed alone, with the same 0.25 floor applied
        /// first.
        /// </summary>
        protected override float Speed => Mathf.Max(0.25f, attackSpeedStat) * 1.27f;
        protected override float BlendOut => .22f;
        public override void OnEnter()
        {
            base.OnEnter();
            StartMotion("StraightLine", "StraightLine_Air", .85f);
            Media.Event(characterBody, "StraightLineVoice");
            Combat.Trace?.Invoke("SECONDARY_ENTER normal realtime=" + Time.realtimeSinceStartup);
            // The blade pulse lasts until the release contact plus .05 s.
            visual?.PulseBlades(Media.Contact(role, .38f) / speed + .05f, false);
            visual?.SwingBlades(duration, true);
            if (visual) AsumaEffects01.StraightLineFx.Gather(visual.Bone("blade_l"), Media.Contact(role, .38f) / speed);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Ray aimRay = GetAimRay();
            visual?.SetCastAim(aimRay.direction, .1f);
            // The fired flag makes the cut happen exactly once, at the motion's contact point
            // scaled by speed.
            if (!fired && fixedAge >= Media.Contact(role, .38f) / speed)
            {
                fired = true;
                Combat.Trace?.Invoke("SECONDARY_RELEASE normal age=" + fixedAge + " realtime=" + Time.realtimeSinceStartup);
                Combat.Source = "StraightLine";
                // A wider 150° cone in a thinner 1.55 slab that always applies wounds. The impact
                // sound plays only if something was hit.
                if (Combat.Cone(characterBody, characterBody.corePosition, GetAimRay().direction, Tuning.StraightReach.Value, 150f, Tuning.StraightDamage.Value, 1f, 300f, victims, halfHeight: 1.55f, wound: true, source: DamageSource.Secondary) > 0)
                    Media.Impact(characterBody.corePosition + GetAimRay().direction * 3f, "BladeContact");
                Media.Event(characterBody, "StraightLineRelease");
                visual?.PulseBlades(.25f, false);
                // The cut plane is built from the blade's sampled right axis and its socket, and
                // falls back to the body's right axis and core when there is no visual.
                Vector3 a = GetAimRay().direction,
                    right = visual ? visual.SampleReleaseRight(a, Media.Contact(role, .52f)) : characterBody.transform.right,
                    holder = visual ? visual.Socket("blade_l", characterBody.corePosition) : characterBody.corePosition,
                    o = AsumaEffects01.AsumaVfx.StraightLinePlaneOrigin(characterBody.corePosition, holder, a, right, LayerIndex.world.mask);
                AsumaEffects01.AsumaVfx.StraightLine(o, a, LayerIndex.world.mask, Tuning.StraightReach.Value, right);
                AsumaEffects01.StraightLineFx.Release(characterBody, o, a, right, Tuning.StraightReach.Value, LayerIndex.world.mask);
                Combat.Trace?.Invoke("STRAIGHT_PLANE core=" + characterBody.corePosition + " blade=" + holder + " origin=" + o + " aim=" + a);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public sealed class BurningAsh : AsumaAttack
    {
        bool expelled;
        Vector3 aim;
        Vector3 mouth;
        /// <summary>
        /// A fixed speed of 1, so attack speed never changes this cast's timing.
        /// </summary>
        protected override float Speed => 1f;
        public override void OnEnter()
        {
            // The authority captures the aim once on entry, so the breath goes where the player
            // aimed at the start. Other peers keep the synced value.
            base.OnEnter(); if (isAuthority) aim = GetAimRay().direction.normalized; StartMotion("AshCast", "AshCast_Air", .42f);
            visual?.SetCastAim(aim, .45f); Media.Event(characterBody, "AshVoice"); Media.Event(characterBody, "AshCast");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires once at a fixed .28 s, not at a contact point read from the motion.
            if (!expelled && fixedAge >= .28f)
            {
                expelled = true; mouth = visual ? visual.SampleMouth(aim, fixedAge) : characterBody.corePosition + Vector3.up * .55f;
                // Only the server spawns the volume. The last argument is AshIgnition (.8) minus the
                // current age, about .52 s when the tick lands on time.
                if (NetworkServer.active) AshVolume.Spawn(characterBody, mouth, aim, AsumaEffects01.AsumaVfx.AshIgnition - fixedAge);
                Media.Event(characterBody, "AshExhale");
            }
            // The knives are hidden only between .03 s and .3 s.
            visual?.HideKnives(fixedAge >= .03f && fixedAge < .3f);
            // Ends at a fixed .45 s, not at the duration set by StartMotion.
            if (isAuthority && fixedAge >= .45f) outer.SetNextStateToMain();
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(aim); writer.Write(mouth); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); aim = reader.ReadVector3(); mouth = reader.ReadVector3(); }
        /// <summary>
        /// Shows the knives again even if the state is interrupted inside that hidden window.
        /// </summary>
        public override void OnExit() { visual?.HideKnives(false); base.OnExit(); }
    }

    public sealed class FlyingSwallow : AsumaAttack
    {
        protected override float BlendOut => .25f;
        bool committed;
        protected override float Speed => 1f;
        public override void OnEnter()
        {
            base.OnEnter(); StartMotion("Awakening", "Awakening_Air", .65f);
            Media.Event(characterBody, "AwakeningVoice");
            if (visual) { AsumaEffects01.StraightLineFx.Gather(visual.Bone("blade_l"), .5f); AsumaEffects01.StraightLineFx.Gather(visual.Bone("blade_r"), .5f); }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Progress is 0 before .32 s, rises linearly, and reaches 1 at .55 s.
            visual?.AwakeningProgress(Mathf.InverseLerp(.32f, .55f, fixedAge));
            // Commits once at .55 s. Only the server starts the awakening, but every peer spawns
            // the burst effect.
            if (!committed && fixedAge >= .55f) { committed = true; if (NetworkServer.active) GetComponent<Awakening>()?.Begin(); AsumaEffects01.AwakenBurst.Spawn(characterBody); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // If the awakening is not active on exit, for example after an interrupt before .55 s,
            // the partial progress is reset.
            if (!Awakening.Active(characterBody)) visual?.AwakeningProgress(0);
            base.OnExit();
        }
    }

    public sealed class WaveSlash : AsumaAttack
    {
        /// <summary>
        /// Attack speed is clamped to .5–1.6, so the wave takes between 0.625 and 2 times its base
        /// length.
        /// </summary>
        protected override float Speed => Mathf.Clamp(attackSpeedStat, .5f, 1.6f);
        bool fired;
        public int Variant;
        public override void OnEnter()
        {
            base.OnEnter();
            awakened = Awakening.Active(characterBody);
            // Only the authority reads the next variant. Other peers receive it through
            // OnDeserialize.
            if (isAuthority) Variant = GetComponent<Awakening>().NextWaveVariant;
            Stopwatch probe = Playtest.Probing ? Stopwatch.StartNew() : null;
            // The motion name uses the variant plus one, so variant 0 plays "Wave_01".
            StartMotion("Wave_0" + (Variant+1), "Wave_0" + (Variant+1) + "_Air", .65f);
            if (probe != null) Plugin.Instance.Log.LogInfo("ASUMA_PROBE waveEnter motion=" + probe.Elapsed.TotalMilliseconds.ToString("F2"));
            Combat.Trace?.Invoke("SECONDARY_ENTER wave variant=" + Variant + " stock=" + skillLocator.secondary.stock + " realtime=" + Time.realtimeSinceStartup);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Ray aimRay = GetAimRay();
            visual?.SetCastAim(aimRay.direction, .1f);
            if (!fired && fixedAge >= Media.Contact(role, .17f) / speed)
            {
                fired = true;
                Combat.Trace?.Invoke("SECONDARY_RELEASE wave variant=" + Variant + " age=" + fixedAge + " realtime=" + Time.realtimeSinceStartup);
                // The awakening must be active both on entry and at release. Otherwise the motion
                // plays but nothing is launched.
                if (awakened && Awakening.Active(characterBody))
                {
                    Ray aim = GetAimRay();
                    Stopwatch probe = Playtest.Probing ? Stopwatch.StartNew() : null;
                    double sampleMs = 0, spawnMs = 0, fxMs = 0, audioMs = 0;
                    Vector3 waveRight = visual ? visual.SampleReleaseRight(aim.direction, fixedAge * speed) : characterBody.transform.right;
                    if (probe != null) sampleMs = probe.Elapsed.TotalMilliseconds;
                    // Only the server spawns the wave, .7 units ahead of the core along the aim.
                    if (NetworkServer.active) WindWave.Spawn(characterBody, characterBody.corePosition + aim.direction * .7f, aim.direction, waveRight, Variant);
                    if (probe != null) spawnMs = probe.Elapsed.TotalMilliseconds;
                    AsumaEffects01.WaveLaunchBurst.Spawn(characterBody.corePosition + aim.direction * 1.1f, aim.direction);
                    if (characterBody.hasEffectiveAuthority) ShakeEmitter.CreateSimpleShakeEmitter(characterBody.corePosition, new Wave { amplitude = .3f, frequency = 25f }, .12f, 10f, true);
                    // The variant is committed only here, at release, so a wave cancelled before
                    // its contact does not commit it.
                    if (isAuthority) GetComponent<Awakening>().CommitWaveVariant(Variant);
                    if (probe != null) fxMs = probe.Elapsed.TotalMilliseconds;
                    Media.Event(characterBody, "WaveRelease");
                    visual?.PulseBlades(.2f, true);
                    Media.Event(characterBody, "WaveVoice"); if (probe != null) audioMs = probe.Elapsed.TotalMilliseconds;
                    // Each logged span is the difference between two consecutive checkpoints of
                    // the same stopwatch.
                    if (probe != null) Plugin.Instance.Log.LogInfo("ASUMA_PROBE wave sample=" + sampleMs.ToString("F2") + " spawn=" + (spawnMs - sampleMs).ToString("F2") + " fx=" + (fxMs - spawnMs).ToString("F2") + " audio=" + (audioMs - fxMs).ToString("F2"));
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Syncing Variant keeps the motion and the wave shape the same on every peer.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Variant); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Variant = reader.ReadInt32(); }
    }
}
