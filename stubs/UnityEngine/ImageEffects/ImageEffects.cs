// Stand-in for the standard assets' image effects: components whose settings are kept, no effect drawn.
namespace UnityStandardAssets.ImageEffects
{
    using UnityEngine;

    public class Blur : MonoBehaviour
    {
        public float blurSpread = 0.6f;
        public Shader blurShader;
    }

    public class BloomOptimized : MonoBehaviour
    {
    }

    public class VignetteAndChromaticAberration : MonoBehaviour
    {
    }

    public class ScreenSpaceAmbientOcclusion : MonoBehaviour
    {
    }
}
