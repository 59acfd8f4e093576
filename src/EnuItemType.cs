/// <summary>
/// Kinds of item: a design or a mesh.
/// </summary>
public enum EnuItemType
{
    Design,
    Mesh
}
