// Stand-in for PicaVoxel's Chunk: builds the faces of its block of voxels into its MeshFilter (no drawing).
using System.Collections.Generic;
using UnityEngine;

namespace PicaVoxel
{
    public class Chunk : MonoBehaviour
    {
        public const int Size = 16;
        public Frame frame;
        public PicaVoxelPoint offset;

        static readonly Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };

        bool IsActive(int x, int y, int z)
        {
            Voxel? v = frame.GetVoxelAtArrayPosition(x, y, z);
            return v.HasValue && v.Value.Active;
        }

        public void GenerateMesh()
        {
            List<Vector3> verts = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<Vector3> normals = new List<Vector3>();
            List<int> tris = new List<int>();
            float s = frame.ParentVolume != null ? frame.ParentVolume.VoxelSize : 0.1f;
            for (int x = offset.X; x < Mathf.Min(offset.X + Size, frame.XSize); x++)
            {
                for (int y = offset.Y; y < Mathf.Min(offset.Y + Size, frame.YSize); y++)
                {
                    for (int z = offset.Z; z < Mathf.Min(offset.Z + Size, frame.ZSize); z++)
                    {
                        if (!IsActive(x, y, z))
                        {
                            continue;
                        }
                        Vector3 c = new Vector3(x - offset.X + 0.5f, y - offset.Y + 0.5f, z - offset.Z + 0.5f);
                        foreach (Vector3 d in dirs)
                        {
                            if (IsActive(x + (int)d.x, y + (int)d.y, z + (int)d.z))
                            {
                                continue;
                            }
                            Vector3 u = d.x != 0 ? Vector3.up : Vector3.right;
                            Vector3 w = Vector3.Cross(d, u);
                            int i = verts.Count;
                            verts.Add((c + (d - u - w) * 0.5f) * s);
                            verts.Add((c + (d + u - w) * 0.5f) * s);
                            verts.Add((c + (d + u + w) * 0.5f) * s);
                            verts.Add((c + (d - u + w) * 0.5f) * s);
                            for (int k = 0; k < 4; k++)
                            {
                                colors.Add(frame.Voxels[x + frame.XSize * (y + frame.YSize * z)].Color);
                                normals.Add(d);
                            }
                            tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                        }
                    }
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = verts.ToArray();
            mesh.colors = colors.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            transform.localPosition = new Vector3(offset.X, offset.Y, offset.Z) * s;
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
    }
}
