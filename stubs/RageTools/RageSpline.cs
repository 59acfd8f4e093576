// Stand-in for RageTools' spline types (RageSpline, RageCurve, RageSplinePoint): the curve kept, its outline sampled and filled by ear clipping (no drawing).
using System.Collections.Generic;
using UnityEngine;

public class RageSplinePoint
{
    public Vector3 point;
    public Vector3 inCtrl;
    public Vector3 outCtrl;
    public float widthMultiplier = 1f;
    public bool natural;

    public RageSplinePoint(Vector3 point, Vector3 inCtrl, Vector3 outCtrl, float widthMultiplier, bool natural)
    {
        this.point = point;
        this.inCtrl = inCtrl;
        this.outCtrl = outCtrl;
        this.widthMultiplier = widthMultiplier;
        this.natural = natural;
    }
}

public class RageCurve
{
    public RageSplinePoint[] points;

    public RageCurve(Vector3[] pts, Vector3[] ctrls, bool[] natural, float[] widths)
    {
        points = new RageSplinePoint[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            points[i] = new RageSplinePoint(pts[i], ctrls[i * 2], ctrls[i * 2 + 1], widths[i], natural[i]);
        }
    }

    public Vector3 GetPoint(int segment, float t)
    {
        RageSplinePoint a = points[segment % points.Length], b = points[(segment + 1) % points.Length];
        Vector3 p1 = a.point + a.outCtrl, p2 = b.point + b.inCtrl;
        float u = 1f - t;
        return u * u * u * a.point + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * b.point;
    }
}

public class RageSpline : MonoBehaviour
{
    public enum Fill
    {
        None,
        Solid,
        Gradient
    }

    public RageCurve spline;
    public Fill fill = Fill.Solid;
    public Color fillColor1 = Color.black;
    public Color fillColor2 = Color.black;
    public Color outlineColor1 = Color.black;
    public float extrudeDepth;
    public int vertexCountPerSegment = 8;
    public Vector3[] rageMeshVerts = new Vector3[0];
    public int[] rageMeshTris = new int[0];

    public Fill GetFill()
    {
        return fill;
    }

    public int GetVertexCount()
    {
        return spline == null ? 0 : spline.points.Length * vertexCountPerSegment;
    }

    public Color GetFillColor1()
    {
        return fillColor1;
    }

    public Color GetFillColor2()
    {
        return fillColor2;
    }

    public Color GetOutlineColor1()
    {
        return outlineColor1;
    }

    public void RefreshMesh()
    {
        List<Vector3> outline = new List<Vector3>();
        for (int s = 0; s < spline.points.Length; s++)
        {
            for (int k = 0; k < vertexCountPerSegment; k++)
            {
                outline.Add(spline.GetPoint(s, (float)k / vertexCountPerSegment));
            }
        }
        rageMeshVerts = outline.ToArray();
        rageMeshTris = fill == Fill.None ? new int[0] : Triangulate(outline);
    }

    static int[] Triangulate(List<Vector3> p)
    {
        List<int> idx = new List<int>();
        float area = 0;
        for (int i = 0; i < p.Count; i++)
        {
            Vector3 a = p[i], b = p[(i + 1) % p.Count];
            area += a.x * b.y - b.x * a.y;
            idx.Add(i);
        }
        if (area < 0)
        {
            idx.Reverse();
        }
        List<int> tris = new List<int>();
        int guard = idx.Count * idx.Count;
        while (idx.Count > 3 && guard-- > 0)
        {
            for (int i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                if (Cross(p[ia], p[ib], p[ic]) <= 0 || ContainsAny(p, idx, ia, ib, ic))
                {
                    continue;
                }
                tris.AddRange(new[] { ia, ic, ib });
                idx.RemoveAt(i);
                break;
            }
        }
        if (idx.Count == 3)
        {
            tris.AddRange(new[] { idx[0], idx[2], idx[1] });
        }
        return tris.ToArray();
    }

    static float Cross(Vector3 a, Vector3 b, Vector3 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    static bool ContainsAny(List<Vector3> p, List<int> idx, int ia, int ib, int ic)
    {
        foreach (int j in idx)
        {
            if (j != ia && j != ib && j != ic && Cross(p[ia], p[ib], p[j]) >= 0 && Cross(p[ib], p[ic], p[j]) >= 0 && Cross(p[ic], p[ia], p[j]) >= 0)
            {
                return true;
            }
        }
        return false;
    }
}
