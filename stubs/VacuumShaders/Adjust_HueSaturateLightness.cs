// Stand-in for VacuumShaders TextureAdjustments' hue/saturation/lightness settings (copied and kept; nothing here applies them).
using UnityEngine;

namespace VacuumShaders.TextureAdjustments
{
    public class Adjust_HueSaturateLightness
    {
        public float hue;
        public float saturation;
        public float lightness;

        public Adjust_HueSaturateLightness(Adjust_HueSaturateLightness other)
        {
            hue = other.hue;
            saturation = other.saturation;
            lightness = other.lightness;
        }
    }
}
