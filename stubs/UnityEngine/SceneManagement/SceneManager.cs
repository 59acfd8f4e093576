// Stand-in for the Unity engine's SceneManager: the start builds the one scene, which stays the active one.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "Maker3DStart", buildIndex = 0 };

        public static Scene GetActiveScene() { return active; }
    }
}
