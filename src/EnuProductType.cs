/// <summary>
/// Kinds of product.
/// </summary>
public enum EnuProductType
{
    NoProduct,
    ImportedMesh,
    STLFile,
    STLTest,
    Slicer,
    BabylonScene,
    BabylonMesh,
    BabylonMeshFromDesign,
    Pad2D
}
