/*
 * Subdivides a mesh's triangles over repeated passes. Each pass copies the vertices, and the UVs
 * and normals only when their counts match the vertex count, then asks Mid for each edge's
 * midpoint. Mid creates a vertex once per undirected edge and caches it, so neighbouring triangles
 * share it. The four new triangles per original replace the index buffer. A pass that could exceed
 * maxVertices ends all remaining passes, leaving the mesh as the previous pass left it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Subdivides a mesh in place: each pass splits every triangle into four through its edge
/// midpoints (shared edges keep one midpoint), interpolating UVs and normals.
/// </summary>
public class MeshHelper : MonoBehaviour
{
    public int maxVertices = 65000;

    public void Subdivide(Mesh mesh, int passes)
    {
        for (int pass = 0; pass < passes; pass++)
        {
            List<Vector3> v = new List<Vector3>(mesh.vertices);
            Vector2[] uvIn = mesh.uv;
            Vector3[] nIn = mesh.normals;
            // Attributes whose length differs from the vertex count are neither interpolated nor
            // written back.
            List<Vector2> uv = uvIn.Length == v.Count ? new List<Vector2>(uvIn) : null;
            List<Vector3> n = nIn.Length == v.Count ? new List<Vector3>(nIn) : null;
            int[] tris = mesh.triangles;
            // Growth is estimated as 1.5 times the index count: 1,000 vertices and 1,200 indices
            // estimate 2,800.
            if (v.Count + tris.Length * 3 / 2 > maxVertices) return;
            Dictionary<long, int> mids = new Dictionary<long, int>();
            int[] result = new int[tris.Length * 4];
            for (int t = 0; t < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                int ab = Mid(a, b, v, uv, n, mids), bc = Mid(b, c, v, uv, n, mids), ca = Mid(c, a, v, uv, n, mids);
                // Three corner triangles, then the middle one; each keeps the a-b-c winding.
                int[] four = { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca };
                // The three indices at t become twelve at t * 4.
                four.CopyTo(result, t * 4);
            }
            mesh.vertices = v.ToArray();
            if (uv != null) mesh.uv = uv.ToArray();
            if (n != null) mesh.normals = n.ToArray();
            mesh.triangles = result;
            mesh.RecalculateBounds();
        }
    }

    static int Mid(int a, int b, List<Vector3> v, List<Vector2> uv, List<Vector3> n, Dictionary<long, int> mids)
    {
        // The smaller index goes in the high bits so (a, b) and (b, a) share a key; the uint cast
        // stops sign extension from filling those bits.
        long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        int i;
        if (mids.TryGetValue(key, out i)) return i;
        i = v.Count;
        v.Add((v[a] + v[b]) * 0.5f);
        if (uv != null) uv.Add((uv[a] + uv[b]) * 0.5f);
        if (n != null) n.Add((n[a] + n[b]).normalized);
        mids[key] = i;
        return i;
    }
}
