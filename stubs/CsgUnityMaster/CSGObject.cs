// Stand-in for CsgUnityMaster (CSGObject, CsgOperation): keeps each operation; a union joins the operands' meshes into this object's mesh, other operations keep it.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CsgUnityMaster
{
    public class CsgOperation
    {
        public enum ECsgOperation
        {
            eUnion,
            eSubtract,
            eIntersection,
            SmartSubstraction,
            Union = eUnion,
            Addition = eUnion,
            Substraction = eSubtract
        }
    }

    public class CSGObject : MonoBehaviour
    {
        public CsgOperation.ECsgOperation lastOperation;
        public GameObject[] lastOperands = new GameObject[0];
        public bool lastShowResult;

        public IEnumerator PerformCSG(CsgOperation.ECsgOperation operation, GameObject[] objects, Func<float, bool, bool> progress, bool showResult)
        {
            lastOperation = operation;
            lastOperands = objects;
            lastShowResult = showResult;
            yield return null;
            MeshFilter own = GetComponent<MeshFilter>();
            // Unlike a real CSG union, which drops the surfaces that lie inside the other solid,
            // this stub only appends each operand's triangles after moving them into this object's
            // space, and it never carves the mesh for subtraction or intersection.
            if (operation == CsgOperation.ECsgOperation.eUnion && own != null && own.sharedMesh != null)
            {
                List<Vector3> verts = new List<Vector3>(own.sharedMesh.vertices);
                List<int> tris = new List<int>(own.sharedMesh.triangles);
                foreach (GameObject o in objects)
                {
                    MeshFilter mf = o != null && o != gameObject ? o.GetComponent<MeshFilter>() : null;
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }
                    int start = verts.Count;
                    foreach (Vector3 v in mf.sharedMesh.vertices)
                    {
                        verts.Add(transform.InverseTransformPoint(o.transform.TransformPoint(v)));
                    }
                    foreach (int t in mf.sharedMesh.triangles)
                    {
                        tris.Add(start + t);
                    }
                }
                Mesh mesh = new Mesh();
                mesh.name = own.sharedMesh.name;
                mesh.vertices = verts.ToArray();
                mesh.triangles = tris.ToArray();
                mesh.RecalculateBounds();
                own.sharedMesh = mesh;
            }
            if (progress != null)
            {
                progress(1f, false);
            }
        }
    }
}
