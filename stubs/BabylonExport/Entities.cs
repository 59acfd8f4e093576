// Stand-in for the Babylon exporter's entities (BabylonExport.Entities): the scene, mesh, material and texture records written to .babylon JSON.
using System.Collections.Generic;

namespace BabylonExport.Entities
{
    /// <summary>
    /// Plain records with public fields only; SceneBuilder fills them and serializes them as they
    /// stand, leaving out null fields.
    /// </summary>
    public class BabylonTexture
    {
        public string name;
        public float level = 1f;
        public bool hasAlpha;
    }

    public class BabylonPBRMaterial
    {
        public string id;
        public string name;
        public string customType = "BABYLON.PBRMaterial";
        public BabylonTexture albedoTexture;
        public BabylonTexture reflectivityTexture;
        public float environmentIntensity = 1f;
        public bool useEmissiveAsIllumination;
        public bool useSpecularOverAlpha;
        public bool useRadianceOverAlpha;
    }

    public class BabylonMesh
    {
        public string name;
        public string id;
        public string materialId;
        public float[] position;
        public float[] rotationQuaternion;
        public float[] scaling;
        public float[] positions;
        public float[] normals;
        public float[] uvs;
        public int[] indices;
    }

    public class BabylonScene
    {
        public bool autoClear = true;
        public List<BabylonMesh> meshes = new List<BabylonMesh>();
        public List<BabylonPBRMaterial> materials = new List<BabylonPBRMaterial>();
    }
}
