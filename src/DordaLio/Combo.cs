/*
 * Runs the character's skills as state-machine states that share one motion base. StartMotion
 * picks the ground or air clip, takes its duration from Media and divides it by speed, and
 * FixedUpdate swaps variants as grounding changes. Each subclass times its strikes against
 * fixedAge and sends damage through Combat on the server. Only the authority moves to the next
 * state. Fields needed by other copies of a state (stage, aim, mouth, variant) are written in
 * OnSerialize and read back in OnDeserialize in the same order.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    // Base for the skill states: plays the ground or air motion for a role,
    // with its duration and contact times from the media contract or a
    // fallback, scaled by the state's speed.
    public abstract class AsumaAttack : BaseSkillState
    {
        protected Visual visual;
        protected bool awakened;
        /// <summary>
        /// Playback rate that scales durations and contact times; set once in StartMotion from the
        /// Speed property.
        /// </summary>
        protected float speed;
        protected float duration;
        protected string role;
        string groundMotion;
        string airMotion;

        /// <summary>
        /// Attack speed floored at 0.25, so durations can grow at most fourfold. Subclasses
        /// override this to fix or clamp the rate.
        /// </summary>
        protected virtual float Speed { get { return Mathf.Max(0.25f, attackSpeedStat); } }

        protected void StartMotion(string groundRole, string airRole, float fallbackDuration)
        {
            // Must be called from OnEnter before any FixedUpdate, because the base FixedUpdate
            // divides by duration and compares against role.
            visual = Visual.Find(characterBody);
            speed = Speed;
            groundMotion = groundRole;
            airMotion = airRole;
            role = characterMotor && !characterMotor.isGrounded ? airRole : groundRole;
            // For example, a fallback of 0.38 at attack speed 2 gives 0.19 seconds.
            duration = Media.Duration(role, fallbackDuration) / speed;
            visual?.Play(role, speed, duration, true, 0.06f);
            // Keeps aim mode on for half a second past the motion.
            characterBody.SetAimTimer(duration + 0.5f);
        }

        // Switches to the air or ground variant of the motion, at the same
        // progress, when he leaves or touches the ground.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // An empty motion name never triggers a switch.
            string desired = characterMotor && !characterMotor.isGrounded ? airMotion : groundMotion;
            if (desired != role && visual && !string.IsNullOrEmpty(desired))
            {
                role = desired;
                // Carries over the normalized progress and the time left (never below zero), so
                // the air clip resumes where the ground clip was.
                visual.SwitchVariant(role, Mathf.Clamp01(fixedAge / duration), speed,
                    Mathf.Max(0f, duration - fixedAge));
            }
        }

        public override void OnExit()
        {
            // Runs for both normal and interrupted exits, so the visual never keeps the skill
            // pose.
            if (visual)
                visual.ReleaseSkill();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Other skills can interrupt these states only at skill priority or higher.
            return InterruptPriority.PrioritySkill;
        }
    }

    // The blade chain: four strokes, three when awakened; the third
    // unawakened stroke is a three-contact flurry. Holding the button
    // advances the chain.
    public sealed class BladeCombo : AsumaAttack
    {
        /// <summary>
        /// Zero-based stroke index. The previous stroke sets it, and it is written to the network
        /// so other copies play the same stroke.
        /// </summary>
        public int Stage;
        readonly System.Collections.Generic.HashSet<HealthComponent> hit = new System.Collections.Generic.HashSet<HealthComponent>();
        int lastStage;

        public override void OnEnter()
        {
            base.OnEnter();
            awakened = Awakening.Active(characterBody);
            // The awakened chain has three strokes (0–2) and the normal chain has four (0–3).
            lastStage = awakened ? 2 : 3;
            // Stops an out-of-range stage from indexing past the arrays below, for example after
            // awakening ends mid-chain.
            Stage = Mathf.Clamp(Stage, 0, lastStage);
            string sheet = awakened ? "AwakePrimary_" : "Primary_";
            string number = (Stage + 1).ToString("00");
            // Clip names are zero-padded and one-based, so Stage 0 gives "Primary_01" or
            // "AwakePrimary_01".
            StartMotion(sheet + number, sheet + number + "_Air",
                new[] { 0.38f, 0.38f, 0.48f, 0.50f }[Stage]);
            // Fallback contact times are used when the contract has none. Stage 2 falls back to
            // three contacts in both modes.
            contacts = Media.Contacts(role,
                Stage == 2 ? new[] { 0.20f, 0.31f, 0.43f } : new[] { Stage == 3 ? 0.29f : 0.21f });
            // The awakened table has three entries and the normal one four, matching lastStage.
            // The awakened multiplier applies on top of the general primary multiplier.
            coefficient = (awakened ? new[] { 3.1f, 3.4f, 4.5f } : new[] { 1.6f, 1.6f, 2.4f, 3f })[Stage]
                * Tuning.PrimaryDamage.Value * (awakened ? Tuning.AwakePrimaryDamage.Value : 1f);
            // The flurry uses 0.8 proc in total, which is split across its contacts below.
            proc = !awakened && Stage == 2 ? 0.8f : 1f;
            // Voice lines alternate across the chain; the finisher has its
            // own.
            Media.Event(characterBody, Stage == lastStage ? "FinisherVoice"
                : Stage % 2 == 0 ? "PrimaryVoiceA" : "PrimaryVoiceB");
            // The flurry plays its swing sound once here, while every other stroke plays one per
            // contact in FixedUpdate.
            if (!awakened && Stage == 2)
                Media.Event(characterBody, "FlurrySwing");
        }

        float[] contacts;
        int nextContact;
        float coefficient;
        float proc;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Each contact strikes on its own with an equal share of the
            // stroke's damage and proc.
            while (nextContact < contacts.Length
                && fixedAge >= contacts[nextContact] / speed)
            {
                // Cleared for each contact, so one enemy can be struck by every contact of the
                // flurry.
                hit.Clear();
                // A while loop, so several contacts can fire in one long tick. For example, the
                // flurry at 2.4 splits into three strikes of 0.8 coefficient. The finisher pushes
                // with force 220 and other strokes with 35. Wounds apply only when awakened,
                // scaled by the share of each contact.
                int struck = Combat.Cone(characterBody, characterBody.corePosition,
                    GetAimRay().direction,
                    awakened ? Tuning.AwakePrimaryReach.Value : Tuning.PrimaryReach.Value,
                    125, coefficient / contacts.Length, proc / contacts.Length,
                    Stage == lastStage ? 220 : 35,
                    hit, 2f, awakened, 1f / contacts.Length);
                // Flurry contacts skip the per-contact swing sound and instead use a numbered
                // contact effect, FlurryContact1 to 3.
                bool dryGuard = !awakened && Stage == 2;
                if (!dryGuard)
                    Media.Event(characterBody, awakened || Stage == lastStage ? "BladeSwing" : "PrimarySwing");
                if (struck > 0)
                    Media.Impact(characterBody.corePosition + GetAimRay().direction,
                        dryGuard ? "FlurryContact" + (nextContact + 1)
                        : Stage == lastStage ? "FinisherContact"
                        : awakened ? "BladeContact" : "PrimaryContact");
                Combat.Trace?.Invoke("CONTACT role=" + role + " stage=" + Stage +
                    " ordinal=" + nextContact + " age=" + fixedAge +
                    " speed=" + speed + " hits=" + struck +
                    " coefficient=" + (coefficient / contacts.Length) +
                    " proc=" + (proc / contacts.Length));
                visual?.PulseBlades(0.14f, awakened);
                nextContact++;
            }
            // Only the authority decides what comes next. Holding primary at the end of a stroke
            // chains into the next stage, and releasing it or reaching the last stage returns to
            // main.
            if (isAuthority && fixedAge >= duration)
            {
                if (Stage < lastStage && inputBank.skill1.down)
                    outer.SetNextState(new BladeCombo { Stage = Stage + 1 });
                else
                    outer.SetNextStateToMain();
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // OnDeserialize must read in the same order.
            writer.Write(Stage);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Stage = reader.ReadInt32();
        }
    }

    // The Straight Line: one wide, wounding cone strike along the aim, shown
    // as a plane starting at the left blade.
    public sealed class StraightLine : AsumaAttack
    {
        bool fired;
        /// <summary>
        /// Never cleared. The strike fires only once per state, so each actor is hit at most once.
        /// </summary>
        readonly System.Collections.Generic.HashSet<HealthComponent> victims = new System.Collections.Generic.HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            StartMotion("StraightLine", "StraightLine_Air", 0.85f);
            Media.Event(characterBody, "StraightLineVoice");
            Combat.Trace?.Invoke("SECONDARY_ENTER normal realtime=" + Time.realtimeSinceStartup);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            visual?.SetCastAim(GetAimRay().direction, 0.1f);
            // The release time scales with attack speed. The fired flag stops a second strike.
            if (!fired && fixedAge >= Media.Contact(role, 0.38f) / speed)
            {
                fired = true;
                Combat.Trace?.Invoke("SECONDARY_RELEASE normal age=" + fixedAge +
                    " realtime=" + Time.realtimeSinceStartup);
                // A single 150-degree cone, with a flatter slab (1.55) than the blade chain. It
                // uses the tuning value directly as its coefficient, with full proc, force 300 and
                // a full wound.
                if (Combat.Cone(characterBody, characterBody.corePosition,
                    GetAimRay().direction, Tuning.StraightReach.Value, 150,
                    Tuning.StraightDamage.Value,
                    1, 300, victims, 1.55f, true, 1f) > 0)
                    Media.Impact(characterBody.corePosition + GetAimRay().direction * 3, "BladeContact");
                Media.Event(characterBody, "StraightLineRelease");
                visual?.PulseBlades(0.25f, false);
                // The plane starts at the left blade and is turned by the
                // release pose.
                Vector3 aim = GetAimRay().direction;
                // The release pose is sampled at the 0.52 contact time passed without speed
                // scaling. Without a visual, the body's right vector is used.
                Vector3 right = visual ? visual.SampleReleaseRight(aim, Media.Contact(role, 0.52f)) : characterBody.transform.right;
                Vector3 origin = visual
                    ? visual.Socket("blade_l", characterBody.corePosition)
                    : characterBody.corePosition;
                Vector3 planeOrigin = AsumaEffects01.AsumaVfx.StraightLinePlaneOrigin(
                    characterBody.corePosition, origin, aim, right,
                    LayerIndex.world.mask);
                AsumaEffects01.AsumaVfx.StraightLine(planeOrigin, aim, LayerIndex.world.mask,
                    Tuning.StraightReach.Value, right);
                Combat.Trace?.Invoke("STRAIGHT_PLANE core=" + characterBody.corePosition +
                    " blade=" + origin + " origin=" + planeOrigin + " aim=" + aim);
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }
    }

    // The Burning Ash: a cloud of ash exhaled from his mouth along the aim.
    public sealed class BurningAsh : AsumaAttack
    {
        bool expelled;
        Vector3 aim;
        Vector3 mouth;

        /// <summary>
        /// Fixed at 1, so attack speed never shortens the exhale or its fixed 0.28 and 0.45
        /// timings.
        /// </summary>
        protected override float Speed { get { return 1f; } }

        public override void OnEnter()
        {
            base.OnEnter();
            // Aim is captured once at entry and sent over the network, so every copy exhales in
            // the same direction even if the player turns.
            aim = GetAimRay().direction.normalized;
            StartMotion("AshCast", "AshCast_Air", 0.42f);
            visual?.SetCastAim(aim, 0.45f);
            Media.Event(characterBody, "AshVoice");
            Media.Event(characterBody, "AshCast");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The cloud starts at the mouth sampled from the cast pose.
            if (!expelled && fixedAge >= 0.28f)
            {
                expelled = true;
                // Without a visual, the mouth is estimated at 0.55 above the body's core.
                mouth = visual ? visual.SampleMouth(aim, fixedAge)
                    : characterBody.corePosition + Vector3.up * 0.55f;
                // The cloud exists only on the server. Its lifetime shrinks by however late the
                // tick came, for example 0.8 − 0.28 = 0.52 seconds.
                if (NetworkServer.active)
                    AshVolume.Spawn(characterBody, mouth, aim, 0.8f - fixedAge);
                Media.Event(characterBody, "AshExhale");
            }
            // The knives are hidden early in the cast.
            visual?.HideKnives(fixedAge >= 0.03f && fixedAge < 0.3f);
            // Ends at a fixed 0.45 seconds, not at the clip's duration.
            if (isAuthority && fixedAge >= 0.45f)
                outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(aim);
            writer.Write(mouth);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            aim = reader.ReadVector3();
            mouth = reader.ReadVector3();
        }

        public override void OnExit()
        {
            // Shows the knives again even when the cast is interrupted inside the hiding window.
            visual?.HideKnives(false);
            base.OnExit();
        }
    }

    // The Flying Swallow: the blades grow in and the awakening begins.
    public sealed class FlyingSwallow : AsumaAttack
    {
        bool committed;

        /// <summary>
        /// Fixed speed, so the 0.32–0.55 growth window and the 0.55 commit follow the clip's own
        /// timing.
        /// </summary>
        protected override float Speed { get { return 1f; } }

        public override void OnEnter()
        {
            base.OnEnter();
            StartMotion("Awakening", "Awakening_Air", 0.65f);
            Media.Event(characterBody, "AwakeningVoice");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The blades grow in with the clip.
            visual?.AwakeningProgress(Mathf.InverseLerp(0.32f, 0.55f, fixedAge));
            // InverseLerp above maps ages 0.32 through 0.55 to 0 through 1; for example, 0.435
            // gives 0.5. The awakening begins once, on the server.
            if (!committed && fixedAge >= 0.55f)
            {
                committed = true;
                if (NetworkServer.active)
                    GetComponent<Awakening>()?.Begin();
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // If the state exits before awakening is active, the partly grown blades are reset.
            if (!Awakening.Active(characterBody))
                visual?.AwakeningProgress(0f);
            base.OnExit();
        }
    }

    // The Wave Slash: while awakened, a wind wave released along the aim.
    // The motion variant cycles from cast to cast.
    public sealed class WaveSlash : AsumaAttack
    {
        public int Variant;
        bool fired;

        /// <summary>
        /// Clamped so the wave's timing and duration move at most 0.5x to 1.6x with attack speed.
        /// </summary>
        protected override float Speed { get { return Mathf.Clamp(attackSpeedStat, 0.5f, 1.6f); } }

        public override void OnEnter()
        {
            base.OnEnter();
            awakened = Awakening.Active(characterBody);
            // Only the authority reads the next variant; other copies get it through
            // OnDeserialize.
            if (isAuthority)
                Variant = GetComponent<Awakening>().NextWaveVariant;
            StartMotion("Wave_0" + (Variant + 1), "Wave_0" + (Variant + 1) + "_Air", 0.65f);
            Combat.Trace?.Invoke("SECONDARY_ENTER wave variant=" + Variant +
                " stock=" + skillLocator.secondary.stock +
                " realtime=" + Time.realtimeSinceStartup);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            visual?.SetCastAim(GetAimRay().direction, 0.1f);
            // The release time is divided by speed, so at speed 1.6 the default 0.17 becomes about
            // 0.106 seconds.
            if (!fired && fixedAge >= Media.Contact(role, 0.17f) / speed)
            {
                fired = true;
                Combat.Trace?.Invoke("SECONDARY_RELEASE wave variant=" + Variant +
                    " age=" + fixedAge + " realtime=" + Time.realtimeSinceStartup);
                // Awakening must be active both at entry and at release. Otherwise the cast plays
                // without a wave and no variant is committed.
                if (awakened && Awakening.Active(characterBody))
                {
                    Ray ray = GetAimRay();
                    // The pose is sampled at clip time, which is age multiplied by speed. The wave
                    // spawns 0.7 units ahead of the core, on the server.
                    Vector3 right = visual ? visual.SampleReleaseRight(ray.direction, fixedAge * speed)
                        : characterBody.transform.right;
                    if (NetworkServer.active)
                        WindWave.Spawn(characterBody, characterBody.corePosition + ray.direction * 0.7f,
                            ray.direction, right);
                    // The variant is committed only when a wave is actually released.
                    if (isAuthority)
                        GetComponent<Awakening>().CommitWaveVariant(Variant);
                    Media.Event(characterBody, "WaveRelease");
                    visual?.PulseBlades(0.2f, true);
                    Media.Event(characterBody, "WaveVoice");
                }
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Variant is written so other copies can build the same "Wave_0N" clip name.
            writer.Write(Variant);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Variant = reader.ReadInt32();
        }
    }
}
