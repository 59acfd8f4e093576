// Stand-in for MegaFiers (MegaBend, MegaModifyObject): keeps the modifier settings; the mesh is not deformed.
using UnityEngine;

public class MegaBend : MonoBehaviour
{
    public float angle;
    public float from;
    public float to;
    public bool doRegion;
    public Vector3 Offset;
}

public class MegaModifyObject : MonoBehaviour
{
    public int meshUpdates;

    public void MeshUpdated()
    {
        meshUpdates++;
    }
}
