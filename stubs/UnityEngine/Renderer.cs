// Stand-in for the Unity engine's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: materials and meshes kept, nothing drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1];
                m[0] = value;
                mats = m;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        Material Own(Material m)
        {
            if (m == null || m.owner == this) return m;
            var c = new Material(m);
            c.name = m.name + " (Instance)";
            c.owner = this;
            return c;
        }

        // The first read gives this renderer its own copy, as the engine does.
        public Material material
        {
            get
            {
                if (mats.Length == 0) return null;
                var m = Own(mats[0]);
                if (m != mats[0]) sharedMaterial = m;
                return m;
            }
            set
            {
                if (value != null) value.owner = this;
                sharedMaterial = value;
            }
        }

        internal virtual Mesh BoundsMesh()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }

        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh();
                return m != null ? WorldBounds(transform, m.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }

        // The world-space box around a local box seen through the transform.
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 c = local.center, e = local.extents;
            Vector3 min = m.MultiplyPoint(c - e), max = min;
            for (int i = 0; i < 7; i++)
            {
                Vector3 p = m.MultiplyPoint(c + new Vector3((i & 1) != 0 ? -e.x : e.x, (i & 2) != 0 ? -e.y : e.y, (i & 4) != 0 ? -e.z : e.z));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        internal override Mesh BoundsMesh() { return sharedMesh; }

        /// <summary>
        /// Unlike the engine, which bakes the current skinned pose with bones and blend shapes
        /// applied, this stub copies the shared mesh's undeformed vertices, normals, uv, colors and
        /// triangles.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared;

        public Mesh sharedMesh { get { return shared; } set { shared = value; } }

        // The first read gives this filter its own copy of the shared mesh, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (shared == null || shared.owner != this)
                {
                    shared = shared != null ? shared.Clone() : new Mesh();
                    shared.owner = this;
                }
                return shared;
            }
            set
            {
                shared = value;
                if (value != null) value.owner = this;
            }
        }
    }
}
