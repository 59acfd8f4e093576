/// <summary>
/// A class record holding an id, a title and whether it is active.
/// </summary>
public class GoogleClass
{
    public string id;
    public string title;
    public bool isActive;
}
