// Stand-in for UnityEngine physics (no registry serves it): Rigidbody, Joint, CharacterJoint, SoftJointLimit, their enums, and the fixed-step rigidbody solver.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Rigidbody and joint settings are stored here, and forces wait until the fixed step, when
    /// RigidbodySolver moves the non-kinematic bodies it is given, corrects joint anchors and
    /// contacts by position, and then sets each velocity from how far the body moved.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        /// <summary>
        /// Only stored: the solver never puts a body to sleep, unlike Unity, which stops simulating
        /// a body whose energy falls below this value.
        /// </summary>
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// Only stored: the solver writes the transform directly after each step and does no
        /// interpolation or extrapolation, unlike Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Only stored: the solver has no continuous collision detection, unlike Unity's continuous
        /// modes.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Here this reads and writes the transform directly. In Unity it is the body's own
        /// position, which reaches the transform only at the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        // Forces wait for the next physics step, as in Unity.
        internal Vector3 pendingDv, pendingAccel;
        internal bool hasMovePos, hasMoveRot;
        internal Vector3 movePos;
        internal Quaternion moveRot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: pendingAccel += force / m; break;
                case ForceMode.Acceleration: pendingAccel += force; break;
                case ForceMode.Impulse: pendingDv += force / m; break;
                case ForceMode.VelocityChange: pendingDv += force; break;
            }
        }
    }

    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    // The solver holds each joint's anchors together (a ball joint); angular limits are kept as settings.
    public partial class Joint : Component
    {
        Rigidbody m_Connected;
        Vector3 m_Anchor, m_ConnectedAnchor;
        internal bool configured;
        public Rigidbody connectedBody { get => m_Connected; set { m_Connected = value; if (autoConfigureConnectedAnchor) configured = false; } }
        public Vector3 anchor { get => m_Anchor; set { m_Anchor = value; if (autoConfigureConnectedAnchor) configured = false; } }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public Vector3 connectedAnchor
        {
            get => configured || !autoConfigureConnectedAnchor ? m_ConnectedAnchor : AutoAnchor();
            set { m_ConnectedAnchor = value; configured = true; }
        }
        Vector3 AutoAnchor()
        {
            Vector3 w = transform.TransformPoint(m_Anchor);
            return m_Connected ? m_Connected.transform.InverseTransformPoint(w) : w;
        }
        internal void Configure()
        {
            if (!configured && autoConfigureConnectedAnchor) { m_ConnectedAnchor = AutoAnchor(); configured = true; }
        }
    }

    public partial class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    // Position-based rigid-body step: integrate, then alternate joint and contact corrections, then derive velocities.
    internal static class RigidbodySolver
    {
        [ModuleInitializer]
        internal static void Register() { StandIn.Loop.PhysicsStep += Step; }

        sealed class Body
        {
            public Rigidbody rb;
            public int depth;
            public Vector3 com0, com, xL;
            public Quaternion q0, q;
            public float invMass, invI;
            public readonly List<Collider> colliders = new List<Collider>();
            public readonly List<Shape> local = new List<Shape>();
            public readonly List<int> statics = new List<int>();
            public Vector3 contactN;
            public int contacts;
            public Vector3 World(Vector3 l) => com + q * l;
            public Shape WorldShape(int i)
            {
                Shape s = local[i];
                return s.box ? Shape.Box(World(s.c), q * s.rot, s.h) : Shape.Capsule(World(s.a), World(s.b), s.r);
            }
        }

        struct Link { public Body a, b; public Vector3 aL, bL, world; }

        static Quaternion RotVec(Vector3 th)
        {
            float ang = th.magnitude;
            return ang < 1e-9f ? Quaternion.identity : Quaternion.AngleAxis(ang * Mathf.Rad2Deg, th / ang);
        }

        static void Move(Body b, Vector3 p, Vector3 n, float lambda)
        {
            b.com += n * (lambda * b.invMass);
            b.q = (RotVec(Vector3.Cross(p - b.com, n) * (lambda * b.invI)) * b.q).normalized;
        }
        static float W(Body b, Vector3 p, Vector3 n) => b.invMass + b.invI * Vector3.Cross(p - b.com, n).sqrMagnitude;

        static void Contact(Body b, Vector3 p, Vector3 n, float depth)
        {
            Move(b, p, n, depth / W(b, p, n));
            b.contacts++; b.contactN += n;
        }

        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            var bodies = new List<Body>();
            var byRb = new Dictionary<Rigidbody, Body>();
            var rigidbodies = new List<Rigidbody>();
            var colliders = Physics.SceneColliders(rigidbodies);
            foreach (Rigidbody rb in rigidbodies)
            {
                if (rb.hasMovePos) { rb.transform.position = rb.movePos; rb.hasMovePos = false; }
                if (rb.hasMoveRot) { rb.transform.rotation = rb.moveRot; rb.hasMoveRot = false; }
                if (rb.isKinematic) { rb.pendingDv = rb.pendingAccel = Vector3.zero; continue; }
                int depth = 0;
                for (Transform t = rb.transform.parentRef; t != null; t = t.parentRef) depth++;
                var body = new Body { rb = rb, depth = depth };
                bodies.Add(body); byRb[rb] = body;
            }
            if (bodies.Count == 0) return;

            var statics = new List<Shape>();
            var staticCols = new List<Collider>();
            foreach (Collider c in colliders)
            {
                if (c.isTrigger || !c.GetShape(out Shape s)) continue;
                Rigidbody owner = c.attachedRigidbody;
                if (owner != null && byRb.TryGetValue(owner, out Body b)) { b.colliders.Add(c); b.local.Add(s); }
                else { statics.Add(s); staticCols.Add(c); }
            }

            Vector3 g = Physics.gravity;
            foreach (Body b in bodies)
            {
                Rigidbody rb = b.rb;
                Vector3 x0 = rb.transform.position;
                b.q0 = rb.transform.rotation;
                // Centre of mass: volume-weighted centre of the body's colliders, else the transform origin.
                float vol = 0f; Vector3 acc = Vector3.zero;
                foreach (Shape s in b.local)
                {
                    float v = s.box ? 8f * s.h.x * s.h.y * s.h.z : Mathf.PI * s.r * s.r * ((s.b - s.a).magnitude + 4f / 3f * s.r);
                    v = Math.Max(v, 1e-9f); vol += v; acc += s.c * v;
                }
                b.com0 = vol > 0f ? acc / vol : x0;
                Quaternion inv = Quaternion.Inverse(b.q0);
                float reach = 0.05f;
                for (int i = 0; i < b.local.Count; i++)
                {
                    Shape s = b.local[i];
                    reach = Math.Max(reach, s.box ? (s.c - b.com0).magnitude + s.h.magnitude : Math.Max((s.a - b.com0).magnitude, (s.b - b.com0).magnitude) + s.r);
                    b.local[i] = s.box ? Shape.Box(inv * (s.c - b.com0), inv * s.rot, s.h) : Shape.Capsule(inv * (s.a - b.com0), inv * (s.b - b.com0), s.r);
                }
                b.xL = inv * (x0 - b.com0);
                float m = rb.mass > 0f ? rb.mass : 1f;
                b.invMass = 1f / m;
                // Inertia is a single scalar, taken from a solid sphere of radius reach, not the
                // per-axis inertia tensor that Unity computes from the colliders.
                b.invI = 1f / (m * 0.4f * reach * reach);

                Vector3 vel = rb.velocity + rb.pendingDv + rb.pendingAccel * dt + (rb.useGravity ? g * dt : Vector3.zero);
                vel *= Mathf.Clamp01(1f - rb.drag * dt);
                Vector3 w = rb.angularVelocity * Mathf.Clamp01(1f - rb.angularDrag * dt);
                if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
                rb.pendingDv = rb.pendingAccel = Vector3.zero;

                // Broad phase: static colliders near the body's path.
                b.com = b.com0; b.q = b.q0;
                Bounds near = new Bounds(b.com0, Vector3.zero);
                for (int i = 0; i < b.local.Count; i++) near.Encapsulate(b.WorldShape(i).Bounds());
                near.Expand(2f * (vel.magnitude * dt + 0.2f));

                b.com = b.com0 + vel * dt;
                b.q = (RotVec(w * dt) * b.q0).normalized;
                for (int i = 0; i < statics.Count; i++)
                    if (near.Intersects(statics[i].Bounds())) b.statics.Add(i);
            }

            var links = new List<Link>();
            foreach (Body b in bodies)
                foreach (Component c in b.rb.gameObject.components)
                {
                    if (!(c is Joint j) || j.destroyed) continue;
                    j.Configure();
                    var l = new Link { a = b, aL = Quaternion.Inverse(b.q0) * (b.rb.transform.TransformPoint(j.anchor) - b.com0) };
                    Rigidbody cb = j.connectedBody;
                    Vector3 target = cb ? cb.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                    if (cb && byRb.TryGetValue(cb, out Body other) && other != b) { l.b = other; l.bL = Quaternion.Inverse(other.q0) * (target - other.com0); }
                    else l.world = target;
                    links.Add(l);
                }

            int iterations = 1;
            foreach (Body b in bodies) iterations = Math.Max(iterations, b.rb.solverIterations);
            iterations = Math.Min(iterations, 20);
            for (int it = 0; it < iterations; it++)
            {
                foreach (Link l in links)
                {
                    Vector3 pa = l.a.World(l.aL), pb = l.b != null ? l.b.World(l.bL) : l.world, d = pb - pa;
                    float dist = d.magnitude;
                    if (dist < 1e-6f) continue;
                    Vector3 n = d / dist;
                    float wa = W(l.a, pa, n), wb = l.b != null ? W(l.b, pb, n) : 0f, lambda = dist / (wa + wb);
                    Move(l.a, pa, n, lambda);
                    if (l.b != null) Move(l.b, pb, -n, lambda);
                }
                // Contacts are tested only against colliders that have no simulated rigidbody,
                // which includes those on kinematic bodies, so two moving bodies pass through each
                // other here, unlike in Unity.
                foreach (Body b in bodies)
                    for (int i = 0; i < b.local.Count; i++)
                        foreach (int si in b.statics)
                        {
                            if (Physics.GetIgnoreCollision(b.colliders[i], staticCols[si])) continue;
                            Shape s = b.WorldShape(i), st = statics[si];
                            if (!s.box)
                            {
                                float d = st.SegmentDistance(s.a, s.b, out Vector3 at, out Vector3 n);
                                if (d < s.r) Contact(b, at - n * s.r, n, s.r - d);
                                continue;
                            }
                            for (int k = 0; k < 8; k++)
                            {
                                s = b.WorldShape(i);
                                Vector3 corner = s.c + s.rot * new Vector3((k & 1) != 0 ? s.h.x : -s.h.x, (k & 2) != 0 ? s.h.y : -s.h.y, (k & 4) != 0 ? s.h.z : -s.h.z);
                                float d = st.SignedDistance(corner, out Vector3 n);
                                if (d < 0f) Contact(b, corner, n, -d);
                            }
                        }
            }

            bodies.Sort((x, y) => x.depth.CompareTo(y.depth));
            // One fixed friction amount is used for every contact and no collider material is
            // read, unlike Unity, where physic materials set friction and bounce.
            float friction = 0.6f * g.magnitude * dt;
            foreach (Body b in bodies)
            {
                Rigidbody rb = b.rb;
                rb.transform.rotation = b.q;
                rb.transform.position = b.World(b.xL);
                Vector3 v = (b.com - b.com0) / dt;
                (b.q * Quaternion.Inverse(b.q0)).ToAngleAxis(out float ang, out Vector3 axis);
                if (ang > 180f) ang -= 360f;
                Vector3 w = axis * (ang * Mathf.Deg2Rad / dt);
                if (b.contacts > 0)
                {
                    Vector3 n = b.contactN.normalized;
                    float vn = Vector3.Dot(v, n);
                    if (vn > rb.maxDepenetrationVelocity) { v -= n * (vn - rb.maxDepenetrationVelocity); vn = rb.maxDepenetrationVelocity; }
                    Vector3 vt = v - n * vn;
                    float vtm = vt.magnitude;
                    vt = vtm > friction ? vt * (1f - friction / vtm) : Vector3.zero;
                    v = n * vn + vt;
                    w *= Mathf.Clamp01(1f - 10f * dt);
                }
                rb.velocity = v;
                rb.angularVelocity = w;
            }
        }
    }
}
