// Stand-in for Vectrosity (VectorLine, LineType): keeps the line's points and settings and builds its segments as a mesh on its own object (no drawing).
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType
    {
        Continuous,
        Discrete
    }

    public class VectorLine
    {
        static Camera vectorCamera;
        public static Camera baseCamera;

        public string name;
        public Vector3[] points3;
        public Vector2[] points2;
        public Material material;
        public float lineWidth;
        public LineType lineType;
        /// <summary>
        /// Kept, but Draw3D never gives it to the mesh or material, so the line does not take this
        /// colour, unlike Vectrosity, where setting it colours the line.
        /// </summary>
        public Color color = Color.white;
        public GameObject vectorObject;

        public VectorLine(string name, Vector3[] points, Material material, float width, LineType lineType)
        {
            this.name = name;
            points3 = (Vector3[])points.Clone();
            this.material = material;
            lineWidth = width;
            this.lineType = lineType;
            vectorObject = new GameObject(name);
            vectorObject.AddComponent<MeshFilter>();
            vectorObject.AddComponent<MeshRenderer>().material = material ?? new Material(Shader.Find("Unlit/Color"));
        }

        public bool active
        {
            get { return vectorObject != null && vectorObject.activeSelf; }
            set
            {
                if (vectorObject != null)
                {
                    vectorObject.SetActive(value);
                }
            }
        }

        public static void SetCamera(Camera cam)
        {
            baseCamera = cam;
            if (vectorCamera == null)
            {
                vectorCamera = new GameObject("VectorCam").AddComponent<Camera>();
            }
            if (cam != null)
            {
                vectorCamera.transform.position = cam.transform.position;
                vectorCamera.transform.rotation = cam.transform.rotation;
            }
        }

        public static Camera GetCamera()
        {
            return vectorCamera;
        }

        public static VectorLine SetLine(Color color, params Vector2[] points)
        {
            Vector3[] p3 = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                p3[i] = points[i];
            }
            VectorLine line = new VectorLine("Line", p3, null, 1f, LineType.Continuous);
            line.points2 = (Vector2[])points.Clone();
            line.color = color;
            line.Draw3D();
            return line;
        }

        public void Draw3D()
        {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            int stepSize = lineType == LineType.Discrete ? 2 : 1;
            for (int i = 0; i + 1 < points3.Length; i += stepSize)
            {
                Vector3 d = points3[i + 1] - points3[i];
                Vector3 side = Vector3.Cross(d, Vector3.forward);
                // Half the width is put on each side, so lineWidth acts as world units here,
                // whereas Vectrosity takes the width in screen pixels.
                side = (side.sqrMagnitude > 0 ? side.normalized : Vector3.up) * lineWidth * 0.5f;
                int k = verts.Count;
                verts.AddRange(new[] { points3[i] - side, points3[i] + side, points3[i + 1] + side, points3[i + 1] - side });
                tris.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            vectorObject.GetComponent<MeshFilter>().mesh = mesh;
        }
    }
}
