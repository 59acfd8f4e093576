using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Loads and saves the doodle of a doodler design: its painter's curves, gzip-compressed
/// (older designs keep them as plain text).
/// </summary>
public class DoodlerIO : MonoBehaviour
{
    public static DoodlerIO Instance;

    public PaintCurveMeshComponent painter;
    public bool doodlerIsActive;
    public bool doodlerTutorialActive;

    void Awake()
    {
        Instance = this;
    }

    // The painter is shown with the editor's doodler object, and the doodler is active while that is.
    void Start()
    {
        painter.transform.SetParent(ReferenceManagerEditor.Instance.doodlerObject.transform, false);
    }

    void Update()
    {
        doodlerIsActive = ReferenceManagerEditor.Instance.doodlerObject.activeInHierarchy;
    }

    public byte[] GetDoodlerDataModel()
    {
        MemoryStream ms = new MemoryStream();
        using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal))
        {
            byte[] text = Encoding.UTF8.GetBytes(painter.Serialize());
            gz.Write(text, 0, text.Length);
        }
        return ms.ToArray();
    }

    public bool LoadDoodler(byte[] data)
    {
        if (data == null || data.Length == 0) return false;
        try
        {
            using (StreamReader r = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
                return LoadDoodler(r.ReadToEnd());
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    public bool LoadDoodler(string text)
    {
        return !string.IsNullOrEmpty(text) && painter.Deserialize(text);
    }
}
