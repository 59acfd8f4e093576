// Stand-in for RageTools' SVG importer: each path, polygon, polyline, rect, circle and ellipse becomes a child RageSpline (curves kept, transforms ignored).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

public class RageSvgIn : MonoBehaviour
{
    public float AntialiasWidth = 1f;

    public bool ImportData(ref string data)
    {
        XmlDocument doc = new XmlDocument();
        try
        {
            doc.Load(XmlReader.Create(new StringReader(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
        }
        catch (XmlException e)
        {
            Debug.LogWarning("SVG not read: " + e.Message);
            return false;
        }
        int count = 0;
        foreach (XmlNode node in doc.GetElementsByTagName("*"))
        {
            List<Vector3[]> pts = Shape((XmlElement)node);
            if (pts == null || pts.Count < 2)
            {
                continue;
            }
            GameObject go = new GameObject(node.Name + count);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0, 0, -0.1f * count++);
            RageSpline spline = go.AddComponent<RageSpline>();
            Vector3[] points = new Vector3[pts.Count], ctrls = new Vector3[pts.Count * 2];
            for (int i = 0; i < pts.Count; i++)
            {
                points[i] = pts[i][0];
                ctrls[i * 2] = pts[i][1];
                ctrls[i * 2 + 1] = pts[i][2];
            }
            spline.spline = new RageCurve(points, ctrls, new bool[pts.Count], Array.ConvertAll(points, p => 1f));
            string fill = Style((XmlElement)node, "fill") ?? "black", stroke = Style((XmlElement)node, "stroke") ?? "none";
            spline.fill = fill == "none" || node.Name == "polyline" ? RageSpline.Fill.None : RageSpline.Fill.Solid;
            ColorUtility.TryParseHtmlString(fill, out spline.fillColor1);
            spline.fillColor2 = spline.fillColor1;
            ColorUtility.TryParseHtmlString(stroke, out spline.outlineColor1);
            spline.RefreshMesh();
        }
        return count > 0;
    }

    static string Style(XmlElement e, string key)
    {
        Match m = Regex.Match(e.GetAttribute("style"), key + @"\s*:\s*([^;]+)");
        string v = m.Success ? m.Groups[1].Value.Trim() : e.GetAttribute(key);
        return v == string.Empty ? null : v;
    }

    static float F(XmlElement e, string key)
    {
        float f;
        float.TryParse(Regex.Match(e.GetAttribute(key), @"[-+.\deE]+").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        return f;
    }

    static List<float> Numbers(string s)
    {
        List<float> list = new List<float>();
        foreach (Match m in Regex.Matches(s, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?"))
        {
            list.Add(float.Parse(m.Value, CultureInfo.InvariantCulture));
        }
        return list;
    }

    static void Line(List<Vector3[]> pts, Vector2 p)
    {
        pts.Add(new[] { new Vector3(p.x, -p.y), Vector3.zero, Vector3.zero });
    }

    static void Curve(List<Vector3[]> pts, Vector2 c1, Vector2 c2, Vector2 p)
    {
        Vector3[] last = pts[pts.Count - 1];
        last[2] = new Vector3(c1.x, -c1.y) - last[0];
        Vector3 end = new Vector3(p.x, -p.y);
        pts.Add(new[] { end, new Vector3(c2.x, -c2.y) - end, Vector3.zero });
    }

    static List<Vector3[]> Shape(XmlElement e)
    {
        List<Vector3[]> pts = new List<Vector3[]>();
        float x = F(e, "x"), y = F(e, "y"), w = F(e, "width"), h = F(e, "height");
        switch (e.LocalName)
        {
            case "rect":
                Line(pts, new Vector2(x, y));
                Line(pts, new Vector2(x + w, y));
                Line(pts, new Vector2(x + w, y + h));
                Line(pts, new Vector2(x, y + h));
                return pts;
            case "circle":
            case "ellipse":
                float rx = e.HasAttribute("r") ? F(e, "r") : F(e, "rx"), ry = e.HasAttribute("r") ? rx : F(e, "ry"), k = 0.5523f;
                Vector2 c = new Vector2(F(e, "cx"), F(e, "cy"));
                Line(pts, c + new Vector2(rx, 0));
                Curve(pts, c + new Vector2(rx, ry * k), c + new Vector2(rx * k, ry), c + new Vector2(0, ry));
                Curve(pts, c + new Vector2(-rx * k, ry), c + new Vector2(-rx, ry * k), c + new Vector2(-rx, 0));
                Curve(pts, c + new Vector2(-rx, -ry * k), c + new Vector2(-rx * k, -ry), c + new Vector2(0, -ry));
                Curve(pts, c + new Vector2(rx * k, -ry), c + new Vector2(rx, -ry * k), c + new Vector2(rx, 0));
                pts[0][1] = pts[pts.Count - 1][1];
                pts.RemoveAt(pts.Count - 1);
                return pts;
            case "polygon":
            case "polyline":
                List<float> n = Numbers(e.GetAttribute("points"));
                for (int i = 0; i + 1 < n.Count; i += 2)
                {
                    Line(pts, new Vector2(n[i], n[i + 1]));
                }
                return pts;
            case "path":
                return Path(e.GetAttribute("d"));
        }
        return null;
    }

    static List<Vector3[]> Path(string d)
    {
        List<Vector3[]> pts = new List<Vector3[]>();
        Vector2 cur = Vector2.zero, lastCtrl = Vector2.zero;
        foreach (Match m in Regex.Matches(d, @"([MmLlHhVvCcSsQqTtAaZz])([^MmLlHhVvCcSsQqTtAaZz]*)"))
        {
            char cmd = m.Groups[1].Value[0];
            bool rel = char.IsLower(cmd);
            List<float> n = Numbers(m.Groups[2].Value);
            int size = "mlt".IndexOf(char.ToLower(cmd)) >= 0 ? 2 : "hv".IndexOf(char.ToLower(cmd)) >= 0 ? 1 : "sq".IndexOf(char.ToLower(cmd)) >= 0 ? 4 : char.ToLower(cmd) == 'c' ? 6 : char.ToLower(cmd) == 'a' ? 7 : 0;
            if (size == 0)
            {
                if (pts.Count > 0)
                {
                    break;
                }
                continue;
            }
            for (int i = 0; i + size <= n.Count; i += size)
            {
                Vector2 o = rel ? cur : Vector2.zero;
                Vector2 p = size >= 2 ? o + new Vector2(n[i + size - 2], n[i + size - 1]) : cur;
                switch (char.ToLower(cmd))
                {
                    case 'h':
                        p = new Vector2(n[i] + (rel ? cur.x : 0), cur.y);
                        break;
                    case 'v':
                        p = new Vector2(cur.x, n[i] + (rel ? cur.y : 0));
                        break;
                }
                if (char.ToLower(cmd) == 'm' && i == 0 && pts.Count > 0)
                {
                    return pts;
                }
                if (pts.Count == 0 || "mlhvta".IndexOf(char.ToLower(cmd)) >= 0)
                {
                    Line(pts, p);
                    lastCtrl = p;
                }
                else if (char.ToLower(cmd) == 'c')
                {
                    lastCtrl = o + new Vector2(n[i + 2], n[i + 3]);
                    Curve(pts, o + new Vector2(n[i], n[i + 1]), lastCtrl, p);
                }
                else if (char.ToLower(cmd) == 's')
                {
                    Vector2 c1 = 2 * cur - lastCtrl;
                    lastCtrl = o + new Vector2(n[i], n[i + 1]);
                    Curve(pts, c1, lastCtrl, p);
                }
                else
                {
                    Vector2 q = o + new Vector2(n[i], n[i + 1]);
                    Curve(pts, cur + (q - cur) * 2f / 3f, p + (q - p) * 2f / 3f, p);
                    lastCtrl = q;
                }
                cur = p;
            }
        }
        if (pts.Count > 2 && (pts[0][0] - pts[pts.Count - 1][0]).sqrMagnitude < 1e-6f)
        {
            pts[0][1] = pts[pts.Count - 1][1];
            pts.RemoveAt(pts.Count - 1);
        }
        return pts;
    }
}
