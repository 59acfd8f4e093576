/// <summary>
/// The applications this code can run as.
/// </summary>
public enum EnuApplication
{
    Maker3D,
    Pictodeck,
    StickABug
}
