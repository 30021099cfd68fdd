/*
 * Runs a wall-run in two modes. For the body with movement authority, a PreMove hook calls Drive.
 * Drive and OwnsJump both call Decide, which runs once per fixed step, attaches on a pressed-into
 * wall while jump is held, steers along it, pushes off on a back pull and detaches on release,
 * gaps or sharp turns; Drive then overwrites the motor velocity. For a remote body, FixedUpdate
 * instead infers a run from the observed velocity and nearby wall casts. The View properties
 * return the inferred values for remote bodies and the local state otherwise, so visuals read one
 * API on every peer.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;

namespace DordaLio
{
    // Air wall-run while jump is held: ground and ceiling surfaces are
    // excluded.  Pressing toward a wall attaches, move input steers along it,
    // and pulling back pushes off.
    //
    // For a remote player the view properties derive the run from observed
    // motion instead of the local state.  A short contact requirement
    // prevents ordinary strafing at a surface from becoming a run.
    public sealed class WallRun : MonoBehaviour
    {
        /// <summary>
        /// Looked up lazily through AsumaRemoteMotion.For on first use of ViewRemote and cached.
        /// </summary>
        private AsumaRemoteMotion remote;
        /// <summary>
        /// ay is a smoothed vertical acceleration built from successive vertical velocities; vSince
        /// and vLost time continuous contact and its absence.
        /// </summary>
        private bool vRun; private float vSince, vLost, vSpeed, prevVy, ay;
        private Vector3 vNormal = Vector3.forward, vTravel = Vector3.up,
            vContact;
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        private Vector3 wallNormal, surfaceUp;
        private float detachUntil, lastContact;
        private bool waitForRelease, consumeJumpThisFrame;
        /// <summary>
        /// Counts mounts; it goes up by one on each new attach and is never reset here.
        /// </summary>
        public int Attached;
        private AsumaRemoteMotion ViewRemote
        {
            get
            {
                if (!remote) remote = AsumaRemoteMotion.For(body);
                // Returns null both when no motion component exists and when it is not remote, so
                // the View properties fall back to local state.
                return remote && remote.Remote ? remote : null;
            }
        }
        public bool ViewRunning
        { get { return ViewRemote ? vRun : Running; } }
        public bool ViewStanding
        { get { return ViewRemote ? (vRun && vSpeed < 1.2f) : Standing; } }
        public Vector3 ViewNormal
        { get { return ViewRemote ? vNormal : wallNormal; } }
        public Vector3 ViewTravel
        { get { return ViewRemote ? vTravel : TravelDirection; } }
        public Vector3 ViewContact
        { get { return ViewRemote ? vContact : ContactPoint; } }
        private void FixedUpdate()
        {
            // Non-remote bodies clear the inferred run every step, so switching to remote starts
            // from no run.
            if (!body || !ViewRemote) { vRun = false; vSince = vLost = 0f; return; }
            DeriveWall();
        }
        private void DeriveWall()
        {
            float dt = Time.fixedDeltaTime; var v = remote.Velocity;
            // Low-pass filter: with a 0.02 s step the blend factor is 1 - exp(-0.24), about 0.21,
            // so one-step velocity spikes barely move ay.
            ay = Mathf.Lerp(ay, (v.y - prevVy) / dt, 1f - Mathf.Exp(-dt * 12f));
            prevVy = v.y;
            bool contact = false; RaycastHit h = default;
            // Treated as falling when dropping faster than 3, or when decelerating hard while
            // already moving down.
            bool down = v.y < -3f || (ay < -20f && v.y < -0.5f);
            // A run may only begin when vertical acceleration is near zero and at least 0.3 s have
            // passed since the last jump, so a jump's launch is not read as a run.
            bool takeoff = ay > -12f && ay < 12f && Time.time - remote.LastJumpAt > 0.3f;
            if (!remote.Grounded && !down && (vRun || takeoff))
            {
                Vector3 horizontal = Vector3.ProjectOnPlane(v, Vector3.up);
                Vector3 visualForward = body.characterDirection
                    ? body.characterDirection.forward : transform.forward;
                // The first probe follows the velocity, or the facing if barely moving, before a
                // run starts; the third probe, straight back into the known wall, is only used
                // during a run.
                Vector3[] probes = {
                    // Casting in the desired track direction lets a bent path curve instead of
                    // facing a wall head-on and sliding back onto its normal.
                    vRun ? vTravel : (horizontal.sqrMagnitude > 0.04f
                        ? horizontal.normalized : visualForward),
                    visualForward, -vNormal };
                float best = float.MaxValue;
                for (int i = 0; i < probes.Length; i++)
                {
                    // Probes shorter than about 0.7 units, such as a zero facing, are skipped.
                    if (probes[i].sqrMagnitude < 0.5f) continue;
                    if (i == 2 && !vRun) continue;
                    if (!Physics.SphereCast(body.corePosition, 0.22f, probes[i].normalized,
                        out var c, 1.25f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore)) continue;
                    // Surfaces facing up more than 0.7 (floors) or down more than 0.65 (ceilings)
                    // are rejected; of the rest, the nearest hit wins.
                    if (c.normal.y < -0.65f || c.normal.y > 0.7f || c.distance >= best) continue;
                    best = c.distance; h = c; contact = true;
                }
            }
            if (contact)
            {
                vSince += dt; vLost = 0f;
                // During a run the normal eases toward the new hit at 1 - exp(-20 dt), about 0.33
                // per 0.02 s step; on first contact it snaps.
                vNormal = vRun ? Vector3.Slerp(vNormal, h.normal,
                    1f - Mathf.Exp(-dt * 20f)).normalized : h.normal;
                vContact = h.point;
            }
            else { vLost += dt; vSince = 0f; }
            // About 0.08 s of unbroken contact, four or five steps at 0.02 s, is needed before a
            // run is shown; 0.1 s without contact ends it.
            if (!vRun && vSince >= 0.08f) vRun = true;
            if (vRun && vLost >= 0.1f) vRun = false;
            if (vRun)
            {
                // This is velocity within the wall plane, not world horizontal; its length is the
                // run speed used by ViewStanding.
                var horizontal = Vector3.ProjectOnPlane(v, vNormal);
                vSpeed = horizontal.magnitude;
                // Below 0.6 the travel points up the wall; on a nearly flat surface that
                // projection is tiny, so it falls back to world up.
                vTravel = vSpeed > 0.6f ? horizontal.normalized
                    : Vector3.ProjectOnPlane(Vector3.up, vNormal).normalized;
                if (vTravel.sqrMagnitude < 0.1f) vTravel = Vector3.up;
            }
        }
        public string SurfaceName { get; private set; }
        public float ContactAge => Time.fixedTime - lastContact;
        // Direction of travel along the wall.
        public Vector3 TravelDirection { get; private set; } = Vector3.up;
        public bool Running { get; private set; }
        public Vector3 Normal => wallNormal;
        // True while actively mounted with the control stick centred.
        public bool Standing => Running && travelInput < 0.1f;
        public Vector3 ContactPoint { get; private set; }
        public static float MinimumTravelAngle => Tuning.WallMinimumAngle.Value;

        /// <summary>
        /// Fixed time of the last Decide; -1 forces the next call to decide again.
        /// </summary>
        private float decisionAt = -1f;
        /// <summary>
        /// 0 to 1 strength of the steering input, used to scale the wall speed in Drive and to tell
        /// Standing.
        /// </summary>
        private float travelInput = 1f;

        /// <summary>
        /// Example: aiming north and pushing east gives (1, 0), since the cross of up and the
        /// facing points to the character's right.
        /// </summary>
        private Vector2 MoveAxes()
        {
            // X is strafe, Y is character forward/back.
            var facing = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up);
            if (facing.sqrMagnitude < 0.001f) facing = body.characterDirection.forward;
            facing.Normalize();
            var strafe = Vector3.Cross(Vector3.up, facing);
            return new Vector2(
                Vector3.Dot(input.moveVector, strafe),
                Vector3.Dot(input.moveVector, facing));
        }

        /// <summary>
        /// Returns false to refuse the wall. travelInput is still updated even then.
        /// </summary>
        private bool SetTravel(Vector3 normal, Vector2 axes)
        {
            // X is always the character's strafe.  Y follows the surface's up
            // direction, which is carried across bends while running.
            var preferred = Running
                ? Vector3.ProjectOnPlane(Quaternion.FromToRotation(wallNormal, normal)
                    * surfaceUp, normal).normalized
                : Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            if (preferred.sqrMagnitude < 0.1f) return false;
            var strafe = Vector3.Cross(normal, preferred).normalized;
            // On first mount the strafe sign is matched to the character's own right, so pushing
            // right moves right along the wall.
            if (!Running && Vector3.Dot(strafe, Vector3.Cross(Vector3.up, input.aimDirection))
                < 0f) strafe = -strafe;
            var desired = preferred * axes.y + strafe * axes.x;
            travelInput = Mathf.Clamp01(desired.magnitude);
            // With the stick centred, a mounted run keeps its last direction projected onto the
            // new normal; a first mount is refused.
            if (travelInput < 0.1f)
            {
                if (!Running) return false;
                surfaceUp = preferred;
                TravelDirection = Vector3.ProjectOnPlane(TravelDirection, normal).normalized;
                if (TravelDirection.sqrMagnitude < 0.1f) TravelDirection = preferred;
                return true;
            }
            // On a near-vertical wall, an input angle above horizontal below MinimumTravelAngle is
            // refused. For example, pure strafe (1, 0) is 0° and diagonal (0.7, 0.7) is 45°. This
            // also applies mid-run, where Decide turns a refusal into a detach.
            if (Mathf.Abs(normal.y) < 0.3f && Vector3.Dot(preferred, Vector3.up) > 0.7f
                && Mathf.Asin(Mathf.Clamp(axes.y / Mathf.Max(0.01f, axes.magnitude), -1f, 1f)) * Mathf.Rad2Deg
                    < MinimumTravelAngle)
                return false;
            surfaceUp = preferred; TravelDirection = desired.normalized; return true;
        }

        public static void Install()
        {
            // Runs after the original PreMove and only on the peer with movement authority, so its
            // velocity overrides the native result for that step.
            On.RoR2.CharacterMotor.PreMove += (orig, motor, deltaTime) =>
            {
                orig(motor, deltaTime);
                var wall = motor.GetComponent<WallRun>();
                if (wall && motor.hasEffectiveAuthority) wall.Drive(deltaTime);
            };
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
        }

        private bool Wall(out RaycastHit hit)
        {
            hit = default;
            if (!Running)
            {
                // Initial attachment never accepts terrain away from the
                // pressed direction.  Once latched, probe around the current
                // wall instead.
                var desired = Vector3.ProjectOnPlane(input.moveVector, Vector3.up)
                    .normalized;
                // Before a run, only the horizontal move input is cast, 1.05 units out, and the
                // surface must be steep (normal y within ±0.55).
                return desired.sqrMagnitude > 0.5f && Physics.SphereCast(body.corePosition,
                    0.22f, desired, out hit, 1.05f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) < 0.55f;
            }
            float bestScore = float.MaxValue;
            bool found = false;
            // Keep grabbing across bends and small wall-to-wall changes.
            for (int i = 0; i < 5; i++)
            {
                // Five probes start 0.12 off the wall: straight in, straight in from 0.5 ahead,
                // and angled ahead, behind and up the surface, so bends and corners are still
                // found.
                var from = body.corePosition + wallNormal * 0.12f +
                    (i == 1 ? TravelDirection * 0.5f : Vector3.zero);
                Vector3 bias = i == 2 ? TravelDirection * 0.6f : i == 3
                    ? -TravelDirection * 0.45f : i == 4 ? surfaceUp * 0.35f
                    : Vector3.zero;
                Vector3 dir = (-wallNormal + bias).normalized;
                if (!Physics.SphereCast(from, 0.22f, dir, out var candidate, 1.35f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    continue;
                if (candidate.normal.y < -0.65f || candidate.normal.y > 0.7f)
                    continue;
                // Normals more than about 63° from the current wall (dot below 0.45) are ignored.
                if (Vector3.Dot(candidate.normal, wallNormal) < 0.45f) continue;
                // Rank contacts by distance, penalising a normal that turns
                // away from the current wall.
                float score = candidate.distance +
                    (1f - Vector3.Dot(candidate.normal, wallNormal)) * 0.35f;
                if (score >= bestScore) continue;
                bestScore = score; hit = candidate; found = true;
            }
            return found;
        }

        private void Decide()
        {
            // Runs once per fixed step: a held jump keeps the run, and
            // pulling back pushes off the wall.
            if (decisionAt == Time.fixedTime) return;
            decisionAt = Time.fixedTime;
            // Cleared each step, so a skipped native jump only applies to the step that set it.
            consumeJumpThisFrame = false;
            if (!body || !motor || !input || !body.healthComponent || !body.healthComponent.alive)
            { Detach(false); return; }
            if (!input.jump.down)
            { waitForRelease = false; if (Running) Detach(false); return; }
            // Never regrab until jump has been released and the detach delay
            // has passed.
            if (waitForRelease || Time.fixedTime < detachUntil) return;
            var axes = MoveAxes();
            // A firm back pull with little strafe pushes off; the jump is consumed so the native
            // jump does not also fire.
            if (Running && axes.y < -0.65f && Mathf.Abs(axes.x) < 0.35f)
            { Detach(true); consumeJumpThisFrame = true; return; }
            if (!Wall(out var hit))
            {
                // Hold the established surface through short gaps; after that,
                // let go.
                if (Running && Time.fixedTime - lastContact > 0.12f)
                {
                    bool climbing = Vector3.Dot(
                        TravelDirection, Vector3.up) > 0.2f;
                    // Captured as the direction against the wall's normal, toward where the wall
                    // was, before Detach ends the run.
                    var away = -wallNormal;
                    Detach(false);
                    // Climbing past a top edge lifts the character over it.
                    if (climbing) motor.velocity = Vector3.up * 4f +
                        away * Mathf.Min(body.moveSpeed, 7f);
                    consumeJumpThisFrame = true;
                    waitForRelease = true;
                }
                return;
            }
            // A newly formed wall is attractive only while mounted, or when the
            // player actually presses toward it.
            if (!Running && Vector3.Dot(input.moveVector, -hit.normal) < 0.35f) return;
            // A sharp change of wall normal while running ends the run rather
            // than snapping onto the new surface.
            if (Running && Vector3.Dot(wallNormal, hit.normal) < 0.45f)
            { Detach(false); waitForRelease = true; return; }
            // The stored normal eases toward the hit at 1 - exp(-20 × step) per step while
            // running, so small bends turn the run smoothly.
            var desiredNormal = Running
                ? Vector3.Slerp(wallNormal, hit.normal,
                    1f - Mathf.Exp(-Time.fixedDeltaTime * 20f)).normalized
                : hit.normal;
            // A refused direction ends the run, blocks regrab until jump is released and skips
            // this step's native jump.
            if (!SetTravel(desiredNormal, axes))
            { Detach(false); waitForRelease = true; consumeJumpThisFrame = true; return; }
            if (!Running)
            { motor.Motor.ForceUnground(); Attached++; }
            wallNormal = desiredNormal;
            ContactPoint = hit.point;
            SurfaceName = hit.collider.name;
            lastContact = Time.fixedTime;
            Running = true;
            consumeJumpThisFrame = true;
        }

        // The native jump runs inside the character's main state, before this
        // script's PreMove hook.  Check the current held predicate rather than
        // depending on update order.  This returns true only when the native
        // jump should be skipped to consume a wall-run/cancel.
        public bool OwnsJump()
        {
            // Without movement authority, the native jump always runs.
            if (!motor || !motor.hasEffectiveAuthority) return false;
            Decide();
            return Running || consumeJumpThisFrame;
        }

        /// <summary>
        /// Example: WallSpeed 10, moveSpeed 7 and full input give 10 along the wall, plus a 1.8
        /// pull into it.
        /// </summary>
        private void Drive(float deltaTime)
        {
            // Decide first so a detach this step leaves the motor to the
            // native movement.
            Decide();
            if (!Running) return;
            // Travel along the wall with a small pull into it.
            float travel = Tuning.WallSpeed.Value
                * Mathf.Max(0f, body.moveSpeed / 7f) * travelInput;
            motor.velocity = TravelDirection * travel - wallNormal * 1.8f;
            // lastVelocity is set to match, so the motor sees no jump in velocity from the
            // override.
            motor.lastVelocity = motor.velocity;
        }

        // Called before a teleport: leave the wall and block an immediate
        // re-grab.
        public void DetachForTeleport()
        {
            Detach(false);
            waitForRelease = true;
            detachUntil = Time.fixedTime + 0.30f;
            decisionAt = -1f;
        }

        public void Detach(bool push)
        {
            // When not running this does nothing, so detachUntil is only moved forward by a real
            // detach.
            if (!Running) return;
            Running = false;
            detachUntil = Time.fixedTime + 0.28f;
            if (push && motor)
            {
                // A push-off leaves the wall along its normal with some lift;
                // it cannot re-mount until jump is released.
                motor.Motor.ForceUnground();
                // Example: moveSpeed 5 and jumpPower 15 give 7 along the normal and 9 up; lift is
                // capped at 11.
                motor.velocity = wallNormal * Mathf.Max(7f, body.moveSpeed)
                    + Vector3.up * Mathf.Min(11f, body.jumpPower * 0.6f);
                motor.lastVelocity = motor.velocity;
                waitForRelease = true;
            }
        }

        private void OnDisable() => Detach(false);
    }
    /// <summary>
    /// Character main state that lets the wall-run claim the jump input before the base jump logic
    /// sees it.
    /// </summary>
    public sealed class AsumaMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            var wall = GetComponent<WallRun>();
            // Decide wall ownership before the native jump runs.
            if (wall && wall.OwnsJump()) { jumpInputReceived = false; return; }
            // A rise in jumpCount afterwards shows that the native jump really ran.
            int before = characterMotor.jumpCount;
            base.ProcessJump();
            // Play the visual jump only when the native jump actually happened.
            if (characterMotor.jumpCount > before && !AsumaRemoteMotion.ForceRemote)
                Visual.Find(characterBody)?.PlayNativeJump(characterMotor.jumpCount);
        }

    }
}
