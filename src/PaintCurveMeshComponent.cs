/*
 * Holds the doodle as a list of curves, each a polyline with a colour and width, and shows each
 * added curve as a flat ribbon mesh in its own child of MainObject. While DoodlerIO's doodler is
 * active, Update raycasts the mouse onto the z = 0 plane through the editor shapes camera,
 * collects points during a left-button drag and passes the finished curve to AddCurve. Serialize
 * and Deserialize turn the curves into lines of invariant-culture text and back, and Deserialize
 * rebuilds every mesh from that text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// The doodler's painter: the curves drawn (points, colour, width), each shown as a flat
/// ribbon mesh under the "MainObject" child; while the doodler is on, a mouse drag on the
/// editor camera's z = 0 plane draws a new curve.
/// </summary>
public class PaintCurveMeshComponent : MonoBehaviour
{
    public class Curve
    {
        public List<Vector3> points = new List<Vector3>();
        public Color color = Color.black;
        public float width = 0.5f;
    }

    public class DoodleData
    {
        public List<Curve> curves = new List<Curve>();
    }

    public DoodleData Doodle = new DoodleData();
    public Color brushColor = Color.black;
    public float brushWidth = 0.5f;
    public float minPointDistance = 0.1f;

    Transform _main;
    Curve _drawing;

    /// <summary>
    /// Finds MainObject under this object, or creates it, and caches it; the lookup is repeated
    /// once that child has been destroyed.
    /// </summary>
    Transform Main
    {
        get
        {
            if (_main == null)
            {
                _main = transform.Find("MainObject");
                if (_main == null)
                {
                    _main = new GameObject("MainObject").transform;
                    _main.SetParent(transform, false);
                }
            }
            return _main;
        }
    }

    void Awake()
    {
        _main = Main;
    }

    void Update()
    {
        DoodlerIO io = DoodlerIO.Instance;
        Camera cam = ReferenceManagerSplash.Instance != null ? ReferenceManagerSplash.Instance.editorShapesCamera : null;
        if (io == null || !io.doodlerIsActive || cam == null) return;
        Ray ray = cam.ScreenPointToRay(Input.mousePosition);
        float enter;
        if (Input.GetMouseButton(0) && new Plane(Vector3.forward, Vector3.zero).Raycast(ray, out enter))
        {
            Vector3 p = ray.GetPoint(enter);
            if (_drawing == null) _drawing = new Curve { color = brushColor, width = brushWidth };
            // A point is added only if it lies at least minPointDistance from the last one, e.g.
            // with 0.1 a move of 0.05 adds nothing, so holding the mouse still does not pile up
            // points.
            if (_drawing.points.Count == 0 || Vector3.Distance(_drawing.points[_drawing.points.Count - 1], p) >= minPointDistance) _drawing.points.Add(p);
        }
        else if (_drawing != null)
        {
            // A release with fewer than two points, such as a plain click, drops the curve without
            // making a mesh.
            if (_drawing.points.Count > 1) AddCurve(_drawing);
            _drawing = null;
        }
    }

    public void AddCurve(Curve curve)
    {
        Doodle.curves.Add(curve);
        GameObject go = new GameObject("Curve");
        go.transform.SetParent(Main, false);
        go.AddComponent<MeshFilter>().sharedMesh = Ribbon(curve);
        go.AddComponent<MeshRenderer>().material.color = curve.color;
    }

    /// <summary>
    /// Each point gets two vertices, offset half the width to either side along the cross product
    /// of the local direction with the z axis; the direction runs from the previous to the next
    /// point, clamped at the ends. Each segment adds two triangles, so three points give six
    /// vertices and twelve indices, and a horizontal curve of width 0.5 gets vertices 0.25 above
    /// and below it.
    /// </summary>
    static Mesh Ribbon(Curve c)
    {
        int n = c.points.Count;
        Vector3[] v = new Vector3[n * 2];
        List<int> tris = new List<int>();
        for (int i = 0; i < n; i++)
        {
            Vector3 dir = c.points[Mathf.Min(i + 1, n - 1)] - c.points[Mathf.Max(i - 1, 0)];
            Vector3 side = Vector3.Cross(dir.normalized, Vector3.forward) * c.width / 2f;
            v[2 * i] = c.points[i] - side;
            v[2 * i + 1] = c.points[i] + side;
            if (i > 0) tris.AddRange(new[] { 2 * i - 2, 2 * i - 1, 2 * i, 2 * i - 1, 2 * i + 1, 2 * i });
        }
        Mesh mesh = new Mesh();
        mesh.vertices = v;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public void ClearModel()
    {
        // Destroys every child of MainObject, ribbon meshes included, but leaves Doodle.curves as
        // it is.
        for (int i = Main.childCount - 1; i >= 0; i--) Destroy(Main.GetChild(i).gameObject);
    }

    public void ClearCurves(bool keepModel = false)
    {
        Doodle.curves.Clear();
        _drawing = null;
        // With keepModel the curve data is emptied but the meshes stay on screen.
        if (!keepModel) ClearModel();
    }

    // One curve a line: "r,g,b,a,width" then ";x,y,z" for each point.
    public string Serialize()
    {
        // Invariant culture keeps the decimal point a dot, so it cannot clash with the comma
        // separator; e.g. a black curve of width 0.5 through (0,0,0) and (1,2,0) becomes
        // 0,0,0,1,0.5;0,0,0;1,2,0.
        return string.Join("\n", Doodle.curves.Select(c => string.Join(",", new[] { c.color.r, c.color.g, c.color.b, c.color.a, c.width }.Select(f => f.ToString(CultureInfo.InvariantCulture)))
            + string.Concat(c.points.Select(p => ";" + p.x.ToString(CultureInfo.InvariantCulture) + "," + p.y.ToString(CultureInfo.InvariantCulture) + "," + p.z.ToString(CultureInfo.InvariantCulture)))));
    }

    public bool Deserialize(string text)
    {
        // Curves are parsed into this list first, so null text or a malformed line (fewer than
        // five header values, a point with fewer than three coordinates, a bad number) returns
        // false and leaves the current doodle untouched.
        List<Curve> curves = new List<Curve>();
        try
        {
            foreach (string line in text.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split(';');
                float[] head = parts[0].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Curve c = new Curve { color = new Color(head[0], head[1], head[2], head[3]), width = head[4] };
                for (int i = 1; i < parts.Length; i++)
                {
                    float[] p = parts[i].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    c.points.Add(new Vector3(p[0], p[1], p[2]));
                }
                curves.Add(c);
            }
        }
        catch (System.Exception)
        {
            return false;
        }
        // The old doodle is replaced only after a full parse; empty text parses to no curves, so
        // it clears the doodle and returns true. Curves with fewer than two points are added here
        // too.
        ClearCurves();
        foreach (Curve c in curves) AddCurve(c);
        return true;
    }

    // A model shipped with the app (a text asset of curves) is shown under the drawing.
    public void LoadModel(string modelName)
    {
        TextAsset asset = Resources.Load<TextAsset>(modelName);
        // A missing resource does nothing, and the result of Deserialize is not checked.
        if (asset != null) Deserialize(asset.text);
    }
}
