// Stand-in for the Unity engine's QualitySettings: the values set are kept.
namespace UnityEngine
{
    public static class QualitySettings
    {
        static int level = 3;
        public static string[] names = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
        public static int antiAliasing;

        public static int GetQualityLevel() { return level; }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { if (index >= 0 && index < names.Length) level = index; }
    }
}
