// Stand-in for the Unity engine's Gizmos and the old GUI types: nothing is drawn.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color = Color.white;
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    public class GUIText : Behaviour
    {
    }

    public class GUISkin : ScriptableObject
    {
    }
}
