// Stand-in for the Unity engine's Light and RenderSettings: values kept, nothing lit.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity = 1f;
        public static bool fog;
        public static Color fogColor = Color.gray;
        public static Material skybox;
    }
}
