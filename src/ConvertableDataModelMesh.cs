/// <summary>
/// Mutable holder pairing a mesh model with a buffer string, two IDs and two flags.
/// </summary>
public class ConvertableDataModelMesh
{
    public DataModelMesh dataModelMesh;
    public string bufferString;
    public string groupId;
    public string sDesignID;
    public bool bMissingMeshesInDrawer;
    public bool complete;
}
