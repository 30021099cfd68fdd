// Stand-in for the game's RoR2 assembly and its KinematicCharacterController (no registry serves them): CharacterMotor movement, CharacterDirection, InputBankTest.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    // The kinematic motor under RoR2's CharacterMotor: places the body and can force it off the ground.
    public partial class KinematicCharacterMotor
    {
        /// <summary>
        /// A plain object made on demand by CharacterMotor.Motor, unlike the library's motor, which
        /// is a MonoBehaviour running its own collision solver.
        /// </summary>
        public readonly RoR2.CharacterMotor owner;
        public float mustUngroundTimer;
        public KinematicCharacterMotor(RoR2.CharacterMotor owner) { this.owner = owner; }
        /// <summary>
        /// bypassInterpolation is ignored and the transform moves at once; the library's motor also
        /// resets its interpolation start when the flag is set.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { owner.transform.position = position; }
        public void ForceUnground(float time = 0.1f) { owner.isGrounded = false; mustUngroundTimer = time; }
    }
}

namespace RoR2
{
    // Moves the body each fixed step: PreMove turns moveDirection, acceleration and gravity into velocity,
    // then the capsule travels by velocity, blocked by world walls and landing on world ground below.
    public partial class CharacterMotor : MonoBehaviour
    {
        public const float GroundSnap = 0.3f, Skin = 0.02f;
        public CharacterBody body;
        public CharacterDirection characterDirection;
        public Vector3 velocity, lastVelocity, moveDirection;
        public int jumpCount;
        public float airControl = 0.25f, mass = 100f, walkSpeedPenaltyCoefficient = 1f;
        public bool useGravity = true, isFlying;
        public bool isGrounded { get; set; }

        KinematicCharacterMotor motor;
        public KinematicCharacterMotor Motor => motor != null && motor.owner == this ? motor : (motor = new KinematicCharacterMotor(this));
        public CapsuleCollider capsuleCollider => GetComponent<CapsuleCollider>();
        public float capsuleHeight { get { var c = capsuleCollider; return c ? c.height : 1.82f; } }
        public float capsuleRadius { get { var c = capsuleCollider; return c ? c.radius : 0.5f; } }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public float walkSpeed => body ? body.moveSpeed * walkSpeedPenaltyCoefficient : 0f;

        protected void Awake()
        {
            body = GetComponent<CharacterBody>();
            characterDirection = GetComponent<CharacterDirection>();
        }

        protected void FixedUpdate()
        {
            if (!hasEffectiveAuthority) return;
            float dt = Time.fixedDeltaTime;
            PreMove(dt);
            Move(velocity * dt);
            lastVelocity = velocity;
        }

        static readonly On.RoR2.CharacterMotor.orig_PreMove origPreMove = (s, dt) => s.PreMoveOrig(dt);
        public void PreMove(float deltaTime) => On.RoR2.CharacterMotor.Run_PreMove(origPreMove, this, deltaTime);

        void PreMoveOrig(float deltaTime)
        {
            if (Motor.mustUngroundTimer > 0f) Motor.mustUngroundTimer -= deltaTime;
            float accel = (body ? body.acceleration : 0f) * (isGrounded ? 1f : airControl) * deltaTime;
            Vector3 target = moveDirection;
            if (!isFlying) target.y = 0f;
            if (target.sqrMagnitude > 1f) target.Normalize();
            target *= walkSpeed;
            if (isFlying) velocity = Vector3.MoveTowards(velocity, target, accel);
            else
            {
                Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), target, accel);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
            }
            if (useGravity && !isFlying)
            {
                velocity.y += Physics.gravity.y * deltaTime;
                if (isGrounded) velocity.y = Mathf.Max(velocity.y, 0f);
            }
        }

        /// <summary>
        /// Walls are found with one sphere cast from the capsule's center and ground or ceiling
        /// with single rays, where the library sweeps the whole capsule; ground counts only when
        /// its normal's y exceeds 0.7.
        /// </summary>
        void Move(Vector3 delta)
        {
            Vector3 pos = transform.position;
            float half = capsuleHeight * 0.5f;
            float probeRadius = Mathf.Min(capsuleRadius, half * 0.8f);
            int mask = LayerIndex.world.mask;

            // Horizontal: slide along whatever world surface the capsule's middle runs into.
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            for (int i = 0; i < 3 && flat.sqrMagnitude > 1e-10f; i++)
            {
                float dist = flat.magnitude;
                Vector3 dir = flat / dist;
                if (!Physics.SphereCast(pos, probeRadius, dir, out RaycastHit hit, dist + Skin, mask, QueryTriggerInteraction.Ignore))
                {
                    pos += flat;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - Skin);
                pos += dir * travel;
                Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z);
                if (n.sqrMagnitude < 1e-6f) break;
                n.Normalize();
                Vector3 rest = flat - dir * travel;
                flat = rest - n * Vector3.Dot(rest, n);
                float into = Vector3.Dot(velocity, n);
                if (into < 0f) velocity -= n * into;
            }

            // Vertical: rise until a ceiling, or fall/stand onto the first walkable world surface below.
            float vy = delta.y;
            if (vy > 0f)
            {
                if (Physics.Raycast(pos, Vector3.up, out RaycastHit ceiling, half + vy, mask, QueryTriggerInteraction.Ignore))
                {
                    float room = Mathf.Max(0f, ceiling.distance - half);
                    if (room < vy) { vy = room; velocity.y = 0f; }
                }
                pos.y += vy;
                isGrounded = false;
            }
            else
            {
                bool wasGrounded = isGrounded;
                float reach = half - vy + (wasGrounded ? GroundSnap : Skin);
                if (Motor.mustUngroundTimer <= 0f
                    && Physics.Raycast(pos, Vector3.down, out RaycastHit ground, reach, mask, QueryTriggerInteraction.Ignore)
                    && ground.normal.y > 0.7f)
                {
                    pos.y = ground.point.y + half;
                    velocity.y = 0f;
                    isGrounded = true;
                    if (!wasGrounded) jumpCount = 0;
                }
                else
                {
                    pos.y += vy;
                    isGrounded = false;
                }
            }
            transform.position = pos;
        }

        /// <summary>
        /// disableAirControlUntilCollision and alwaysApply are ignored here; the game uses the
        /// first to cut air control until the body next collides.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            Vector3 dv = force / mass;
            if (isGrounded && dv.y > 0f) Motor.ForceUnground();
            velocity += dv;
        }
    }

    // The body's facing: yaw turns toward moveVector at turnSpeed and drives targetTransform (the model base).
    public partial class CharacterDirection : NetworkBehaviour
    {
        public float yaw;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        public Transform targetTransform;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-8f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                ApplyYaw();
            }
        }

        protected void Awake()
        {
            if (!targetTransform) { var locator = GetComponent<ModelLocator>(); if (locator) targetTransform = locator.modelBaseTransform; }
            Vector3 f = transform.forward;
            if (new Vector3(f.x, 0f, f.z).sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        protected void FixedUpdate()
        {
            Vector3 m = new Vector3(moveVector.x, 0f, moveVector.z);
            if (m.sqrMagnitude > 1e-4f)
            {
                float target = Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg;
                float delta = ((target - yaw) % 360f + 540f) % 360f - 180f;
                float step = turnSpeed * Time.fixedDeltaTime;
                yaw += Mathf.Clamp(delta, -step, step);
            }
            ApplyYaw();
        }

        void ApplyYaw() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        CharacterBody characterBody;
        public Vector3 aimOrigin => characterBody ? characterBody.aimOrigin : transform.position;

        protected void Awake() { characterBody = GetComponent<CharacterBody>(); }
    }
}
