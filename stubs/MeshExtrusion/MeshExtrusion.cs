// Stand-in for the MeshExtrusion helper of Unity's procedural examples: the boundary (manifold) edges of a mesh.
using System.Collections.Generic;

public class MeshExtrusion
{
    public class Edge
    {
        public int[] vertexIndex = new int[2];
        public int[] faceIndex = new int[2];
    }

    public static Edge[] BuildManifoldEdges(int vertexCount, int[] triangles)
    {
        Dictionary<long, Edge> open = new Dictionary<long, Edge>();
        List<Edge> order = new List<Edge>();
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = triangles[t + k], b = triangles[t + (k + 1) % 3];
                Edge twin;
                if (open.TryGetValue((long)b * vertexCount + a, out twin))
                {
                    open.Remove((long)b * vertexCount + a);
                    twin.faceIndex[1] = t / 3;
                    continue;
                }
                Edge e = new Edge();
                e.vertexIndex[0] = a;
                e.vertexIndex[1] = b;
                e.faceIndex[0] = e.faceIndex[1] = t / 3;
                open[(long)a * vertexCount + b] = e;
                order.Add(e);
            }
        }
        return order.FindAll(e => open.ContainsKey((long)e.vertexIndex[0] * vertexCount + e.vertexIndex[1]) && open[(long)e.vertexIndex[0] * vertexCount + e.vertexIndex[1]] == e).ToArray();
    }
}
