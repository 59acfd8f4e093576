// Stand-in for VacuumShaders TextureAdjustments' hue/saturation/lightness adjustment, applied to pixels.
using UnityEngine;

namespace VacuumShaders.TextureAdjustments
{
    public class Adjust_HueSaturateLightness
    {
        public float hue;
        public float saturation;
        public float lightness;

        public Adjust_HueSaturateLightness()
        {
        }

        public Adjust_HueSaturateLightness(Adjust_HueSaturateLightness other)
        {
            hue = other.hue;
            saturation = other.saturation;
            lightness = other.lightness;
        }

        public Color[] Apply(Color[] pixels)
        {
            Color[] result = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                float h, s, v;
                Color.RGBToHSV(pixels[i], out h, out s, out v);
                Color c = Color.HSVToRGB(Mathf.Repeat(h + hue / 360f, 1f), Mathf.Clamp01(s * (1f + saturation / 100f)), v);
                float l = lightness / 100f;
                c = l >= 0 ? Color.Lerp(c, Color.white, l) : Color.Lerp(c, Color.black, -l);
                c.a = pixels[i].a;
                result[i] = c;
            }
            return result;
        }
    }
}
