// Stand-in for the game's RoR2 assembly (no registry serves it): HealthComponent, damage types, DamageInfo, global hit events, death.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float regenAccumulator;
        public bool godMode;
        public bool killed;
        public GameObject lastHitAttacker;
        public float lastHitTime;
        CharacterBody bodyRef;

        public CharacterBody body => bodyRef ? bodyRef : (bodyRef = GetComponent<CharacterBody>());
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;
        public float combinedHealthFraction => fullHealth > 0f ? health / fullHealth : 0f;

        protected void Awake() { bodyRef = GetComponent<CharacterBody>(); }

        protected void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || !body) return;
            regenAccumulator += body.regen * Time.fixedDeltaTime;
            if (regenAccumulator >= 1f)
            {
                float whole = Mathf.Floor(regenAccumulator);
                regenAccumulator -= whole;
                Heal(whole, default(ProcChainMask), false);
            }
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            // Damage is taken straight off health, because this stub has none of the game's shield
            // or barrier layers.
            if (!alive || godMode) { damageInfo.rejected = true; return; }
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            float armor = body ? body.armor : 0f;
            // NonLethal and BypassArmor in damageType are not read here. The game keeps NonLethal
            // hits from killing and skips armor for BypassArmor.
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            amount = Mathf.Max(0f, amount);
            health = Mathf.Max(0f, health - amount);
            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.fixedTime;
            if (body && body.characterMotor && damageInfo.force != Vector3.zero) body.characterMotor.ApplyForce(damageInfo.force);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage
            {
                victim = gameObject, attacker = damageInfo.attacker, damage = amount, crit = damageInfo.crit,
                position = damageInfo.position, damageType = damageInfo.damageType
            });
            if (!alive) Die(damageInfo.attacker);
        }

        static readonly On.RoR2.HealthComponent.orig_Heal origHeal = (s, a, m, n) => s.HealOrig(a, m, n);
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) => On.RoR2.HealthComponent.Run_Heal(origHeal, this, amount, procChainMask, nonRegen);

        float HealOrig(float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Max(before, Mathf.Min(before + amount, fullHealth));
            return health - before;
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default(DamageTypeCombo))
        {
            // inflictorOverride and damageType are ignored and no damage hit is dealt, so no
            // damage notice or attacker record follows. The game kills through a damage hit
            // instead.
            if (!alive) return;
            health = 0f;
            Die(killerOverride);
        }

        void Die(GameObject killer)
        {
            if (killed) return;
            killed = true;
            // No global death event is raised here, unlike the game's onCharacterDeathGlobal.
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            if (body && body.master) body.master.OnBodyDeath(body);
        }
    }

    // Switches the body's machine to its death state and parks the other listed machines in Idle.
    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        protected void Awake()
        {
            if (deathStateMachine) return;
            foreach (var machine in GetComponents<EntityStateMachine>())
                if (machine.customName == "Body") deathStateMachine = machine;
        }

        public void OnDeath()
        {
            if (deathStateMachine && deathState.stateType != null)
                deathStateMachine.SetNextState(EntityStateCatalog.InstantiateState(deathState));
            foreach (var machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, BleedOnHit = 64, IgniteOnHit = 128, DoT = 1u << 18
    }

    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32, DOT = 64
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }
        public bool Has(DamageType flag) => (damageType & flag) == flag;
        public override string ToString() => damageType + "|" + damageTypeExtended + "|" + damageSource;
    }

    public partial struct ProcChainMask
    {
    }

    public partial class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool rejected;
    }

    public partial class DamageDealtMessage
    {
        public GameObject victim, attacker;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageTypeCombo damageType;
    }

    // The game's on-hit hub (one per run); the plugin reaches it through instance.
    public partial class GlobalEventManager
    {
        public static GlobalEventManager instance { get; } = new GlobalEventManager();
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        public static void ClientDamageNotified(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);

        // Damage-type procs of a landed hit: bleed and ignite.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // No item procs run here, unlike the game, where this method also runs the attacker's
            // on-hit items.
            if (damageInfo.rejected || damageInfo.procCoefficient <= 0f || !damageInfo.attacker || !victim || !NetworkServer.active) return;
            if (damageInfo.damageType.Has(DamageType.BleedOnHit))
                DotController.InflictDot(victim, damageInfo.attacker, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient, 1f);
            if (damageInfo.damageType.Has(DamageType.IgniteOnHit))
                DotController.InflictDot(victim, damageInfo.attacker, DotController.DotIndex.Burn, 4f * damageInfo.procCoefficient, 1f);
        }

        // In the game this runs every-hit item effects; none of this stand-in's items (Feather, Hoof, Syringe) has one.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public static partial class FriendlyFireManager
    {
        public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;

        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (friendlyFireMode != FriendlyFireMode.Off) return true;
            TeamComponent team = victim ? victim.GetComponent<TeamComponent>() : null;
            return !team || attackerTeamIndex == TeamIndex.None || team.teamIndex != attackerTeamIndex;
        }
    }
}
