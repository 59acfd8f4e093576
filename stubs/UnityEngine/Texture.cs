// Stand-in for the Unity engine's Texture, Texture2D and RenderTexture: pixels kept in memory, PNG/JPEG through ImageSharp, nothing on a GPU.
using System;
using System.Collections.Generic;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        int w, h;
        Color[] px;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reset(width, height);
        }

        void Reset(int width, int height)
        {
            w = Math.Max(width, 0);
            h = Math.Max(height, 0);
            px = new Color[w * h];
        }

        public override int width { get { return w; } set { } }
        public override int height { get { return h; } set { } }

        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return new Color(0, 0, 0, 0);
            x = Math.Clamp(x, 0, w - 1);
            y = Math.Clamp(y, 0, h - 1);
            return px[y * w + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color;
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            float tx = fx - x, ty = fy - y;
            Color a = Lerp(GetPixel(x, y), GetPixel(x + 1, y), tx), b = Lerp(GetPixel(x, y + 1), GetPixel(x + 1, y + 1), tx);
            return Lerp(a, b, ty);
        }

        static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public Color[] GetPixels() { return (Color[])px.Clone(); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }

        public void SetPixels(Color[] colors) { SetPixels(0, 0, w, h, colors); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    if (j * blockWidth + i < colors.Length) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        static byte B(float f) { return (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f); }
        static Color32 To32(Color c) { return new Color32(B(c.r), B(c.g), B(c.b), B(c.a)); }

        public void Apply() { }

        public bool Resize(int width, int height) { Reset(width, height); return true; }

        public void LoadRawTextureData(byte[] data) { }

        // What the screen shows is blank, so the pixels read are transparent black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            SetPixels(destX, destY, (int)source.width, (int)source.height, new Color[(int)source.width * (int)source.height]);
        }

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            try
            {
                using (var img = Image.Load<Rgba32>(data))
                {
                    Reset(img.Width, img.Height);
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            Rgba32 p = img[x, h - 1 - y];
                            px[y * w + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                        }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        Image<Rgba32> ToImage()
        {
            var img = new Image<Rgba32>(Math.Max(w, 1), Math.Max(h, 1));
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = To32(px[y * w + x]);
                    img[x, h - 1 - y] = new Rgba32(c.r, c.g, c.b, c.a);
                }
            return img;
        }

        public byte[] EncodeToPNG()
        {
            using (var img = ToImage())
            using (var ms = new MemoryStream())
            {
                img.SaveAsPng(ms);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using (var img = ToImage())
            using (var ms = new MemoryStream())
            {
                img.SaveAsJpeg(ms, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = quality });
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
    }
}
