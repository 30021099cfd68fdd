/*
 * Builds a throwaway physics doll from a character's worn skinned meshes, tracks the motion of
 * characters this client does not own, and attaches a procedural cigarette with smoke. Spawn
 * clones the visual and strips behaviours, animation, unworn branches and effects. It then adds a
 * rigidbody, collider and joint for each named bone, seeds them with the velocity from
 * AsumaRemoteMotion, and hides the original. The doll freezes once it is calm and destroys itself
 * twelve seconds after spawning. AsumaRemoteMotion turns each fixed step's change in position into
 * a raw and a smoothed velocity and counts jumps from upward spikes, while Cigarette pulses its
 * tip colour every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace DordaLio
{
    public class AsumaRagdoll : MonoBehaviour
    {
        // At most four dolls are kept; the oldest is removed first.
        static readonly Queue<AsumaRagdoll> live = new Queue<AsumaRagdoll>();
        /// <summary>
        /// Rigidbodies of the 15 named bones, set by Spawn; FixedUpdate makes them kinematic once
        /// they settle.
        /// </summary>
        public Rigidbody[] pieces;
        /// <summary>
        /// expires is born plus 12 seconds; still holds the calm time from consecutive fixed steps
        /// and resets to zero on any movement.
        /// </summary>
        float expires, born, still;
        bool frozen;
        /// <summary>
        /// Counters for the log line: Created counts successes, Failed counts caught exceptions,
        /// and LastFailed reflects the most recent attempt.
        /// </summary>
        public static int Created, Failed;
        public static bool LastFailed;
        /// <summary>
        /// Counts only queued dolls that still exist, using Unity's destroyed-object check, because
        /// Update destroys expired dolls without taking them out of the queue.
        /// </summary>
        public static int LiveCount { get { return live.Count(x => x); } }

        // 15 named bones; parent first.
        static readonly string[] Names = {
            "pelvis","spine1","head","l upperarm","l forearm","l hand","r upperarm","r forearm","r hand",
            "l thigh","l calf","l foot","r thigh","r calf","r foot"
        };
        /// <summary>
        /// Prefix on skeleton transform names; Spawn strips it so the rest can be matched against
        /// Names.
        /// </summary>
        const string BonePrefix = "2asm00t0 ";

        // Each segment's child bone defines its collider length. Hands, feet and
        // the head have none and get a sphere instead.
        static string ChildBone(string n)
        {
            // For example, "l upperarm" maps to "l forearm" and "r calf" to "r foot"; head, hands,
            // feet and any other name fall through to null.
            if (n.EndsWith("upperarm")) return n.Replace("upperarm", "forearm");
            if (n.EndsWith("forearm")) return n.Replace("forearm", "hand");
            if (n.EndsWith("thigh")) return n.Replace("thigh", "calf");
            if (n.EndsWith("calf")) return n.Replace("calf", "foot");
            // spine1 maps to neck, which is not in Names, so spine1 gets a capsule only if a
            // prefixed neck transform exists and a sphere otherwise.
            if (n == "pelvis") return "spine1"; if (n == "spine1") return "neck"; return null;
        }

        // Only attach the visible geometry to the physical doll.
        static bool ActiveUnder(Transform t, Transform top)
        {
            // Walks up from t and stops before top, so top's own flag is never read; a mesh counts
            // as visible when every object on the way is active on its own flag.
            while (t && t != top)
            {
                if (!t.gameObject.activeSelf) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// Returns true once the doll is built and the original visual hidden. Returns false on a
        /// missing body or visual, or when any step throws; in that case the partial clone is
        /// destroyed.
        /// </summary>
        public static bool Spawn(CharacterBody body, Visual visual)
        {
            if (!body || !visual) return false;
            // Any state machine named Weapon is sent back to its main state before the copy is
            // taken.
            foreach (var m in body.GetComponents<EntityStateMachine>()) if (m.customName == "Weapon") m.SetNextStateToMain();
            var motion = AsumaRemoteMotion.For(body);
            // The doll inherits at most 9 units per second; for example, a velocity of (12, 0, 5)
            // with magnitude 13 becomes about (8.3, 0, 3.5).
            Vector3 shove = motion ? Vector3.ClampMagnitude(motion.Velocity, 9.0f) : Vector3.zero;
            GameObject clone = null;
            try
            {
                if (visual.Player) visual.Player.Sample();
                clone = UnityEngine.Object.Instantiate(visual.gameObject,
                    visual.transform.position, visual.transform.rotation);
                // The clone stays inactive while it is stripped, so added rigidbodies do not
                // simulate and removed behaviours are not enabled before setup ends.
                clone.SetActive(false); clone.name = "Asuma cosmetic ragdoll";
                // The clone has no parent, so the world scale is copied to keep the doll the same
                // size as the original.
                clone.transform.localScale = visual.transform.lossyScale;
                // DestroyImmediate is used because later steps in this same call query the
                // hierarchy and would still see components queued by Destroy.
                foreach (var a in clone.GetComponentsInChildren<Animation>(true)) { a.Stop(); UnityEngine.Object.DestroyImmediate(a); }
                foreach (var b in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(b is AsumaRagdoll)) UnityEngine.Object.DestroyImmediate(b);
                // Disabling these now means that only the new bone colliders are enabled when
                // colliders are gathered for ignoring.
                foreach (var c in clone.GetComponentsInChildren<Collider>(true)) c.enabled = false;

                // Keep only the hierarchy and skeleton of the worn meshes, not unrelated FX.
                var keep = new HashSet<Transform>();
                var worn = new List<SkinnedMeshRenderer>();
                // A mesh counts as worn when its shared mesh name starts with Asuma_ and its chain
                // is active; a PhysicalBlade mesh also needs its renderer enabled.
                foreach (var s in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (s.sharedMesh && s.sharedMesh.name.StartsWith("Asuma_") && ActiveUnder(s.transform, clone.transform))
                    if (!s.name.StartsWith("PhysicalBlade") || s.enabled)
                {
                    worn.Add(s);
                    // Every ancestor of the renderer and of each of its bones is kept, so the
                    // skeleton survives the pruning.
                    for (var t = s.transform; t && t != clone.transform; t = t.parent) keep.Add(t);
                    foreach (var b in s.bones)
                        for (var t = b; t && t != clone.transform; t = t.parent) keep.Add(t);
                }
                if (worn.Count == 0) throw new Exception("no worn meshes");
                // ToArray takes a snapshot first; the t check skips entries that went null because
                // an ancestor was destroyed earlier in this loop.
                foreach (var t in clone.GetComponentsInChildren<Transform>(true).ToArray())
                    // Remove only the top of each branch that is not kept.
                    if (t && t != clone.transform && !keep.Contains(t) &&
                        (t.parent == clone.transform || keep.Contains(t.parent)))
                        UnityEngine.Object.DestroyImmediate(t.gameObject);
                // Any renderer left that is not a worn skinned mesh is removed, even when it sits
                // on a kept bone.
                foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    var skinned = renderer as SkinnedMeshRenderer;
                    if (skinned == null || !worn.Contains(skinned))
                        UnityEngine.Object.DestroyImmediate(renderer);
                }
                // Particle systems that survived pruning are removed together with their game
                // objects.
                foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                    UnityEngine.Object.DestroyImmediate(ps.gameObject);
                // The worn filter checked enabled only for PhysicalBlade meshes, so this step
                // makes every kept mesh render.
                foreach (var r in worn) if (r) { r.enabled = true; r.forceRenderingOff = false; }

                var nodes = new Dictionary<string, Transform>();
                foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith(BonePrefix) && !nodes.ContainsKey(t.name.Substring(BonePrefix.Length))) nodes[t.name.Substring(BonePrefix.Length)] = t;
                var missing = Names.Where(x => !nodes.ContainsKey(x)).ToArray();
                // All 15 bones are required; a missing bone throws into the catch path, which
                // destroys the clone.
                if (missing.Length != 0) throw new Exception("missing bones " + string.Join(",", missing));

                var bodies = new Dictionary<string, Rigidbody>();
                foreach (var name in Names)
                {
                    var t = nodes[name]; t.gameObject.layer = LayerIndex.debris.intVal;
                    var r = t.gameObject.AddComponent<Rigidbody>();
                    // Torso pieces weigh 12, the head 5 and each of the 12 limb pieces 2.5, so a
                    // doll totals 24 + 5 + 30 = 59.
                    r.mass = name == "pelvis" || name == "spine1" ? 12 : name == "head" ? 5 : 2.5f;
                    r.drag = 0.15f; r.angularDrag = 1f; r.maxAngularVelocity = 9f;
                    r.maxDepenetrationVelocity = 3f;
                    r.interpolation = RigidbodyInterpolation.Interpolate;
                    r.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    r.solverIterations = 12; r.solverVelocityIterations = 4;
                    // Let the rigidbody fall asleep once it settles.
                    r.sleepThreshold = 0.08f;
                    bodies[name] = r;
                    var childName = ChildBone(name);

                    // A local collider between this bone and its child gives the
                    // natural segment length.
                    var collider = new GameObject("Cosmetic terrain collider");
                    collider.layer = LayerIndex.debris.intVal;
                    collider.transform.SetParent(t, false);
                    // Radii are world sizes divided by the bone's x scale because the collider
                    // inherits that scale; at scale 0.01, a 0.065 limb radius becomes 6.5 local
                    // units. The 0.0001 floor avoids dividing by zero.
                    float radius = (name == "head" ? 0.13f : name == "spine1" ? 0.17f :
                        name == "pelvis" ? 0.15f : name.EndsWith("thigh") ? 0.09f : 0.065f) /
                        Mathf.Max(0.0001f, t.lossyScale.x);
                    if (childName != null && nodes.ContainsKey(childName))
                    {
                        // child is the child bone's position in this bone's local space; the
                        // collider sits at its midpoint, with its y axis, capsule direction 1,
                        // pointing along it.
                        var child = t.InverseTransformPoint(nodes[childName].position);
                        collider.transform.localPosition = child * 0.5f;
                        collider.transform.localRotation = Quaternion.FromToRotation(Vector3.up, child.normalized);
                        var capsule = collider.AddComponent<CapsuleCollider>();
                        capsule.direction = 1;
                        // Height covers 94% of the segment but never less than the diameter; for
                        // example, a length of 0.3 with radius 0.065 gives 0.282.
                        capsule.radius = radius;
                        // It is safe to overlap the child: collision within the
                        // ragdoll is ignored.
                        capsule.height = Mathf.Max(radius * 2, child.magnitude * 0.94f);
                    }
                    else collider.AddComponent<SphereCollider>().radius = radius;
                }
                // Attach each piece to its nearest ancestor piece, falling back to the pelvis.
                foreach (var pair in bodies)
                {
                    // The pelvis is the root and gets no joint.
                    if (pair.Key == "pelvis") continue;
                    // Walks up the hierarchy to the first transform that owns one of the new
                    // rigidbodies; if there is none, it falls back to the pelvis.
                    Transform parent = pair.Value.transform.parent;
                    while (parent && !bodies.Values.Any(rb => rb.transform == parent)) parent = parent.parent;
                    if (!parent) parent = nodes["pelvis"];
                    var joint = pair.Value.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = parent.GetComponent<Rigidbody>();
                    // autoConfigureConnectedAnchor places the parent-side anchor where this bone
                    // sits now, so every joint starts unstretched.
                    joint.anchor = Vector3.zero; joint.autoConfigureConnectedAnchor = true;
                    joint.enableCollision = false;
                    joint.enablePreprocessing = false;
                    joint.enableProjection = true; joint.projectionDistance = 0.03f; joint.projectionAngle = 8f;
                    joint.axis = Vector3.right; joint.swingAxis = Vector3.forward;
                    joint.lowTwistLimit = new SoftJointLimit { limit = -30 };
                    joint.highTwistLimit = new SoftJointLimit { limit = 30 };
                    // Calves swing 70 degrees on one axis and only 8 on the other; all other
                    // pieces get 45 and 30, with 30 degrees of twist either way.
                    joint.swing1Limit = new SoftJointLimit { limit = pair.Key.EndsWith("calf") ? 70 : 45 };
                    joint.swing2Limit = new SoftJointLimit { limit = pair.Key.EndsWith("calf") ? 8 : 30 };
                }
                var created = clone.AddComponent<AsumaRagdoll>();
                created.pieces = bodies.Values.ToArray(); created.born = Time.time; created.expires = Time.time + 12f;
                // Activation happens only after the rigidbodies, joints and the AsumaRagdoll
                // component are all in place.
                clone.SetActive(true);
                // Ignore contacts within the doll and with every character body, once its
                // colliders are active, as ignoring needs.
                var localColliders = clone.GetComponentsInChildren<Collider>(true).Where(c => c.enabled).ToArray();
                // Each pair is ignored twice, once in each order; with 15 colliders that is 210
                // calls.
                foreach (var a in localColliders) foreach (var b in localColliders)
                    if (a != b) Physics.IgnoreCollision(a, b);
                // Only colliders of bodies that exist at spawn time are ignored; characters that
                // appear later can still touch the doll.
                foreach (var b in CharacterBody.readOnlyInstancesList)
                    if (b) foreach (var c in b.GetComponentsInChildren<Collider>())
                        foreach (var a in localColliders) Physics.IgnoreCollision(a, c);

                // Continue at the character's clamped velocity; the doll replaces
                // the original character.
                foreach (var r in created.pieces) r.velocity = shove;
                // Adds a velocity change of 1.2 units per second against the original facing, plus
                // 0.3 downward, to the spine piece only.
                bodies["spine1"].AddForce(-visual.transform.forward * 1.2f + Vector3.down * 0.3f, ForceMode.VelocityChange);
                if (visual.Player) { visual.Player.Stop(); visual.Player.enabled = false; }
                visual.enabled = false; visual.gameObject.SetActive(false);

                // When a fifth doll is queued, the oldest entry is dequeued and destroyed if it
                // still exists; already expired entries simply drop out.
                live.Enqueue(created); while (live.Count > 4) { var x = live.Dequeue(); if (x) UnityEngine.Object.Destroy(x.gameObject); }
                Created++; LastFailed = false;
                Plugin.Instance.Log.LogInfo("ASUMA_RAGDOLL created total=" + Created + " live=" + LiveCount +
                    " body=" + body.netId + " worn=" + worn.Count +
                    " awake=" + Awakening.Active(body) + " at=" + visual.transform.position.ToString("F2") +
                    " v=" + shove.ToString("F1"));
                return true;
            }
            catch (Exception e)
            {
                Failed++; LastFailed = true;
                if (clone) UnityEngine.Object.DestroyImmediate(clone);
                Plugin.Instance.Log.LogWarning("ASUMA_RAGDOLL failed (" + Failed +
                    "), original plays the falling-pose fallback instead: " + e);
                return false;
            }
        }

        void FixedUpdate()
        {
            // frozen is never cleared, so a frozen doll skips every later step until Update
            // destroys it.
            if (frozen || pieces == null) return;
            float age = Time.time - born;
            if (age < 1.5f) return; // give the throw room to land
            // Accumulate calm time in fixed steps.
            bool calm = true;
            // The thresholds are squared: calm means every piece moves under 0.2 units per second
            // and turns under 0.5 radians per second.
            foreach (var p in pieces) if (p)
                    if (p.velocity.sqrMagnitude > 0.04f ||
                    p.angularVelocity.sqrMagnitude > 0.25f) { calm = false; break; }
            // With a 0.02 fixed step, about 20 calm steps in a row pass 0.4 seconds; one moving
            // piece resets the count.
            still = calm ? still + Time.fixedDeltaTime : 0;
            // An age over 6 seconds freezes the doll whatever its motion.
            if (still > 0.4f || age > 6) // then frozen for good
            {
                frozen = true;
                foreach (var p in pieces) if (p)
                    { p.velocity = Vector3.zero; p.angularVelocity = Vector3.zero; p.isKinematic = true; }
            }
        }

        /// <summary>
        /// Destroys the whole clone 12 seconds after spawn, whether or not it is frozen.
        /// </summary>
        void Update() { if (Time.time > expires) UnityEngine.Object.Destroy(gameObject); }
    }

    // Motion derived from the transform's position for characters this client
    // does not own: velocity, grounding and jump transitions. Without a motor,
    // grounding falls back to a terrain probe.
    public sealed class AsumaRemoteMotion : MonoBehaviour
    {
        /// <summary>
        /// When set, even owned characters are treated as remote, so Velocity and Jumps come from
        /// position tracking.
        /// </summary>
        public static bool ForceRemote;
        CharacterBody body;
        CharacterMotor motor;
        Vector3 lastPosition, raw, smooth;
        bool primed;
        /// <summary>
        /// Ring buffer of the last eight vertical speeds, written at recentAt.
        /// </summary>
        readonly float[] recentVy = new float[8];
        /// <summary>
        /// Starts at -10 so the 0.25 second spacing never blocks the first jump.
        /// </summary>
        float lastJumpAt = -10;
        bool wasGrounded = true;
        int recentAt;
        /// <summary>
        /// Counts jumps since the character was last grounded; it resets when grounded and more
        /// than 0.2 seconds have passed since the last jump.
        /// </summary>
        public int JumpCount { get; private set; }
        // Increments on every detected jump and never resets.
        public int JumpSerial { get; private set; }
        public float LastJumpAt { get { return lastJumpAt; } }

        /// <summary>
        /// Returns the existing component or adds one, so all callers for a body share one tracker;
        /// Spawn may add it only at death.
        /// </summary>
        public static AsumaRemoteMotion For(CharacterBody b)
        {
            if (!b) return null;
            var m = b.GetComponent<AsumaRemoteMotion>();
            return m ? m : b.gameObject.AddComponent<AsumaRemoteMotion>();
        }

        void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }
        public bool Owner
        {
            get
            {
                if (!motor) return body && body.hasEffectiveAuthority;
                return motor.hasEffectiveAuthority;
            }
        }
        public bool Remote { get { return ForceRemote || !Owner; } }
        /// <summary>
        /// Owned characters read the motor directly, remote ones use the tracked values, and an
        /// owned body without a motor reports zero.
        /// </summary>
        public Vector3 Velocity { get { return Remote ? smooth : (motor ? motor.velocity : Vector3.zero); } }
        public Vector3 RawVelocity { get { return Remote ? raw : (motor ? motor.velocity : Vector3.zero); } }
        /// <summary>
        /// Without a motor, a 0.55 ray cast down from 0.3 above the feet counts ground up to 0.25
        /// below the foot.
        /// </summary>
        public bool Grounded { get { if (!motor) return Probe(); return motor.isGrounded; } }
        public int Jumps { get { if (!Remote) return motor ? motor.jumpCount : 0; return JumpCount; } }
        public bool Sprinting { get { return body && body.isSprinting; } }
        bool Probe()
        {
            return body && Physics.Raycast(body.footPosition + Vector3.up * 0.3f,
                Vector3.down, 0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Re-priming after enable drops the stale position, so the first step does not report the
        /// gap as speed.
        /// </summary>
        void OnEnable() { primed = false; }
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0) return;
            Vector3 p = transform.position;
            if (!primed) { primed = true; lastPosition = p; raw = smooth = Vector3.zero; return; }
            Vector3 measured = (p - lastPosition) / dt;
            lastPosition = p;
            // Above 150 units per second, both velocities are zeroed and the grounding and jump
            // checks are skipped for this step; lastPosition is already updated.
            if (measured.sqrMagnitude > 150 * 150) { raw = smooth = Vector3.zero; return; }
            raw = measured;
            // The smoothing factor is 1 - exp(-22 dt); at 0.02 seconds that is about 0.36, so
            // smooth moves 36% toward the new measurement each step.
            smooth = Vector3.Lerp(smooth, measured, 1 - Mathf.Exp(-dt * 22));
            bool grounded = Grounded;
            // On landing, the vertical speed snaps to the measured value instead of easing toward
            // it.
            if (grounded && !wasGrounded) smooth.y = measured.y;
            wasGrounded = grounded;

            float lower = float.MaxValue;
            // lower is the smallest vertical speed over the last eight steps, read before this
            // step's value is written.
            for (int i = 0; i < recentVy.Length; i++) lower = Mathf.Min(lower, recentVy[i]);
            // While airborne, a jump is an upward speed over 2 that is more than 7 above that
            // minimum, at least 0.25 seconds after the last jump; for example, falling at -6 then
            // rising at 3 is a rise of 9.
            if (grounded) { if (Time.time - lastJumpAt > 0.2f) JumpCount = 0; }
            else if (measured.y > 2f && measured.y - lower > 7f && Time.time - lastJumpAt > 0.25f)
            {
                JumpCount++; JumpSerial++; lastJumpAt = Time.time;
                // Filling the buffer with the current speed stops the same rise from counting
                // again until the minimum drops.
                for (int i = 0; i < recentVy.Length; i++) recentVy[i] = measured.y;
            }
            recentVy[recentAt] = measured.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }
    }

    // A cigarette built from three cylinders: brown filter, near-white paper,
    // a dim glowing tip, and a faint smoke wisp.
    public sealed class Cigarette : MonoBehaviour
    {
        Material ember; float born;

        public static void Attach(Transform mouth)
        {
            // Returns early when a child with this name already exists, so repeated calls leave a
            // single cigarette.
            if (mouth.Find("Asuma cigarette")) return;
            var root = new GameObject("Asuma cigarette");
            root.transform.SetParent(mouth, false);
            root.transform.localPosition = new Vector3(0.017f, -0.005f, 0);
            root.transform.localRotation = Quaternion.Euler(8, -8, 0);
            root.AddComponent<Cigarette>().Build();
        }

        Material Solid(Color color, bool glow = false)
        {
            // Each call creates a new material; OnDestroy later destroys it.
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { color = color };
            // Emission is set only when the shader has _EmColor; otherwise the tip is just a plain
            // coloured solid.
            if (glow && material.HasProperty("_EmColor"))
            {
                material.SetColor("_EmColor", color);
                material.SetFloat("_EmPower", 0.5f);
            }
            return material;
        }

        void Segment(string name, float z, float length, float radius, Material material)
        {
            var piece = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            piece.name = name; piece.transform.SetParent(transform, false);
            piece.transform.localPosition = new Vector3(0, 0, z);
            piece.transform.localRotation = Quaternion.Euler(90, 0, 0);
            // Unity's cylinder primitive is 2 units tall and 1 wide, so a y scale of length * 0.5
            // and x and z of radius * 2 give the exact size, and the 90 degree x rotation lays it
            // along z.
            piece.transform.localScale = new Vector3(radius * 2, length * 0.5f, radius * 2);
            var collider = piece.GetComponent<Collider>();
            // Disabling takes effect at once, while Destroy is deferred, so the cigarette never
            // collides.
            collider.enabled = false; Destroy(collider);
            var renderer = piece.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Build()
        {
            born = Time.time;
            // Segments are centred so they line up along z: the filter spans 0 to 0.018, the paper
            // 0.018 to 0.072 and the ember 0.0715 to 0.0745, with the smoke just past it at 0.075.
            Segment("filter", 0.009f, 0.018f, 0.0035f, Solid(new Color(0.53f, 0.32f, 0.15f)));
            Segment("paper", 0.045f, 0.054f, 0.0033f, Solid(new Color(0.83f, 0.79f, 0.69f)));
            ember = Solid(new Color(0.65f, 0.13f, 0.025f), true);
            Segment("small ember", 0.073f, 0.003f, 0.0034f, ember);

            var vfx = new GameObject("occasional cigarette smoke");
            vfx.transform.SetParent(transform, false);
            vfx.transform.localPosition = Vector3.forward * 0.075f;
            var smoke = vfx.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured, because main settings
            // such as duration cannot change while it plays.
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = smoke.main;
            main.loop = true; main.duration = 4; main.startLifetime = 0.65f;
            main.startSpeed = 0.02f; main.startSize = 0.025f;
            main.startColor = new Color(0.6f, 0.65f, 0.7f, 0.09f);
            // World simulation leaves puffs behind as the head moves; at 1.1 puffs per second,
            // each living 0.65 seconds and capped at four, usually only one is visible.
            main.maxParticles = 4; main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = smoke.emission; emission.rateOverTime = 1.1f;
            var shape = smoke.shape; shape.enabled = false;
            var velocity = smoke.velocityOverLifetime;
            velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
            velocity.y = 0.09f; velocity.x = 0.015f;
            var size = smoke.sizeOverLifetime;
            size.enabled = true;
            // The 0.025 start size grows from 0.01 to 0.04 over each puff's life.
            size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 0.4f, 1, 1.6f));
            var color = smoke.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 15% of each puff's life and then out to zero.
            gradient.SetKeys(
                new [] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new [] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.15f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var rendering = smoke.GetComponent<ParticleSystemRenderer>();
            rendering.sharedMaterial = AsumaEffects01.AsumaVfx.SmokeMaterial;
            rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendering.maxParticleSize = 0.03f;
            smoke.Play();
        }

        void Update()
        {
            // Only the base colour pulses; its red channel swings between 0.46 and 0.66 with a
            // period of about 4.5 seconds, while the emission colour stays as set in Solid.
            if (ember)
                ember.color = new Color(0.56f + 0.1f * Mathf.Sin((Time.time - born) * 1.4f), 0.1f, 0.02f);
        }

        void OnDestroy()
        {
            // Destroys the materials made by Solid and skips the shared smoke material, which this
            // component did not create.
            foreach (var renderer in GetComponentsInChildren<Renderer>())
                if (renderer && renderer.sharedMaterial &&
                    renderer.sharedMaterial != AsumaEffects01.AsumaVfx.SmokeMaterial)
                    Destroy(renderer.sharedMaterial);
        }
    }
}
