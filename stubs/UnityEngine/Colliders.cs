// Stand-in for UnityEngine physics (no registry serves it): Collider, SphereCollider, BoxCollider, CapsuleCollider, MeshCollider, PrimitiveType, and the world-space shape math behind them.
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody
        {
            get { for (Transform t = transform; t != null; t = t.parentRef) { var rb = t.gameObject.GetComponent<Rigidbody>(); if (rb != null) return rb; } return null; }
        }
        // World-space shape now; false when the collider has no shape (a mesh collider without a mesh).
        internal virtual bool GetShape(out Shape s) { s = default; return false; }
        /// <summary>
        /// This box is computed whether or not the collider is enabled or its object active, while
        /// Unity reports an empty box for a disabled collider or an inactive object.
        /// </summary>
        public Bounds bounds => GetShape(out Shape s) ? s.Bounds() : new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => GetShape(out Shape s) ? s.ClosestPoint(position) : position;
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override bool GetShape(out Shape s)
        {
            Vector3 sc = Abs(transform.lossyScale), c = transform.TransformPoint(center);
            s = Shape.Capsule(c, c, radius * Math.Max(sc.x, Math.Max(sc.y, sc.z)));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override bool GetShape(out Shape s)
        {
            Vector3 sc = Abs(transform.lossyScale), c = transform.TransformPoint(center), axis = Vector3.zero;
            int d = Mathf.Clamp(direction, 0, 2);
            axis[d] = 1f;
            float r = radius * Math.Max(sc[(d + 1) % 3], sc[(d + 2) % 3]);
            float half = Math.Max(0f, height * sc[d] * 0.5f - r);
            Vector3 w = transform.rotation * axis * half;
            s = Shape.Capsule(c - w, c + w, r);
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool GetShape(out Shape s)
        {
            s = Shape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size * 0.5f, Abs(transform.lossyScale)));
            return true;
        }
    }

    // Queries use the mesh's bounds as a box in the collider's space.
    public partial class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool m_Set;
        public Mesh sharedMesh
        {
            // Until it is set, this follows whatever mesh the MeshFilter holds at the time,
            // whereas Unity takes the MeshFilter's mesh once when the collider is added and keeps
            // it after the filter changes.
            get => m_Set ? m_Mesh : GetComponent<MeshFilter>()?.sharedMesh;
            set { m_Mesh = value; m_Set = true; }
        }
        internal override bool GetShape(out Shape s)
        {
            Mesh m = sharedMesh;
            if (!m) { s = default; return false; }
            Bounds b = m.bounds;
            s = Shape.Box(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(b.extents, Abs(transform.lossyScale)));
            return true;
        }
    }

    // A capsule (segment a-b swept by radius r; a sphere when a == b) or an oriented box, in world space.
    internal struct Shape
    {
        public bool box;
        public Vector3 a, b, c, h;
        public float r;
        public Quaternion rot;

        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r, c = (a + b) * 0.5f, rot = Quaternion.identity };
        public static Shape Box(Vector3 c, Quaternion rot, Vector3 h) => new Shape { box = true, c = c, rot = rot, h = h };

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public Bounds Bounds()
        {
            var bd = new Bounds();
            if (box)
            {
                Vector3 ex = Vector3.zero;
                for (int i = 0; i < 3; i++) { Vector3 e = Vector3.zero; e[i] = h[i]; ex += Collider.Abs(rot * e); }
                bd.center = c; bd.extents = ex;
            }
            else
            {
                Vector3 rr = new Vector3(r, r, r);
                bd.SetMinMax(Vector3.Min(a, b) - rr, Vector3.Max(a, b) + rr);
            }
            return bd;
        }

        // Distance from p to the surface: positive outside, negative inside; n is the outward normal there.
        public float SignedDistance(Vector3 p, out Vector3 n)
        {
            if (!box)
            {
                Vector3 q = ClosestOnSegment(a, b, p), d = p - q;
                float m = d.magnitude;
                if (m > 1e-7f) n = d / m;
                else
                {
                    Vector3 ax = b - a;
                    n = ax.sqrMagnitude > 1e-12f ? Vector3.Cross(ax, Math.Abs(ax.normalized.y) < 0.9f ? Vector3.up : Vector3.right).normalized : Vector3.up;
                }
                return m - r;
            }
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lp = inv * (p - c);
            Vector3 cl = new Vector3(Mathf.Clamp(lp.x, -h.x, h.x), Mathf.Clamp(lp.y, -h.y, h.y), Mathf.Clamp(lp.z, -h.z, h.z));
            Vector3 diff = lp - cl;
            float dm = diff.magnitude;
            if (dm > 0f) { n = rot * (diff / dm); return dm; }
            int axis = 0; float best = float.MaxValue;
            for (int i = 0; i < 3; i++) { float f = h[i] - Math.Abs(lp[i]); if (f < best) { best = f; axis = i; } }
            Vector3 ln = Vector3.zero; ln[axis] = lp[axis] >= 0f ? 1f : -1f;
            n = rot * ln;
            return -best;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            float d = SignedDistance(p, out Vector3 n);
            return d <= 0f ? p : p - n * d;
        }

        // Smallest signed distance from this shape to the points of segment p-q, and where on the segment.
        public float SegmentDistance(Vector3 p, Vector3 q, out Vector3 at, out Vector3 n)
        {
            float lo = 0f, hi = 1f;
            if ((q - p).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (SignedDistance(Vector3.LerpUnclamped(p, q, m1), out _) <= SignedDistance(Vector3.LerpUnclamped(p, q, m2), out _)) hi = m2; else lo = m1;
                }
            at = Vector3.LerpUnclamped(p, q, (lo + hi) * 0.5f);
            return SignedDistance(at, out n);
        }

        // Sweeps a sphere of radius rad from o along unit dir; the first touch (origin must start clear of the shape).
        public bool Cast(Vector3 o, Vector3 dir, float rad, out float t, out Vector3 normal, out Vector3 point)
        {
            t = float.PositiveInfinity; normal = Vector3.zero; point = Vector3.zero;
            if (SignedDistance(o, out _) < rad) return false;
            if (!box)
            {
                if (!RayCapsule(o, dir, a, b, r + rad, out t)) return false;
                Vector3 ch = o + dir * t, s = ClosestOnSegment(a, b, ch), d = ch - s;
                normal = d.sqrMagnitude > 1e-12f ? d.normalized : -dir;
                point = s + normal * r;
                return true;
            }
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * dir, ln = Vector3.zero;
            if (rad <= 0f)
            {
                if (!RayBox(lo, ld, h, out t, out ln)) return false;
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 e = h; e[i] += rad;
                    if (RayBox(lo, ld, e, out float ti, out Vector3 ni) && ti < t) { t = ti; ln = ni; }
                }
                for (int i = 0; i < 3; i++)
                    for (int s1 = -1; s1 <= 1; s1 += 2)
                        for (int s2 = -1; s2 <= 1; s2 += 2)
                        {
                            int j = (i + 1) % 3, k = (i + 2) % 3;
                            Vector3 p0 = Vector3.zero; p0[j] = s1 * h[j]; p0[k] = s2 * h[k];
                            Vector3 p1 = p0; p0[i] = -h[i]; p1[i] = h[i];
                            if (RayCapsule(lo, ld, p0, p1, rad, out float ti) && ti < t)
                            {
                                t = ti;
                                Vector3 ch = lo + ld * ti;
                                ln = (ch - ClosestOnSegment(p0, p1, ch)).normalized;
                            }
                        }
                if (float.IsPositiveInfinity(t)) return false;
            }
            normal = rot * ln;
            Vector3 lc = lo + ld * t;
            point = c + rot * new Vector3(Mathf.Clamp(lc.x, -h.x, h.x), Mathf.Clamp(lc.y, -h.y, h.y), Mathf.Clamp(lc.z, -h.z, h.z));
            return true;
        }

        static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            n = Vector3.zero; t = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
            }
            if (axis < 0 || tmin > tmax || tmin < 0f) return false;
            t = tmin;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            t = 0f;
            if (cc > 0f && b > 0f || disc < 0f) return false;
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            return true;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float ta)) t = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, oa = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = oa - u * Vector3.Dot(oa, u);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(op, dp), C = Vector3.Dot(op, op) - r * r;
                if (A > 1e-12f)
                {
                    float disc = B * B - A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - (float)Math.Sqrt(disc)) / A;
                        float y = Vector3.Dot(oa + d * tc, u);
                        if (tc >= 0f && y >= 0f && y <= len && tc < t) t = tc;
                    }
                }
            }
            return !float.IsPositiveInfinity(t);
        }

        // Separating-axis test between two boxes.
        public static bool BoxesOverlap(Shape p, Shape q)
        {
            Vector3[] ap = { p.rot * Vector3.right, p.rot * Vector3.up, p.rot * Vector3.forward };
            Vector3[] aq = { q.rot * Vector3.right, q.rot * Vector3.up, q.rot * Vector3.forward };
            Vector3 d = q.c - p.c;
            bool Sep(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-10f) return false;
                axis = axis.normalized;
                float rp = 0f, rq = 0f;
                for (int i = 0; i < 3; i++) { rp += p.h[i] * Math.Abs(Vector3.Dot(ap[i], axis)); rq += q.h[i] * Math.Abs(Vector3.Dot(aq[i], axis)); }
                return Math.Abs(Vector3.Dot(d, axis)) > rp + rq;
            }
            for (int i = 0; i < 3; i++) if (Sep(ap[i]) || Sep(aq[i])) return false;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (Sep(Vector3.Cross(ap[i], aq[j]))) return false;
            return true;
        }

        public bool OverlapsBox(Shape box)
        {
            if (this.box) return BoxesOverlap(this, box);
            return box.SegmentDistance(a, b, out _, out _) <= r;
        }
    }
}
