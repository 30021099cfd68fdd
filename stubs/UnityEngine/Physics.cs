// Stand-in for UnityEngine physics (no registry serves it): Physics queries over a flat world ground plus the scene's colliders, RaycastHit, QueryTriggerInteraction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        // RoR2's project gravity.
        public static Vector3 gravity { get; set; } = new Vector3(0f, -30f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // The flat world ground: the top face (y = 0) of a wide box on the world layer, kept across scene resets.
        internal const int GroundLayer = 11;
        static BoxCollider ground;
        /// <summary>
        /// Every query here can hit this box whenever its layer passes the mask, and the box is
        /// built on first use. Unity has no built-in ground, so a downward cast that would miss in
        /// an empty Unity scene stops at y = 0 here.
        /// </summary>
        internal static Collider Ground
        {
            get
            {
                if (!ground)
                {
                    var go = new GameObject("Ground") { layer = GroundLayer };
                    ground = go.AddComponent<BoxCollider>();
                    ground.center = new Vector3(0f, -100f, 0f);
                    ground.size = new Vector3(100000f, 200f, 100000f);
                    Object.DontDestroyOnLoad(go);
                }
                return ground;
            }
        }

        // Enabled colliders on active objects, the ground included; given a list, the same pass also collects their live rigidbodies.
        internal static List<Collider> SceneColliders(List<Rigidbody> rigidbodies = null)
        {
            Collider g = Ground;
            var list = new List<Collider>();
            foreach (GameObject go in StandIn.Loop.AllObjects)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is Collider col && !col.destroyed && col.enabled) list.Add(col);
                    else if (rigidbodies != null && c is Rigidbody rb && !rb.destroyed) rigidbodies.Add(rb);
            }
            return list;
        }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
        {
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) return false;
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f || maxDistance < 0f) return hits;
            foreach (Collider c in SceneColliders())
            {
                if (!Passes(c, mask, q) || !c.GetShape(out Shape s)) continue;
                if (s.Cast(origin, dir, radius, out float t, out Vector3 n, out Vector3 p) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = p, normal = n, distance = t, m_Collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in SceneColliders())
                if (Passes(c, layerMask, queryTriggerInteraction) && c.GetShape(out Shape s) && s.SignedDistance(position, out _) <= radius) found.Add(c);
            return found.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape box = Shape.Box(center, orientation, Collider.Abs(halfExtents));
            var found = new List<Collider>();
            foreach (Collider c in SceneColliders())
                if (Passes(c, layerMask, queryTriggerInteraction) && c.GetShape(out Shape s) && s.OverlapsBox(box)) found.Add(c);
            return found.ToArray();
        }

        // Pairs that never touch in the rigidbody step (queries still see both, as in Unity).
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1.gameObject.activeInHierarchy || !collider2.gameObject.activeInHierarchy) { Debug.LogError("Ignore collision failed. Both colliders need to be activated when calling this IgnoreCollision"); return; }
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Pair(collider1, collider2));

        // Queries read transforms directly, so there is nothing to flush.
        public static void SyncTransforms() { }
    }
}
