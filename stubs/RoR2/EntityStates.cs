// Stand-in for the game's RoR2 assembly (no registry serves it): EntityStates — EntityState, BaseState, BaseSkillState, GenericCharacterMain, GenericCharacterDeath, Idle.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public partial struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public static partial class EntityStateCatalog
    {
        /// <summary>
        /// This stub only calls the type's parameterless constructor, whereas the game's catalog
        /// also fills the new state's fields from that type's registered EntityStateConfiguration.
        /// </summary>
        public static EntityState InstantiateState(Type stateType) => (EntityState)Activator.CreateInstance(stateType);
        public static EntityState InstantiateState(SerializableEntityStateType type) => InstantiateState(type.stateType);
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float age, fixedAge;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        /// <summary>
        /// Through this stub's Util, the server counts as the authority for every networked object,
        /// whereas the game's check gives the server authority only over objects that no client
        /// owns.
        /// </summary>
        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            if (bank) return new Ray(bank.aimOrigin, bank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }
    }

    public partial class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, moveSpeedStat, critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            moveSpeedStat = body.moveSpeed;
            critStat = body.crit;
        }
    }

    public partial class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public partial class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    // Reads the body's InputBankTest each fixed step: movement, facing, sprint, jump, then the four skill buttons.
    public partial class GenericCharacterMain : BaseState
    {
        public Vector3 moveVector, aimDirection;
        public bool jumpInputReceived, sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            InputBankTest bank = inputBank;
            if (!bank) return;
            moveVector = bank.moveVector;
            aimDirection = bank.aimDirection;
            jumpInputReceived |= bank.jump.justPressed;
            sprintInputReceived |= bank.sprint.down;
        }

        public virtual void HandleMovements()
        {
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (motor) motor.moveDirection = moveVector;
            CharacterDirection direction = characterDirection;
            Vector3 flatMove = new Vector3(moveVector.x, 0f, moveVector.z), flatAim = new Vector3(aimDirection.x, 0f, aimDirection.z);
            if (direction) direction.moveVector = body && body.shouldAim && flatAim.sqrMagnitude > 1e-4f ? flatAim.normalized : flatMove;
            if (body)
            {
                if (sprintInputReceived && flatMove.sqrMagnitude > 1e-4f) body.isSprinting = true;
                if (flatMove.sqrMagnitude <= 1e-4f) body.isSprinting = false;
            }
            if (isAuthority) ProcessJump();
            jumpInputReceived = false;
            sprintInputReceived = false;
        }

        // A jump happens when one was pressed and the motor has jumps left: vertical speed becomes the body's jump power.
        public virtual void ProcessJump()
        {
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (!jumpInputReceived || !motor || !body) return;
            if (motor.jumpCount >= body.maxJumpCount) return;
            Vector3 v = motor.velocity;
            Vector3 flatMove = new Vector3(motor.moveDirection.x, 0f, motor.moveDirection.z);
            if (flatMove.sqrMagnitude > 1e-4f) { Vector3 h = flatMove.normalized * body.moveSpeed; v.x = h.x; v.z = h.z; }
            v.y = body.jumpPower;
            motor.Motor.ForceUnground();
            motor.velocity = v;
            motor.jumpCount++;
        }

        public virtual void PerformInputs()
        {
            if (!isAuthority) return;
            SkillLocator locator = skillLocator;
            InputBankTest bank = inputBank;
            if (!locator || !bank) return;
            HandleSkill(locator.primary, ref bank.skill1);
            HandleSkill(locator.secondary, ref bank.skill2);
            HandleSkill(locator.utility, ref bank.skill3);
            HandleSkill(locator.special, ref bank.skill4);
        }

        // A key-press skill fires once per press: the press stays unclaimed while held until the skill executes.
        static void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (!slot || !button.down) return;
            var def = slot.skillDef;
            if (!def) return;
            if (def.mustKeyPress && button.hasPressBeenClaimed) return;
            if (slot.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    // Death: stops the body, plays the death animation, and after the preservation time the server removes the body.
    public partial class GenericCharacterDeath : BaseState
    {
        public float bodyPreservationDuration = 4f;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body) body.isSprinting = false;
            CharacterMotor motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
            PlayDeathAnimation(0.1f);
        }

        /// <summary>
        /// This is empty in this stub, so no animation plays, whereas the game's version crossfades
        /// the model's Animator into a death animation over crossfadeDuration.
        /// </summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= bodyPreservationDuration && gameObject) Object.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Huntress
{
    public partial class Placeholder : BaseState { }
}
