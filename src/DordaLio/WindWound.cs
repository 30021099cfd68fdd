/*
 * Makes a timed cutting wound that stops all positive healing on the server while it lasts.
 * Install creates the debuff and hooks healing. Apply then adds or refreshes a WindWound component
 * on the victim, records its team and expiry, adds the buff and inflicts a bleed. Each server
 * fixed step checks Active; once it is false, the buff and the component are removed, and
 * OnDestroy also removes the buff if the component goes another way. InstallVisualTamer separately
 * adds a BleedTamer to any body that gains the buff.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    // Finite cutting wound.  The state is tied to a buff, so a stale victim
    // handle cannot keep a bleed alive.  Healing is blocked while the wound
    // is active.
    public sealed class WindWound : MonoBehaviour
    {
        public const float Duration = 3f;
        public static BuffDef Buff;
        public static bool DiagnosticDisabled;
        private float until;
        private CharacterBody victim;
        private TeamIndex woundedTeam;

        /// <summary>
        /// The wound ends early if the victim dies, loses its health component or changes team, not
        /// only when the time runs out.
        /// </summary>
        public bool Active =>
            victim && victim.healthComponent && victim.healthComponent.alive
            && victim.teamComponent.teamIndex == woundedTeam
            && Time.fixedTime < until;

        public static void Install()
        {
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "AsumaCuttingWound";
            Buff.canStack = false;
            Buff.isDebuff = true;
            Buff.buffColor = new Color(0.45f, 0.8f, 1f);
            Buff.iconSprite = Media.Icon("passive");

            On.RoR2.HealthComponent.Heal += (orig, self, amount, mask, nonRegen) =>
            {
                var wound = self.GetComponent<WindWound>();
                // A blocked heal returns 0 and never calls the original, so none of the amount is
                // applied; zero or negative amounts, and every call on clients, go through
                // unchanged.
                if (NetworkServer.active && amount > 0f && wound && wound.Active)
                {
                    Combat.Trace?.Invoke("WOUND_HEAL_BLOCK victim="
                        + self.GetInstanceID() + " amount=" + amount);
                    return 0f;
                }
                return orig(self, amount, mask, nonRegen);
            };
        }

        public static void Apply(CharacterBody attacker, HurtBox hurt, float scale)
        {
            if (DiagnosticDisabled || !NetworkServer.active ||
                !Combat.Target(hurt, attacker)) return;
            var body = hurt.healthComponent.body;
            if (!body || !body.teamComponent) return;
            // A repeat hit reuses the existing component, so the wound's duration is refreshed
            // rather than stacked.
            var wound = body.GetComponent<WindWound>() ??
                body.gameObject.AddComponent<WindWound>();
            wound.victim = body;
            wound.woundedTeam = body.teamComponent.teamIndex;
            // Example: applied at fixed time 10.0, the wound is active until 13.0; another Apply
            // at 12.0 moves this to 15.0.
            wound.until = Time.fixedTime + Duration;
            if (!body.HasBuff(Buff)) body.AddBuff(Buff);
            // Every Apply inflicts a new bleed lasting Duration, with a negative scale clamped to
            // 0.
            DotController.InflictDot(body.gameObject, attacker.gameObject, hurt,
                DotController.DotIndex.Bleed, Duration, Mathf.Max(0f, scale));
            Combat.Trace?.Invoke("WOUND_APPLY victim=" + hurt.healthComponent.GetInstanceID()
                + " scale=" + scale + " until=" + wound.until);
        }

        // Attaches a bleed tamer to any body that gains the wound buff.
        public static void InstallVisualTamer()
        {
            On.RoR2.CharacterBody.OnBuffFirstStackGained += (orig, self, def) =>
            {
                orig(self, def);
                if (def == Buff && self && !self.GetComponent<BleedTamer>())
                    self.gameObject.AddComponent<BleedTamer>();
            };
        }

        private void FixedUpdate()
        {
            // Only the server tears the wound down, matching Apply, which only adds it on the
            // server.
            if (NetworkServer.active && !Active)
            {
                if (victim && victim.HasBuff(Buff)) victim.RemoveBuff(Buff);
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            if (NetworkServer.active && victim && victim.HasBuff(Buff))
                victim.RemoveBuff(Buff);
        }
    }
}
