/// <summary>
/// A data holder describing one video and where its file is.
/// </summary>
public class ShortVideo
{
    public string title;
    public string path;
    public string extension;
    public bool localFile;
    public EnuVideoType videoType;
}
