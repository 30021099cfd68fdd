/*
 * Implements the Special's awakened form. AwakeningSkillDef keeps the Special from being used
 * while the form is active and ends the form if the skill is unassigned. Awakening, a component on
 * the body, holds an end time set on the server and sent to clients. While that time has not
 * passed, it overrides the Secondary slot with AwakenedSecondary and keeps the Special's stock at
 * zero. On the server it also adds the buff. When the form ends, the normal Secondary comes back
 * with recharge credit for the time spent away. AwakeningCarry on the master carries Special stock
 * and progress to the next body when this component is disabled, and Start reads it back on the
 * server.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.Networking;
using EntityStates;

namespace DordaLio
{
    public sealed class AwakeningSkillDef : SkillDef
    {
        /// <summary>
        /// While awakened the Special cannot be cast again; FixedUpdate also holds its stock at
        /// zero.
        /// </summary>
        public override bool CanExecute(GenericSkill slot) { return !Awakening.Active(slot.characterBody) && base.CanExecute(slot); }
        public override bool IsReady(GenericSkill slot) { return !Awakening.Active(slot.characterBody) && base.IsReady(slot); }
        /// <summary>
        /// Removing the Special from the slot ends the form, so the Secondary override is released
        /// with it.
        /// </summary>
        public override void OnUnassigned(GenericSkill slot)
        { var a=slot.GetComponent<Awakening>(); if(a)a.End("special-unassigned"); base.OnUnassigned(slot); }
    }

    /// <summary>
    /// Stored on the master, which survives the body; pending makes Start apply the carried values
    /// only once.
    /// </summary>
    public sealed class AwakeningCarry : MonoBehaviour { public int stock; public float recharge; public bool pending; }

    // Server-authoritative timer, stats, Secondary replacement and network events.
    public sealed class Awakening : NetworkBehaviour
    {
        private CharacterBody body; private GenericSkill secondary, special;
        /// <summary>
        /// ownsOverride says this component currently holds the Secondary override; saved says a
        /// snapshot of the normal Secondary exists to restore from.
        /// </summary>
        private bool ownsOverride, saved; private int normalStock; private float normalRecharge,normalInterval,overrideAt;
        public float EndAt { get; private set; }
        /// <summary>
        /// An EndAt of 0 means inactive; the form also counts as inactive once the body is dead.
        /// </summary>
        public bool IsActive { get { return EndAt>Now && body && body.healthComponent && body.healthComponent.alive; } }
        /// <summary>
        /// Prefers the server's fixed time from NetworkManagerSystem so clients compare EndAt
        /// against the server clock, and falls back to the local Time.fixedTime.
        /// </summary>
        public static float Now { get { var n=NetworkManager.singleton as RoR2.Networking.NetworkManagerSystem; return n==null ? Time.fixedTime : n.serverFixedTime; } }
        public static bool Active(CharacterBody b) { return b && b.GetComponent<Awakening>() && b.GetComponent<Awakening>().IsActive; }
        public float Remaining { get { return Mathf.Max(0f, EndAt-Now); } }
        public int NextWaveVariant { get; private set; }
        /// <summary>
        /// Alternates between 0 and 1 only when the caller commits the current value: with
        /// NextWaveVariant at 0, committing 0 gives 1, and committing 0 again leaves it at 1.
        /// </summary>
        public void CommitWaveVariant(int variant) { if (IsActive && NextWaveVariant==variant) NextWaveVariant=1-variant; }

        private void Awake() { body=GetComponent<CharacterBody>(); }
        private void Start()
        {
            secondary = body.skillLocator.secondary; special=body.skillLocator.special;
            if (NetworkServer.active && body.master)
            {
                // The server preserves Special stock/progress carried over from the previous body.
                var carry=body.master.GetComponent<AwakeningCarry>();
                // Min means the carried stock can only lower the new body's stock, never raise it.
                if (carry && carry.pending) { special.stock=Mathf.Min(special.stock,carry.stock); special.rechargeStopwatch=carry.recharge; carry.pending=false; }
            }
        }
        public void Begin()
        {
            // Only the server starts the form; clients follow through OnDeserialize.
            if (!NetworkServer.active || IsActive || !body.healthComponent.alive) return;
            // SetDirtyBit(1u) queues serialization so clients receive the new EndAt.
            EndAt=Now+Tuning.AwakeDuration.Value; ApplyOverride(); body.AddBuff(Plugin.AwakenedBuff); SetDirtyBit(1u); body.RecalculateStats();
            Media.Event(body,"Awakening");
            Plugin.Instance.Log.LogInfo("ASUMA_AWAKE begin end="+EndAt);
        }
        private void ApplyOverride()
        {
            // Guarded so repeated calls, such as successive deserializations, never overwrite the
            // first snapshot.
            if (ownsOverride || !body || !body.skillLocator) return;
            NextWaveVariant=0;
            secondary=body.skillLocator.secondary; special=body.skillLocator.special;
            // Snapshot of the normal Secondary, taken before the override changes the slot's stock
            // and interval.
            normalStock=secondary.stock; normalRecharge=secondary.rechargeStopwatch; normalInterval=secondary.finalRechargeInterval; overrideAt=Now; saved=true;
            secondary.SetSkillOverride(this, SkillSetup.AwakenedSecondary, GenericSkill.SkillOverridePriority.Replacement);
            // Fresh awakened charges replace any normal-secondary debt, then regenerate individually.
            secondary.stock=secondary.maxStock; secondary.rechargeStopwatch=0f; ownsOverride=true;
        }
        private void RestoreSecondary()
        {
            if (!ownsOverride||!secondary) return;
            secondary.UnsetSkillOverride(this, SkillSetup.AwakenedSecondary, GenericSkill.SkillOverridePriority.Replacement);
            ownsOverride=false;
            if (saved)
            {
                // Preserve the normal recharge progress through the temporary replacement.
                float debt=Mathf.Max(0f,Now-overrideAt), accumulated=normalRecharge+debt;
                // Example: interval 8s, 3s of progress saved, 10s awakened gives 13s accumulated,
                // so one charge regenerates and the stopwatch resumes at 5s. A zero interval
                // refills to max.
                int regen=normalInterval>0f ? Mathf.FloorToInt(accumulated/normalInterval) : secondary.maxStock;
                secondary.stock=Mathf.Min(secondary.maxStock,normalStock+regen);
                // A full slot has no partial progress to keep, so the stopwatch resets.
                secondary.rechargeStopwatch=secondary.stock>=secondary.maxStock ? 0f : accumulated-regen*normalInterval;
                saved=false;
            }
        }
        private void FixedUpdate()
        {
            if (!body) return;
            // The server ends the form on expiry, on death, or when the Special slot no longer
            // holds SkillSetup.Special.
            if (NetworkServer.active && EndAt>0f && (Now>=EndAt || !body.healthComponent.alive || body.skillLocator.special.skillDef!=SkillSetup.Special))
                End("expiry-or-death-or-replaced");
            // While EndAt is set, the Special stays empty with no progress, so its cooldown starts
            // only after End clears EndAt.
            if (EndAt>0f && special) { special.stock=0; special.rechargeStopwatch=0f; }
            // Clients drop the override as soon as local time passes EndAt, without waiting for
            // the server's update.
            if (!NetworkServer.active && ownsOverride && !IsActive) RestoreSecondary();
        }
        public void End(string reason)
        {
            // Returns at once when there is no end time and no override, so repeated calls are
            // harmless.
            if (EndAt==0f && !ownsOverride) return;
            // The reversion event plays only for the server's automatic ending while the body is
            // still alive, which leaves out death.
            if (body && body.healthComponent && body.healthComponent.alive && reason=="expiry-or-death-or-replaced") Media.Event(body,"Reversion");
            EndAt=0f; RestoreSecondary();
            if (body) body.RecalculateStats();
            if (special) special.rechargeStopwatch=0f;
            if (NetworkServer.active)
            {
                if (body && body.HasBuff(Plugin.AwakenedBuff)) body.RemoveBuff(Plugin.AwakenedBuff);
                SetDirtyBit(1u);
            }
            Visual.Find(body)?.RefreshForm(); Plugin.Instance.Log.LogInfo("ASUMA_AWAKE end reason="+reason);
        }
        private void OnDisable()
        {
            // Read before End clears EndAt: if the form was running, the next body starts the
            // Special's recharge from zero.
            bool expire=EndAt>0f; End("disabled");
            if (NetworkServer.active && body && body.master && special)
            { var c=body.master.GetComponent<AwakeningCarry>()??body.master.gameObject.AddComponent<AwakeningCarry>(); c.stock=special.stock; c.recharge=expire?0f:special.rechargeStopwatch; c.pending=true; }
        }
        /// <summary>
        /// One float is always written, and OnDeserialize reads exactly that one value.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initialState) { w.Write(EndAt); return true; }
        public override void OnDeserialize(NetworkReader r, bool initialState)
        {
            // Keeping the old value detects transitions: 0 to a future time plays Awakening, and a
            // positive value to a past one plays Reversion.
            float old=EndAt; EndAt=r.ReadSingle(); if(body) body.RecalculateStats();
            if (EndAt>Now) { ApplyOverride(); if(old==0f) Media.Event(body,"Awakening"); }
            else { RestoreSecondary(); if(old>0f && body && body.healthComponent.alive) Media.Event(body,"Reversion"); }
        }
    }
}
