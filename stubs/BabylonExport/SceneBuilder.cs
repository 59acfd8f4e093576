// Stand-in for the Unity-to-Babylon exporter (Unity3D2Babylon.SceneBuilder, ExportationOptions): collects the meshes and materials it is given and writes them as <sceneName>.babylon JSON.
using System;
using System.Collections.Generic;
using System.IO;
using BabylonExport.Entities;
using Newtonsoft.Json;
using UnityEngine;

namespace Unity3D2Babylon
{
    /// <summary>
    /// Materials passed to AddMaterial wait until StoreMaterials moves them into the scene, and
    /// each mesh converted afterwards takes the first stored material's id (none before that call).
    /// Meshes keep their local transform and flattened vertex, normal and UV arrays.
    /// WriteToBabylonFile creates OutputPath first.
    /// </summary>
    public class ExportationOptions
    {
        public float ReflectionDefaultLevel = 0.3f;
    }

    public class SceneBuilder
    {
        public string OutputPath;
        public string SceneName;
        public ExportationOptions Options;
        public BabylonScene babylonScene = new BabylonScene();
        readonly List<BabylonPBRMaterial> pendingMaterials = new List<BabylonPBRMaterial>();

        public SceneBuilder(string outputPath, string sceneName, ExportationOptions options)
        {
            OutputPath = outputPath;
            SceneName = sceneName;
            Options = options;
        }

        static float[] Flatten(Vector3[] v)
        {
            float[] f = new float[v.Length * 3];
            for (int i = 0; i < v.Length; i++)
            {
                f[i * 3] = v[i].x;
                f[i * 3 + 1] = v[i].y;
                f[i * 3 + 2] = v[i].z;
            }
            return f;
        }

        public void ConvertUnityMeshToBabylon(Mesh mesh, Transform transform, GameObject gameObject, float progress)
        {
            if (mesh == null)
            {
                return;
            }
            BabylonMesh m = new BabylonMesh();
            m.name = gameObject.name;
            m.id = Guid.NewGuid().ToString();
            m.materialId = babylonScene.materials.Count > 0 ? babylonScene.materials[0].id : null;
            m.position = new[] { transform.localPosition.x, transform.localPosition.y, transform.localPosition.z };
            m.rotationQuaternion = new[] { transform.localRotation.x, transform.localRotation.y, transform.localRotation.z, transform.localRotation.w };
            m.scaling = new[] { transform.localScale.x, transform.localScale.y, transform.localScale.z };
            m.positions = Flatten(mesh.vertices);
            m.normals = Flatten(mesh.normals ?? new Vector3[0]);
            Vector2[] uv = mesh.uv ?? new Vector2[0];
            m.uvs = new float[uv.Length * 2];
            for (int i = 0; i < uv.Length; i++)
            {
                m.uvs[i * 2] = uv[i].x;
                m.uvs[i * 2 + 1] = uv[i].y;
            }
            m.indices = mesh.triangles;
            babylonScene.meshes.Add(m);
        }

        public void AddMaterial(BabylonPBRMaterial material)
        {
            pendingMaterials.Add(material);
        }

        public void StoreMaterials()
        {
            babylonScene.materials.AddRange(pendingMaterials);
            pendingMaterials.Clear();
        }

        public void WriteToBabylonFile()
        {
            Directory.CreateDirectory(OutputPath);
            File.WriteAllText(Path.Combine(OutputPath, SceneName + ".babylon"), JsonConvert.SerializeObject(babylonScene, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }
    }
}
