// Stand-in for TTF Text (TTFText, TTFTextFontStore): keeps font and text; the mesh is one extruded box per visible character, its outline first.
using System.Collections.Generic;
using UnityEngine;

public class TTFTextOutline
{
    public List<List<Vector3>> boundaries = new List<List<Vector3>>();
}

public class TTFText : MonoBehaviour
{
    public string FontId = string.Empty;
    public string Text = string.Empty;
    public float Size = 1f;
    public float Depth = 0.2f;
    public TTFTextOutline[] outlines = new TTFTextOutline[0];

    public void RebuildMesh()
    {
        List<Vector3> corners = new List<Vector3>();
        List<TTFTextOutline> list = new List<TTFTextOutline>();
        for (int i = 0; i < Text.Length; i++)
        {
            if (char.IsWhiteSpace(Text[i]))
            {
                continue;
            }
            float x = i * 0.7f * Size;
            List<Vector3> b = new List<Vector3> { new Vector3(x, 0, 0), new Vector3(x, Size, 0), new Vector3(x + 0.6f * Size, Size, 0), new Vector3(x + 0.6f * Size, 0, 0) };
            TTFTextOutline o = new TTFTextOutline();
            o.boundaries.Add(b);
            list.Add(o);
            corners.AddRange(b);
        }
        list.Add(new TTFTextOutline());
        outlines = list.ToArray();
        int n = corners.Count;
        Vector3[] verts = new Vector3[2 * n];
        List<int> tris = new List<int>();
        for (int i = 0; i < n; i++)
        {
            verts[i] = corners[i];
            verts[n + i] = corners[i] + Vector3.forward * Depth;
        }
        for (int c = 0; c < n; c += 4)
        {
            tris.AddRange(new[] { c, c + 1, c + 2, c, c + 2, c + 3, n + c, n + c + 2, n + c + 1, n + c, n + c + 3, n + c + 2 });
            for (int k = 0; k < 4; k++)
            {
                int a = c + k, b = c + (k + 1) % 4;
                tris.AddRange(new[] { a, n + a, n + b, a, n + b, b });
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = Text;
        mesh.vertices = verts;
        mesh.uv = new Vector2[verts.Length];
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null)
        {
            mf = gameObject.AddComponent<MeshFilter>();
        }
        mf.mesh = mesh;
    }
}

public class TTFTextFontStore : MonoBehaviour
{
    public static TTFTextFontStore Instance;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
