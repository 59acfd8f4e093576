/// <summary>
/// Kinds of file input, such as a texture, STL, zip or video.
/// </summary>
public enum FileInputType
{
    Texture,
    Photo,
    Screenshot,
    Log,
    Mesh,
    MovieCapture,
    Stl,
    Zip,
    Report,
    Text,
    Video
}
