// Stand-in for the Unity engine's physics queries: rays against the box, sphere and mesh colliders of active objects, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            ray = new Ray(ray.origin, ray.direction.normalized);
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Hit(ray, maxDistance, out RaycastHit h))
                    hits.Add(h);
            // Hits are sorted nearest first in this stub; Unity's RaycastAll does not promise any
            // order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = all.FirstOrDefault();
            return all.Length > 0;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // Ray against this collider's shape in world space; rays that start inside miss, as in the engine.
        internal abstract bool Hit(Ray ray, float maxDistance, out RaycastHit hit);
        internal abstract Bounds LocalBounds();

        /// <summary>
        /// Computed whether or not the collider is enabled or its object is active; Unity gives an
        /// empty Bounds for a disabled collider.
        /// </summary>
        public Bounds bounds { get { return Renderer.WorldBounds(transform, LocalBounds()); } }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Hit(ray, maxDistance, out hitInfo);
        }

        internal RaycastHit Make(Ray ray, float t, Vector3 normal, int triangle = -1)
        {
            return new RaycastHit { point = ray.origin + ray.direction * t, normal = normal, distance = t, triangleIndex = triangle, collider = this };
        }

        internal Mesh FilterMesh()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }

        internal static float Axis(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        // A local normal seen in world space (through the transpose of the world-to-local matrix).
        internal Vector3 NormalToWorld(Vector3 n)
        {
            Matrix4x4 m = transform.worldToLocalMatrix;
            return new Vector3(m.m00 * n.x + m.m10 * n.y + m.m20 * n.z, m.m01 * n.x + m.m11 * n.y + m.m21 * n.z, m.m02 * n.x + m.m12 * n.y + m.m22 * n.z).normalized;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 c, s;
        bool sized;

        // Sized to the mesh of the object the first time it is needed, as the engine does when it is added.
        void Size()
        {
            if (sized) return;
            sized = true;
            Mesh m = FilterMesh();
            c = m != null ? m.bounds.center : Vector3.zero;
            s = m != null ? m.bounds.size : Vector3.one;
        }

        public Vector3 center { get { Size(); return c; } set { Size(); c = value; } }
        public Vector3 size { get { Size(); return s; } set { Size(); s = value; } }

        internal override Bounds LocalBounds() { return new Bounds(center, size); }

        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Matrix4x4 w = transform.worldToLocalMatrix;
            Vector3 o = w.MultiplyPoint(ray.origin), d = w.MultiplyPoint(ray.origin + ray.direction) - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float lo = Axis(center, i) - Math.Abs(Axis(size, i)) * 0.5f, hi = Axis(center, i) + Math.Abs(Axis(size, i)) * 0.5f;
                float oi = Axis(o, i), di = Axis(d, i);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
            }
            if (near > far || near < 0 || near > maxDistance) return false;
            float sign = Axis(d, axis) > 0 ? -1f : 1f;
            hit = Make(ray, near, NormalToWorld(new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0)));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Bounds LocalBounds() { return new Bounds(center, Vector3.one * (radius * 2f)); }

        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint(center);
            float scale = Math.Max(new Vector3(m.m00, m.m10, m.m20).magnitude, Math.Max(new Vector3(m.m01, m.m11, m.m21).magnitude, new Vector3(m.m02, m.m12, m.m22).magnitude));
            float r = radius * scale;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            if (cc < 0 || disc < 0) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0 || t > maxDistance) return false;
            hit = Make(ray, t, (ray.origin + ray.direction * t - c).normalized);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        bool meshSet;

        public Mesh sharedMesh
        {
            get
            {
                if (!meshSet)
                {
                    meshSet = true;
                    mesh = FilterMesh();
                }
                return mesh;
            }
            set
            {
                meshSet = true;
                mesh = value;
            }
        }

        internal override Bounds LocalBounds() { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }

        // Front faces only (clockwise seen from the ray), as the engine's queries do by default.
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = m.MultiplyPoint(v[i]);
            bool mirrored = Vector3.Dot(Vector3.Cross(new Vector3(m.m00, m.m10, m.m20), new Vector3(m.m01, m.m11, m.m21)), new Vector3(m.m02, m.m12, m.m22)) < 0;
            int[] t = mesh.triangles;
            float best = maxDistance;
            bool found = false;
            Vector3 d = ray.direction;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (t[i] >= v.Length || t[i + 1] >= v.Length || t[i + 2] >= v.Length) continue;
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a;
                Vector3 n = Vector3.Cross(e1, e2);
                if (mirrored) n = n * -1f;
                if (Vector3.Dot(n, d) >= 0) continue;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0 || u > 1) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0 || u + w > 1) continue;
                float dist = Vector3.Dot(e2, q) * inv;
                if (dist < 0 || dist > best) continue;
                best = dist;
                found = true;
                hit = Make(ray, dist, n.normalized, i / 3);
            }
            return found;
        }
    }

    public class WheelCollider : Collider
    {
        public float radius = 0.5f;

        internal override Bounds LocalBounds() { return new Bounds(Vector3.zero, Vector3.one * (radius * 2f)); }

        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }
    }

    public struct LayerMask
    {
        static readonly string[] names = BuildNames();
        int mask;

        // The engine's built-in layers, then the user layers the app asks for.
        static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            string[] user = { "3DScene", "Carousel", "ColorScrollLayer", "DropDown", "Hero", "ImportedMesh", "ImportedMeshManipulation", "ManipulationControls", "MoviePlayer",
                "PopupLoadDrawerItems", "PopupScrollLayer", "Popups", "SaveOptionLayer", "SelectFileLayer", "ShapeExplorer", "Shapes", "Stingers", "UIBars", "UILayer" };
            Array.Copy(user, 0, n, 8, user.Length);
            return n;
        }

        public int value { get { return mask; } set { mask = value; } }
        public static implicit operator int(LayerMask mask) { return mask.mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { mask = intVal }; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(names, layerName); }
    }
}
