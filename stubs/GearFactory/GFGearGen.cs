// Stand-in for Gear Factory's GFGearGen and its generator: keeps the gear settings and builds a plain extruded gear outline mesh.
using System.Collections.Generic;
using UnityEngine;

public class GFGearGen : MonoBehaviour
{
    public float radius = 2f;
    public float thickness = 1f;
    public int numberOfTeeth = 12;
    public float tipLength = 0.5f;
    public float tipSize = 0.5f;
    public float tipAngleOffset;
    public float skew;
    public float valleySize = 0.5f;
    public float valleyAngleOffset;
    public float twistAngle;
    public GFGearGenerator ggp = new GFGearGenerator();

    public GFGear gear
    {
        get { return GetComponent<GFGear>(); }
    }

    public void Align(GFGearGen other)
    {
        transform.rotation = other.transform.rotation * Quaternion.AngleAxis(180f / Mathf.Max(1, numberOfTeeth), Vector3.forward);
        if (gear != null && other.gear != null)
        {
            gear.CCW = !other.gear.CCW;
        }
    }
}

public class GFGearGenerator
{
    public void GenerateGear(GFGearGen g)
    {
        int n = Mathf.Max(3, g.numberOfTeeth);
        List<Vector3> rim = new List<Vector3>();
        float step = 360f / n;
        float tip = Mathf.Clamp01(g.tipSize) * step * 0.5f, valley = Mathf.Clamp01(g.valleySize) * step * 0.5f;
        for (int i = 0; i < n; i++)
        {
            float a = i * step;
            float[] angles = { a, a + valley, a + step * 0.5f + g.tipAngleOffset - tip * 0.5f + g.skew, a + step * 0.5f + g.tipAngleOffset + tip * 0.5f + g.skew };
            float[] radii = { g.radius, g.radius, g.radius + g.tipLength, g.radius + g.tipLength };
            for (int k = 0; k < 4; k++)
            {
                rim.Add(Quaternion.AngleAxis(angles[k], Vector3.forward) * Vector3.right * radii[k]);
            }
        }
        int m = rim.Count;
        Vector3[] verts = new Vector3[2 * m + 2];
        List<int> tris = new List<int>();
        Quaternion twist = Quaternion.AngleAxis(g.twistAngle, Vector3.forward);
        verts[2 * m] = new Vector3(0, 0, -g.thickness / 2);
        verts[2 * m + 1] = new Vector3(0, 0, g.thickness / 2);
        for (int i = 0; i < m; i++)
        {
            int j = (i + 1) % m;
            verts[i] = rim[i] + verts[2 * m];
            verts[m + i] = twist * rim[i] + verts[2 * m + 1];
            tris.AddRange(new[] { 2 * m, j, i, 2 * m + 1, m + i, m + j, i, j, m + j, i, m + j, m + i });
        }
        // The outline goes into the mesh the shape shows, which its collider shares.
        MeshFilter mf = g.GetComponent<MeshFilter>();
        if (mf == null) return;
        if (mf.sharedMesh == null) mf.sharedMesh = new Mesh();
        Mesh mesh = mf.sharedMesh;
        mesh.Clear();
        mesh.name = "Gear";
        mesh.vertices = verts;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();
    }
}
