// Stand-in for the community TextureScale script: bilinear resampling of a Texture2D.
using UnityEngine;

public class TextureScale
{
    public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
    {
        Color[] src = tex.GetPixels();
        int w = tex.width, h = tex.height;
        Color[] dst = new Color[newWidth * newHeight];
        float rx = (w - 1f) / newWidth, ry = (h - 1f) / newHeight;
        for (int y = 0; y < newHeight; y++)
        {
            for (int x = 0; x < newWidth; x++)
            {
                float fx = x * rx, fy = y * ry;
                int x0 = (int)fx, y0 = (int)fy;
                int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
                Color top = Color.Lerp(src[y0 * w + x0], src[y0 * w + x1], fx - x0);
                Color bottom = Color.Lerp(src[y1 * w + x0], src[y1 * w + x1], fx - x0);
                dst[y * newWidth + x] = Color.Lerp(top, bottom, fy - y0);
            }
        }
        tex.Resize(newWidth, newHeight);
        tex.SetPixels(dst);
        tex.Apply();
    }
}
