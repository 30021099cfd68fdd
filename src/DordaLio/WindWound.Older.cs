/*
 * Gives a hit body a three-second wound on the server. Apply adds or refreshes the component, adds
 * a non-stacking debuff and starts a Bleed dot scaled by the caller. While the wound is Active,
 * the Heal hook that Install registers returns 0 for that body. FixedUpdate removes the buff and
 * destroys the component once Active turns false, and OnDestroy removes the buff if it is still
 * there.
 */
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    public sealed class WindWound : MonoBehaviour
    {
        public const float Duration = 3f;
        public static BuffDef Buff;
        public static bool DiagnosticDisabled;
        float until;
        CharacterBody victim;
        TeamIndex woundedTeam;

        public static void Install()
        {
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "AsumaCuttingWound";
            Buff.canStack = false;
            Buff.isDebuff = true;
            Buff.buffColor = new Color(.45f, .8f, 1f);
            Buff.iconSprite = Media.Icon("passive");
            On.RoR2.HealthComponent.Heal += (orig, self, amount, mask, nonRegen) =>
            {
                var wound = self.GetComponent<WindWound>();
                // Heals are blocked only on the server, only for positive amounts and only while
                // the wound is Active. Anything else reaches the original Heal.
                if (NetworkServer.active && amount > 0f && wound && wound.Active)
                {
                    Combat.Trace?.Invoke("WOUND_HEAL_BLOCK victim=" + self.GetInstanceID() + " amount=" + amount);
                    return 0f;
                }
                return orig(self, amount, mask, nonRegen);
            };
        }

        /// <summary>
        /// The wound ends at death, at expiry, or as soon as the victim's team differs from the
        /// team recorded at Apply.
        /// </summary>
        public bool Active => victim && victim.healthComponent && victim.healthComponent.alive && victim.teamComponent.teamIndex == woundedTeam
            && Time.fixedTime < until;

        public static void Apply(CharacterBody attacker, HurtBox hurt, float scale)
        {
            if (DiagnosticDisabled || !NetworkServer.active || !Combat.Target(hurt, attacker)) return;
            var body = hurt.healthComponent.body;
            if (!body || body.teamComponent.teamIndex == TeamIndex.Neutral) return;
            // A repeat hit reuses the component and pushes until forward instead of stacking: hits
            // at fixedTime 10 and 12 end the wound at 15.
            var wound = body.GetComponent<WindWound>() ?? body.gameObject.AddComponent<WindWound>();
            wound.victim = body;
            wound.woundedTeam = body.teamComponent.teamIndex;
            wound.until = Time.fixedTime + Duration;
            if (!body.HasBuff(Buff)) body.AddBuff(Buff);
            DotController.InflictDot(body.gameObject, attacker.gameObject, hurt, DotController.DotIndex.Bleed, Duration, Mathf.Max(0, scale));
            Combat.Trace?.Invoke("WOUND_APPLY victim=" + hurt.healthComponent.GetInstanceID() + " scale=" + scale + " until=" + wound.until);
        }

        void FixedUpdate()
        {
            if (NetworkServer.active && !Active)
            {
                if (victim && victim.HasBuff(Buff)) victim.RemoveBuff(Buff);
                Destroy(this);
            }
        }

        void OnDestroy()
        {
            if (NetworkServer.active && victim && victim.HasBuff(Buff)) victim.RemoveBuff(Buff);
        }
    }
}
