// Stand-in for the Unity engine's Mesh: vertex data kept and read back as copies, bounds/normals/tangents computed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        // Arrays are never changed in place, so a copy of the Mesh object may share them.
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        Color[] cols = new Color[0];
        Vector4[] tans = new Vector4[0];
        int[][] subs = { new int[0] };

        internal Component owner;
        public Bounds bounds { get; set; }
        public int vertexCount { get { return verts.Length; } }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); } }
        public Vector3[] normals { get { return Copy(norms); } set { norms = Copy(value); } }
        public Vector2[] uv { get { return Copy(uv0); } set { uv0 = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(uv1); } set { uv1 = Copy(value); } }
        public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }
        public Vector4[] tangents { get { return Copy(tans); } set { tans = Copy(value); } }

        public Color32[] colors32
        {
            get { return cols.Select(c => new Color32(B(c.r), B(c.g), B(c.b), B(c.a))).ToArray(); }
            set { cols = (value ?? new Color32[0]).Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray(); }
        }

        static byte B(float f) { return (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f); }

        public int[] triangles
        {
            get { return subs.SelectMany(s => s).ToArray(); }
            set
            {
                subs = new[] { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return subs.Length; }
            set
            {
                var n = new int[Math.Max(value, 0)][];
                for (int i = 0; i < n.Length; i++) n[i] = i < subs.Length ? subs[i] : new int[0];
                subs = n;
            }
        }

        public int[] GetTriangles(int submesh) { return Copy(subs[submesh]); }

        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh >= subs.Length) subMeshCount = submesh + 1;
            var n = (int[][])subs.Clone();
            n[submesh] = Copy(tris);
            subs = n;
            RecalculateBounds();
        }

        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris.ToArray(), submesh); }
        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }

        public void Clear(bool keepVertexLayout = true)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uv0 = new Vector2[0]; uv1 = new Vector2[0];
            cols = new Color[0]; tans = new Vector4[0]; subs = new[] { new int[0] };
            bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateTangents()
        {
            var t = new Vector3[verts.Length];
            if (uv0.Length == verts.Length)
                foreach (int[] s in subs)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                        float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x, t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                        float d = s1 * t2 - s2 * t1;
                        if (Math.Abs(d) < 1e-12f) continue;
                        Vector3 dir = (e1 * t2 - e2 * t1) * (1f / d);
                        t[a] += dir; t[b] += dir; t[c] += dir;
                    }
            var r = new Vector4[verts.Length];
            for (int i = 0; i < r.Length; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.zero;
                Vector3 o = (t[i] - n * Vector3.Dot(n, t[i])).normalized;
                r[i] = new Vector4(o.x, o.y, o.z, 1f);
            }
            tans = r;
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        // The copy that MeshFilter.mesh hands out the first time.
        internal Mesh Clone()
        {
            return new Mesh { name = name + " Instance", verts = verts, norms = norms, uv0 = uv0, uv1 = uv1, cols = cols, tans = tans, subs = subs, bounds = bounds };
        }
    }
}
