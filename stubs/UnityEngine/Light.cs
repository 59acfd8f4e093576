// Stand-in for the Unity engine's Light and RenderSettings: values kept, nothing lit.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity = 1f;
    }
}
