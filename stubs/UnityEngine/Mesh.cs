// Stand-in for UnityEngine (no registry serves it): Mesh and BoneWeight — vertex data held in arrays, bounds and normals computed from it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // Every array is replaced, never edited in place, so a shallow copy (Instantiate) is a safe independent mesh.
    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[][] uvs = new Vector2[8][];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        int[][] subs = { new int[0] };
        Bounds box;
        internal bool dynamic;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get => box; set => box = value; }
        public void MarkDynamic() => dynamic = true;

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        /// <summary>
        /// Normals, uv and colors arrays of any length are accepted and stored. Unity logs an error
        /// and ignores such an array when its length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uvs[0]); set => uvs = With(uvs, 0, Copy(value)); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }

        static Vector2[][] With(Vector2[][] channels, int i, Vector2[] v) { var c = (Vector2[][])channels.Clone(); c[i] = v; return c; }

        // Setting triangles makes a single submesh and recomputes the bounds, as Unity does.
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { if (!Valid(value)) return; subs = new[] { Copy(value) }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subs.Length;
            set
            {
                var s = new int[Math.Max(1, value)][];
                for (int i = 0; i < s.Length; i++) s[i] = i < subs.Length ? subs[i] : new int[0];
                subs = s;
            }
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!Valid(tris)) return;
            var s = (int[][])subs.Clone();
            s[submesh] = Copy(tris);
            subs = s;
            if (calculateBounds) RecalculateBounds();
        }

        // Unity logs bad index data and leaves the mesh unchanged.
        bool Valid(int[] t)
        {
            if (t == null) throw new ArgumentNullException("triangles");
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + verts.Length); return false; }
            return true;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 p in verts) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Each vertex gets the normalized sum of the (area-weighted) normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }
}
