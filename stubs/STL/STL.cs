// Stand-in for the STL importer: reads binary and ASCII STL into meshes of at most 65535 vertices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public static class STL
{
    const int MaxFacets = 65535 / 3;

    public static Mesh[] ImportMeshesFromData(byte[] data)
    {
        List<Vector3> normals = new List<Vector3>();
        List<Vector3> points = new List<Vector3>();
        if (data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data, 84, data.Length - 84));
            for (uint i = BitConverter.ToUInt32(data, 80); i > 0; i--)
            {
                normals.Add(ReadVector(r));
                for (int k = 0; k < 3; k++)
                {
                    points.Add(ReadVector(r));
                }
                r.ReadUInt16();
            }
        }
        else
        {
            foreach (string line in Encoding.ASCII.GetString(data).Split('\n'))
            {
                string[] p = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 5 && p[0] == "facet")
                {
                    normals.Add(Parse(p, 2));
                }
                else if (p.Length >= 4 && p[0] == "vertex")
                {
                    points.Add(Parse(p, 1));
                }
            }
        }
        List<Mesh> meshes = new List<Mesh>();
        int facets = Math.Min(normals.Count, points.Count / 3);
        for (int start = 0; start < facets; start += MaxFacets)
        {
            int count = Math.Min(MaxFacets, facets - start);
            Vector3[] v = new Vector3[count * 3];
            Vector3[] vn = new Vector3[count * 3];
            int[] t = new int[count * 3];
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = points[start * 3 + i];
                vn[i] = normals[start + i / 3];
                t[i] = i;
            }
            Mesh mesh = new Mesh();
            mesh.vertices = v;
            mesh.normals = vn;
            mesh.triangles = t;
            mesh.RecalculateBounds();
            meshes.Add(mesh);
        }
        return meshes.ToArray();
    }

    static Vector3 ReadVector(BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    static Vector3 Parse(string[] p, int i)
    {
        return new Vector3(float.Parse(p[i], CultureInfo.InvariantCulture), float.Parse(p[i + 1], CultureInfo.InvariantCulture), float.Parse(p[i + 2], CultureInfo.InvariantCulture));
    }
}
