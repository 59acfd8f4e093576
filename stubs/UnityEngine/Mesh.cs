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
        public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }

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

        // The copy that MeshFilter.mesh hands out the first time.
        internal Mesh Clone()
        {
            return new Mesh { name = name + " Instance", verts = verts, norms = norms, uv0 = uv0, uv1 = uv1, cols = cols, tans = tans, subs = subs, bounds = bounds };
        }
    }
}
