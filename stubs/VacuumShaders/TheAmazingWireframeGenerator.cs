// Stand-in for VacuumShaders' wireframe generator: on Start its mesh is rebuilt with unshared triangles and barycentric vertex colours.
using UnityEngine;

public class TheAmazingWireframeGenerator : MonoBehaviour
{
    void Start()
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null)
        {
            return;
        }
        Vector3[] v = mf.sharedMesh.vertices;
        int[] t = mf.sharedMesh.triangles;
        Vector3[] verts = new Vector3[t.Length];
        Color[] colors = new Color[t.Length];
        int[] tris = new int[t.Length];
        for (int i = 0; i < t.Length; i++)
        {
            verts[i] = v[t[i]];
            colors[i] = i % 3 == 0 ? Color.red : i % 3 == 1 ? Color.green : Color.blue;
            tris[i] = i;
        }
        Mesh mesh = new Mesh();
        mesh.name = mf.sharedMesh.name + " wireframe";
        mesh.vertices = verts;
        mesh.colors = colors;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        mf.sharedMesh = mesh;
    }
}
