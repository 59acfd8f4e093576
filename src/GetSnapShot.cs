using System.Collections;
using UnityEngine;

/// <summary>
/// Takes a section of the rendered screen, of the size asked, as the snapshot texture
/// (with an alpha channel when the background is to stay transparent).
/// </summary>
public class GetSnapShot : MonoBehaviour
{
    public static GetSnapShot Instance;

    public Texture2D snapShotTexture;

    void Awake()
    {
        Instance = this;
    }

    public IEnumerator TakeScreenshotSection(int x, int y, int width, int height, bool transparent = false, float delay = 0f)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        yield return new WaitForEndOfFrame();
        Texture2D texture = new Texture2D(width, height, transparent ? TextureFormat.ARGB32 : TextureFormat.RGB24, false);
        texture.ReadPixels(new Rect(x, y, width, height), 0, 0);
        texture.Apply();
        texture.name = "Snapshot";
        snapShotTexture = texture;
    }
}
